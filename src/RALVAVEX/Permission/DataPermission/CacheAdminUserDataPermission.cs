using FreeSql.DataAnnotations;
using Newtonsoft.Json;
using RALVAVEX.FreesqlContext;

namespace RALVAVEX.Permission.DataPermission
{
    /// <summary>
    /// 用户数据权限模型缓存用
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Table(Name = "dar_user")]
    public class CacheAdminUserDataPermission : DataPermissionBaseEntity
    {
      
        /// <summary>
        /// 构造
        /// </summary>
        public CacheAdminUserDataPermission()
        { 
        }
    }
}
