/*
 * Contract for loading a user's permissions by UID, optionally shaped as a tree, refreshing the
 * cached AuthUser and listing data scopes; system type defaults to AdminSystem.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RALVAVEX.DTO.Models;
using RALVAVEX.Permission.Models;

namespace RALVAVEX.Permission.Proxy
{
    public interface IAdminPermissionProxy
    {
        public Task<IList<PermissionResponse>> GetUserPermissionByUIDAsync(long UID, LoginUserTypeEnum systemType = LoginUserTypeEnum.AdminSystem);

        public Task<IList<PermissionResponse>> GetUserPermissionByUIDAsync(long UID, bool isTree, LoginUserTypeEnum systemType = LoginUserTypeEnum.AdminSystem);

        public Task<AuthUser> RefreshAuthUserCache(long UID, LoginUserTypeEnum systemType = LoginUserTypeEnum.AdminSystem);

        public Task<List<UserDataPermissionScopeResponse>> GetDataScopeAsync();
    }
}
