/*
 * Declares permission checks by code, by controller and action, or for a given user id, plus
 * lookups of the current user's id, system type and info.
 */
using System.Threading.Tasks;
using RALVAVEX.DTO.Models;

namespace RALVAVEX.Web.Core.Permission
{
    /// <summary>
    /// 权限验证服务
    /// </summary>
    public interface IOHLPermissionService
    {
        long GetCurrUserId();
        LoginUserTypeEnum GetCurrUserSystemType();
        Task<bool> HasPermissionAsync(string code);
        Task<bool> HasPermissionAsync(string controllerName, string actionName);
        Task<bool> HasPermissionAsync(string code, long uid);
        Task<AuthUser> GetCurrentUserInfoAsync();
        Task<AuthUser> GetCurrentUserInfoAsync(long uid, LoginUserTypeEnum? systemType = null);
    }
}
