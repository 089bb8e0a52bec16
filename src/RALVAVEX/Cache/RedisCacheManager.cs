/*
 * Implements the cache on one Redis database. Values are stored as JSON strings with a lifetime in
 * minutes and deserialised to the requested type when read. The read-through GetAsync looks up
 * prefix+key; on a miss it calls acquire once and stores the result under the same combined key,
 * so later reads with the same prefix hit.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace RALVAVEX.Cache
{
    /// <summary>
    /// Redis 缓存，连接读取 ConnectionStrings:Redis
    /// </summary>
    public class RedisCacheManager : ICacheManager
    {
        private readonly IDatabase _db;

        public RedisCacheManager(IConfiguration configuration)
        {
            // Connects synchronously in the constructor, so an unreachable Redis makes
            // construction throw, and each instance opens its own connection.
            _db = ConnectionMultiplexer.Connect(configuration.GetConnectionString("Redis")).GetDatabase();
        }

        public async Task<T> GetAsync<T>(string key)
        {
            var value = await _db.StringGetAsync(key);
            // A missing key gives default(T), so for a value type, absence and a stored 0 read the
            // same.
            return value.HasValue ? JsonConvert.DeserializeObject<T>(value.ToString()) : default;
        }

        public async Task<T> GetAsync<T>(string key, Func<Task<T>> acquire, int cacheTime, string prefix = "", bool cacheNull = true)
        {
            var value = await _db.StringGetAsync(prefix + key);
            if (value.HasValue)
            {
                return JsonConvert.DeserializeObject<T>(value.ToString());
            }
            var data = await acquire();
            // With cacheNull true, a null result is stored as the JSON text null, so later reads
            // hit and return null without calling acquire again.
            if (data != null || cacheNull)
            {
                await SetAsync(prefix + key, data, cacheTime);
            }
            return data;
        }

        public async Task SetAsync(string key, object data, int cacheTime)
        {
            await _db.StringSetAsync(key, JsonConvert.SerializeObject(data), TimeSpan.FromMinutes(cacheTime));
        }

        public bool ZAdd(string key, string member, double score)
        {
            // Returns true only when the member is new; for an existing member its score is
            // updated and false is returned.
            return _db.SortedSetAdd(key, member, score);
        }

        public async Task<long> IncrByAsync(string key, long value)
        {
            // Redis INCRBY treats a missing key as 0, so the first call on a new key returns value
            // itself.
            return await _db.StringIncrementAsync(key, value);
        }

        public async Task<bool> ExpireAsync(string key, TimeSpan expiry)
        {
            return await _db.KeyExpireAsync(key, expiry);
        }

        public void Remove(string key)
        {
            _db.KeyDelete(key);
        }
    }
}
