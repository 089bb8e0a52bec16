using System;
using System.Collections.Generic;

namespace RALVAVEX.Permission.Models
{
    /// <summary>
    /// DarAuthUserTimeResponse
    /// </summary>
    public class DarAuthUserTimeResponse
    {

     
        public long Auid { get; set; }
        /// <summary>
        /// 授权结束时间
        /// </summary>
        public DateTime AuthEnd { get; set; }

    }

    /// <summary>
    /// 数据权限请求
    /// </summary>
    public class DarAuthUserDataHandoverRequest
    {
        /// <summary>
        /// Auid is the current holder and NewAuid the one receiving the data, judging from the
        /// handover request shape.
        /// </summary>
        public long Auid { get; set; }
        public long NewAuid { get; set; }
        /// <summary>
        /// 数据开始时间
        /// </summary>
        public DateTime DataStart { get; set; }
        /// <summary>
        /// 数据结束时间
        /// </summary>
        public DateTime DataEnd { get; set; }
        /// <summary>
        /// 授权开始时间
        /// </summary>
        public DateTime AuthStart { get; set; }
        /// <summary>
        /// 授权结束时间
        /// </summary>
        public DateTime AuthEnd { get; set; }
        /// <summary>
        /// 数据类型 User 数据类型1：接单人 2：确定人 3：录入录入人
        /// </summary>
        public int DataType { get; set; }

        /// <summary>
        /// 转接单人同时转接操作人是否顺带为接单人
        /// </summary>
        public int Inherit { get; set; }//是否继承

    }

    /// <summary>
    /// 菜单权限树形展示返回信息
    /// </summary>
    public class PermissionResponse
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// code唯一标识符
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 权限描述
        /// </summary>
        public string Desc { get; set; }
        /// <summary>
        /// 父级code
        /// </summary>
        public string ParentCode { get; set; }
        /// <summary>
        /// 是否需要数据权限
        /// </summary>
        public bool RequireDataPermission { get; set; }
        /// <summary>
        /// 请求路径或者跳转路径
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 图标
        /// </summary>
        public string Icon { get; set; }
        /// <summary>
        /// 排序字段，操作权限应该就不需要进行排序，因为针对获取到的列表树形结构再进行排序操作
        /// </summary>
        public short? Sort { get; set; }

        /// <summary>
        /// 子权限
        /// </summary>
        public IList<PermissionResponse> Children { get; set; } = new List<PermissionResponse>();

    }
}
