/*
 * Contract for building a permission cache and reading a user's permission codes by uid.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RALVAVEX.Permission.DataPermission
{
    public interface IHotCacheRepository
    {
        Task BuildCacheAsync();
        Task<IList<string>> GetUserPermissionCodeAsync(long uid);
    }
}
