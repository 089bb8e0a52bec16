/*
 * Calls the remote admin-user and data-permission HTTP APIs through BaseClient. Data scopes are
 * kept in the shared cache, with their key registered in the CMS:Permission sorted set. Permission
 * lists are fetched on every call, and a non-zero result code throws. The user refresh returns
 * whatever Data the API sends and turns any exception into null, which AdminPermissionComposite
 * treats as a failed refresh.
 */
using RALVAVEX.Cache;
using RALVAVEX.DTO.Models;
using RALVAVEX.Permission.DataPermission;
using RALVAVEX.Permission.Models;
using RALVAVEX.Root.Http.Base;
using Serilog;

namespace RALVAVEX.Permission.Proxy
{
    public class AdminPermissionProxy : BaseClient, IAdminPermissionProxy
    {
        private readonly ICacheManager _cacheManager;
        /// <summary>
        /// The same sorted-set name as baseKey in AdminPermissionComposite.GetPermissionListAsync.
        /// </summary>
        public static string BaseRangKey = $"CMS:Permission";
        public AdminPermissionProxy(ICacheManager cacheManager) : base(typeof(AdminPermissionProxy).Assembly)
        {
            _cacheManager = cacheManager;
        }

        public async Task<List<UserDataPermissionScopeResponse>> GetDataScopeAsync()
        {
            var cacheKey = $"CMS:DataPermission:AdminPermissionProxy:GetDataScopeAsync";
            var data = await _cacheManager.GetAsync<List<UserDataPermissionScopeResponse>>(cacheKey);
            // A cache hit skips the HTTP call; the key has no per-user part, so all users share
            // one scope list.
            if(data!=null)
            {
                return data;
            }
            var apiUrl = GetFullUrl("GetDataPermissionScope", "UserDataPermission");
            var result = await HttpGetAsync<ApiResultModel<List<UserDataPermissionScopeResponse>>>(apiUrl);
            // Only Code 0 is cached; any other code returns null uncached, so the next call asks
            // the API again.
            if (result.Code == 0)
            {
                data = result.Data;
                // 60 * 24 is 1440, which in the unit noted beside it is one day.
                await _cacheManager.SetAsync(cacheKey, data, 60 * 24);//60* 24分钟
                _cacheManager.ZAdd(BaseRangKey, cacheKey, 0);
                return data;
            }
            return null;
        }


        public async Task<IList<PermissionResponse>> GetUserPermissionByUIDAsync(long UID, LoginUserTypeEnum systemType = LoginUserTypeEnum.Family)
        {
            return await GetUserPermissionByUIDAsync(UID, false, systemType);
        }
        public async Task<IList<PermissionResponse>> GetUserPermissionByUIDAsync(long UID,bool isTree, LoginUserTypeEnum systemType = LoginUserTypeEnum.Family)
        {
            // C# interpolation renders isTree as True or False and systemType as its enum name,
            // such as Family, rather than the integer used in cache keys.
            var url = $"GetPermissions?UID={UID}&isTree={isTree}&systemType={systemType}";
            var apiUrl = GetFullUrl(url+ "", "AdminUserNuget");
            var result = await HttpGetAsync<ApiResultModel<IList<PermissionResponse>>>(apiUrl);
            if (result.Code == 0)
            {
                return result.Data;
            }
            // A non-zero code throws with the API message instead of returning null as
            // GetDataScopeAsync does.
            throw new Exception(result.Msg);
        }

        /// <summary>
        /// 刷新用户缓存
        /// </summary>
        /// <param name="UID">用户ID</param>
        /// <param name="systemType">系统类型</param>
        /// <returns>刷新后的用户信息，失败时返回null</returns>
        public async Task<AuthUser> RefreshAuthUserCache(long UID, LoginUserTypeEnum systemType = LoginUserTypeEnum.Family)
        {
            try
            {
                var url = $"RefreshAuthUserCache?UID={UID}&SystemType={systemType}";
                var apiUrl = GetFullUrl(url, "AdminUserNuget");
                var result = await HttpGetAsync<ApiResultModel<AuthUser>>(apiUrl);
                
                // Data is returned whether or not Success is set; the log entry is the only other
                // effect of an unsuccessful result.
                if (!result.Success)
                {
                    Log.ForContext("result", result, true).Error($"刷新用户缓存失败UID:{UID} 返回:{result.Msg}");
                }
                
                return result.Data;
            }
            catch (Exception ex)
            {
                // Exceptions from the request or from deserialization are logged and turned into
                // null, so they do not reach callers.
                Log.Error(ex, $"刷新用户缓存失败");
                return null;
            }
        }
    }
}
