/*
 * Declares the cache operations the library uses: typed reads, a read-through load that writes
 * back on a miss, timed writes, sorted-set adds, counters, expiry and key removal.
 */
using System;
using System.Threading.Tasks;

namespace RALVAVEX.Cache
{
    /// <summary>
    /// 分布式缓存，值以JSON保存，时间单位为分钟
    /// </summary>
    public interface ICacheManager
    {
        Task<T> GetAsync<T>(string key);

        /// <summary>
        /// 缓存未命中时调用 acquire 并写入缓存；prefix 加在key前，cacheNull 为 false 时空结果不写入
        /// </summary>
        Task<T> GetAsync<T>(string key, Func<Task<T>> acquire, int cacheTime, string prefix = "", bool cacheNull = true);

        Task SetAsync(string key, object data, int cacheTime);

        bool ZAdd(string key, string member, double score);

        Task<long> IncrByAsync(string key, long value);

        Task<bool> ExpireAsync(string key, TimeSpan expiry);

        void Remove(string key);
    }
}
