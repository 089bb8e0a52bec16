/*
 * Reads data-permission mapping metadata from an entity type by reflection. It takes the table
 * name from the FreeSql TableAttribute and the first property that
 * DataPermissionMappingFieldAttribute marks as the foreign key, together with that property's
 * column name.
 */
using FreeSql;
using FreeSql.DataAnnotations;
using Newtonsoft.Json;
using RALVAVEX.FreesqlContext;
using System;
using System.Linq;
using System.Reflection;

namespace RALVAVEX.Permission.DataPermission
{
    /// <summary>
    /// 数据权限帮助类
    /// </summary>
    public static class PermissionHelper
    {
        public class PermissionTabelInfo
        {
            public string TableName { get; set; }
            public string FieldName { get; set; }
            public PropertyInfo FieldProInfo { get; set; }

        }

        public static PermissionTabelInfo GetEntityTypeInfo(Type entityType, bool isCheckNull = false)
        {

            //获取实体的映射配置
            var entityAttr = entityType.GetCustomAttributes(typeof(TableAttribute), false).SingleOrDefault() as TableAttribute;

            // With isCheckNull, a missing attribute or a blank table name throws. Without it, a
            // missing attribute returns null, and a blank name still yields an info object.
            if (isCheckNull)
            {
                if (entityAttr == null || string.IsNullOrWhiteSpace(entityAttr.Name))
                {
                    throw new Exception("数据权限表未映射");
                }
            }

            if (entityAttr == null)
            {
                return null;
            }
            #region 实体表

            //表名称
            var tableName = entityAttr.Name;


            #endregion

            #region 用户ID字段

            string fieldName = "";
            PropertyInfo pro = null;
            // Properties are scanned in reflection order and the first one with IsForeignKey set
            // wins. If none matches, FieldName stays empty and FieldProInfo stays null; a match
            // without a ColumnAttribute leaves FieldName null.
            foreach (var item in entityType.GetProperties())
            {
                var mappingFieldAttr = item.GetCustomAttribute<DataPermissionMappingFieldAttribute>();
                if (mappingFieldAttr != null && mappingFieldAttr.IsForeignKey)
                {
                    fieldName = (item.GetCustomAttributes(typeof(ColumnAttribute), false).SingleOrDefault() as ColumnAttribute)?.Name;
                    pro = item;
                    break;
                }
            }
            #endregion

            return new PermissionTabelInfo()
            {
                TableName = tableName,
                FieldName = fieldName,
                FieldProInfo = pro,
            };
        }

    }
}
