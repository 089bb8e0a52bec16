/*
 * HasValue treats null and empty the same and is true only when at least one element exists.
 */
using System.Collections.Generic;
using System.Linq;

namespace RALVAVEX.Utility.Extenisons
{
    public static class CollectionExtensions
    {
        public static bool HasValue<T>(this IEnumerable<T> source)
        {
            // Any stops at the first element, so a lazy sequence is started but not fully
            // enumerated.
            return source != null && source.Any();
        }
    }

    /// <summary>
    /// 异步定时缓存
    /// </summary>
    public class AsyncTimerCache<T>
    {
    }
}
