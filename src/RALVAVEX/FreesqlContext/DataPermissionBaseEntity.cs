/*
 * Defines the common shape of a data-permission row, where one row grants one user access to one
 * business record until AuthEnd. It also defines three attributes: one links a business entity to
 * its permission table, one links that table to its group table, and one marks the property
 * holding the business id. The attributes carry only a Type or a flag and have no logic of their
 * own.
 */
using System;
using FreeSql.DataAnnotations;

namespace RALVAVEX.FreesqlContext
{
    /// <summary>
    /// 数据权限表实体基类：一行表示一个用户对一条业务数据的授权
    /// </summary>
    public class DataPermissionBaseEntity : ICloneable
    {
        [Column(Name = "id", IsIdentity = true)]
        public long Id { get; set; }

        /// <summary>
        /// 授权用户ID
        /// </summary>
        [Column(Name = "auid")]
        public long Auid { get; set; }

        /// <summary>
        /// The granted user's position, company, department and group ids are kept on the row next
        /// to Auid.
        /// </summary>
        [Column(Name = "u_position_id")]
        public long UPositionId { get; set; }

        [Column(Name = "u_company_id")]
        public long UCompanyId { get; set; }

        [Column(Name = "u_department_id")]
        public long UDepartmentId { get; set; }

        [Column(Name = "u_group_id")]
        public long UGroupId { get; set; }

        /// <summary>
        /// 授权结束时间
        /// </summary>
        [Column(Name = "auth_end")]
        public DateTime AuthEnd { get; set; }

        [Column(Name = "created_by")]
        public long CreatedBy { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every field here is a long or a DateTime, so
        /// the clone shares no mutable state with its source.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// 业务实体上标注其数据权限表实体
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DataPermissionMappingAttribute : Attribute
    {
        public DataPermissionMappingAttribute(Type mappingType)
        {
            MappingType = mappingType;
        }

        public Type MappingType { get; }
    }

    /// <summary>
    /// 数据权限表实体上标注其分组汇总表实体
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DataPermissionGroupMappingAttribute : Attribute
    {
        public DataPermissionGroupMappingAttribute(Type mappingType)
        {
            MappingType = mappingType;
        }

        public Type MappingType { get; }
    }

    /// <summary>
    /// 标注数据权限表中关联业务ID的字段
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DataPermissionMappingFieldAttribute : Attribute
    {
        /// <summary>
        /// Defaults to false; the example's permission classes set it to true on OrderId.
        /// </summary>
        public bool IsForeignKey { get; set; }
    }
}
