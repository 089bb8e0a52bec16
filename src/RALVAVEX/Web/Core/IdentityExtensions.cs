/*
 * Reads a claim from an identity and converts it to the requested type.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;

namespace RALVAVEX.Web.Core
{
    public static class IdentityExtensions
    {
        /// <summary>
        /// 用户ID取自 ClaimTypes.NameIdentifier
        /// </summary>
        public static T GetUserId<T>(this IIdentity identity)
        {
            return identity.GetClaimValue<T>(ClaimTypes.NameIdentifier);
        }

        /// <summary>
        /// 没有该声明时返回默认值
        /// </summary>
        public static T GetClaimValue<T>(this IIdentity identity, string claimType)
        {
            var value = (identity as ClaimsIdentity)?.FindFirst(claimType)?.Value;
            // Convert.ChangeType turns "12" into 12 for T long, and text that does not parse
            // throws FormatException; a non-ClaimsIdentity or a missing claim gives default.
            return string.IsNullOrEmpty(value) ? default : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
