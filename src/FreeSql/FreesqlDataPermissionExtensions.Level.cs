/*
 * Finds the user's stored scope for the mapping's permission code and returns its level, position
 * level and custom ids; a non-null currLevel from the caller replaces the stored level.
 */
using RALVAVEX.DTO.Models;
using System;
using System.Linq;

namespace FreeSql
{
    public static partial class FreesqlDataPermissionExtensions
    {
        /// <summary>
        /// 获取用户在该权限编码下的数据权限级别、岗位级别及岗位自定义Ids；传入 currLevel 时以其为准
        /// </summary>
        static private (DataPermissionLevelEnum? perLevel, DataPermissionLevelEnum? positionLevel, string customIds) GetUserLevel(DataPermissionMappingResponse mapping, AuthUser userInfo, DataPermissionLevelEnum? currLevel)
        {
            // The code match ignores case and the first match wins; a null list or no match leaves
            // all three results null unless currLevel is given.
            var scope = userInfo.DataPermissionScopeList?.FirstOrDefault(c =>
                mapping.PermissionCode.Equals(c.Code, StringComparison.OrdinalIgnoreCase));
            return (currLevel ?? scope?.Level, scope?.PositionLevel, scope?.CustomIds);
        }
    }
}
