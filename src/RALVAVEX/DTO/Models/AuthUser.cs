using System.Collections.Generic;

namespace RALVAVEX.DTO.Models
{
    /// <summary>
    /// 登录用户缓存信息
    /// </summary>
    public class AuthUser
    {
        /// <summary>
        /// 账号类型
        /// </summary>
        public AccountTypeEnum AccountType { get; set; }

        /// <summary>
        /// 用户组织信息
        /// </summary>
        public DataPermissionUserResponse DataPermissionUser { get; set; }

        /// <summary>
        /// 用户数据权限范围
        /// </summary>
        public List<UserDataPermissionScopeResponse> DataPermissionScopeList { get; set; } = new List<UserDataPermissionScopeResponse>();

        /// <summary>
        /// 数据权限启用公司Ids
        /// </summary>
        public List<long> DataPermissionCompanyIds { get; set; } = new List<long>();
    }

    /// <summary>
    /// 用户组织信息
    /// </summary>
    public class DataPermissionUserResponse
    {
        public long Auid { get; set; }
        public long? GroupId { get; set; }
        public long? DepartmentId { get; set; }
        public long? CompanyId { get; set; }
        public long? PositionId { get; set; }
        public long PositionCategory { get; set; }
    }

    /// <summary>
    /// 用户数据权限范围
    /// </summary>
    public class UserDataPermissionScopeResponse
    {
        /// <summary>
        /// 权限编码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 数据权限级别
        /// </summary>
        public DataPermissionLevelEnum? Level { get; set; }

        /// <summary>
        /// 岗位数据权限级别
        /// </summary>
        public DataPermissionLevelEnum? PositionLevel { get; set; }

        /// <summary>
        /// 自定义Ids，逗号分隔
        /// </summary>
        public string CustomIds { get; set; }
    }
}
