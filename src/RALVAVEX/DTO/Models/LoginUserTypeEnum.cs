/*
 * Defines login system types, the account type and the nine data-permission levels.
 */
namespace RALVAVEX.DTO.Models
{
    /// <summary>
    /// 登录用户系统类型，数值写入缓存key与UserType声明
    /// </summary>
    public enum LoginUserTypeEnum
    {
        None = 0,
        Family = 1,
        AdminSystem = 2,
        CMS = 3,
        CMSAdmin = 4,
        /// <summary>
        /// Its value 5 is what the example writes into the UserType claim.
        /// </summary>
        Pc平台用户 = 5
    }

    /// <summary>
    /// 账号类型
    /// </summary>
    public enum AccountTypeEnum
    {
        /// <summary>
        /// 超级管理员，拥有全部权限
        /// </summary>
        Super = 1
    }

    /// <summary>
    /// 数据权限级别
    /// </summary>
    public enum DataPermissionLevelEnum
    {
        /// <summary>
        /// The values are set explicitly and rise from 1 for personal to 9 for all, so they stay
        /// fixed if members are reordered.
        /// </summary>
        个人权限 = 1,
        区域个人权限 = 2,
        组权限 = 3,
        区域组权限 = 4,
        部门权限 = 5,
        区域部门权限 = 6,
        企业权限 = 7,
        区域企业权限 = 8,
        全部权限 = 9
    }
}
