/*
 * Answers permission and current-user questions for the request being served. The user id and
 * system type come from the authenticated claims in the HTTP context. Permission codes are loaded
 * from the database through IHotCacheRepository and cached under a per-user key, while the user
 * profile goes through a two-tier cache, in-process memory first and then the distributed cache.
 * On a double miss, a Redis counter lets only the first concurrent caller ask the remote admin API
 * for a refresh, and later callers poll both caches; exceptions fall back to a direct refresh.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RALVAVEX.Cache;
using RALVAVEX.Core.Infrastructure;
using RALVAVEX.DTO.Models;
using RALVAVEX.Permission.DataPermission;
using RALVAVEX.Permission.Proxy;
using RALVAVEX.Utility;
using RALVAVEX.Web.Core;
using RALVAVEX.Web.Core.Permission;
using System.Security.Claims;

namespace RALVAVEX.Permission
{
    /// <summary>
    /// 默认::::后台权限验证服务
    /// 注：项目中必须引入：用户中心接口NuGet包，运营后台中心sso接口NuGet包
    /// </summary>
    public class AdminPermissionComposite : IOHLPermissionService
    {
        private  readonly IAdminPermissionProxy _permissionProxy;
        private  readonly IHttpContextAccessor _httpContextAccessor;
        private  readonly ICacheManager _cacheManger;
        private  readonly ILogger<AdminPermissionComposite> _logger;
        private readonly IMemoryCache _memoryCache;

        /// <summary>
        /// 缓存过期时间配置
        /// </summary>
        private static readonly TimeSpan MemoryCacheExpiry = TimeSpan.FromMinutes(5); // 内存缓存过期时间：5分钟
        private static readonly TimeSpan DistributedCacheExpiry = TimeSpan.FromMinutes(30); // 分布式缓存过期时间：30分钟
        /// <summary>
        /// Renewed on every increment, so the counter outlives the waiters' polling (about 6
        /// seconds at most) and clears itself if the first caller never reaches its cleanup.
        /// </summary>
        private static readonly TimeSpan CounterExpiry = TimeSpan.FromSeconds(30); // 计数器键过期时间：30秒

        public AdminPermissionComposite(IAdminPermissionProxy permissionProxy,
            IHttpContextAccessor httpContextAccessor,
            ICacheManager cacheManger,
            ILogger<AdminPermissionComposite> logger,
            IMemoryCache memoryCache
            )
        {

            _permissionProxy = permissionProxy;
            _httpContextAccessor = httpContextAccessor;
            _cacheManger = cacheManger;
            _logger = logger;
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// Returns 0 when there is no request context or the user is anonymous; callers treat 0 as
        /// no user, so GetCurrentUserInfoAsync returns null and permission loading yields an empty
        /// list.
        /// </summary>
        public long GetCurrUserId()
        {
           
            if (_httpContextAccessor.HttpContext?.User?.Identity?.IsAuthenticated != true)
            {
                return 0;
            }

            return _httpContextAccessor.HttpContext.User.Identity.GetUserId<long>();
        }

        public LoginUserTypeEnum GetCurrUserSystemType()
        {
            if (_httpContextAccessor.HttpContext?.User?.Identity?.IsAuthenticated != true)
            {
                return LoginUserTypeEnum.Family;
            }

            var userType = _httpContextAccessor.HttpContext.User.Identity.GetClaimValue<int>("UserType");
            // A UserType claim equal to None maps to Family, the same default as for anonymous
            // requests; any other integer is cast to the enum without validation, so values
            // outside its members pass through unchanged.
            if(userType==(int)LoginUserTypeEnum.None)
            {
                return LoginUserTypeEnum.Family;
            }
            return (LoginUserTypeEnum)userType;
        }

        /// <summary>
        /// 获取权限列表
        /// </summary>
        /// <returns></returns>
        private async Task<IList<string>> GetPermissionListAsync()
        {
            long uid = GetCurrUserId();
            return await GetPermissionListAsync(uid);
        }
        /// <summary>
        /// 获取权限列表
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        private async Task<IList<string>> GetPermissionListAsync(long uid) 
        {
            // 获取登录用户系统类型
            var userSystemType = GetCurrUserSystemType();
            string baseKey = $"CMS:Permission";
            // Example: system type value 2 and uid 1001 give
            // CMS:Permission:UserPermissionCodeList:2:1001. The system type part always comes from
            // the current request's claims, including in the overload that is given a uid.
            string cacheKey = $"{baseKey}:UserPermissionCodeList:{(int)userSystemType}:{uid}";
            // The database lookup and the ZAdd below sit inside the factory handed to GetAsync, so
            // they run only when the cache manager invokes that factory, not on every permission
            // check.
            return await _cacheManger.GetAsync<IList<string>>(cacheKey, async () =>
            {
                // Anonymous or non-positive ids get an empty list without a database query.
                if (uid <= 0)
                {
                    return new List<string>();
                }

                // The repository is resolved from EngineContext at call time rather than injected
                // through the constructor.
                var result = await EngineContext.Current.Resolve<IHotCacheRepository>().GetUserPermissionCodeAsync(uid);

                // Adds the key to the sorted set CMS:Permission with score 0, the same set that
                // AdminPermissionProxy.BaseRangKey names, so both kinds of permission keys are
                // collected under one set.
                _cacheManger.ZAdd(baseKey, cacheKey, 0);
                return result;
            }, RedisTimeHelper.Random30_60Min);
        }
        /// <summary>
        /// 判断是否存在权限
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public async Task<bool> HasPermissionAsync(string code)
        {
            var userinfo = await GetCurrentUserInfoAsync();
            // Super accounts pass every code check without loading a permission list; the overload
            // that takes a uid has no such shortcut.
            if (userinfo != null && userinfo.AccountType == AccountTypeEnum.Super)
            {
                return true;
            }
            var result = await GetPermissionListAsync();
            if (result == null || !result.Any())
            {
                return false;
            }
            // Codes match ordinally and case-insensitively, so view_order and VIEW_ORDER count as
            // the same permission.
            return result.Any(a => a.Equals(code, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// 判断是否存在权限
        /// </summary>
        /// <param name="controllerName"></param>
        /// <param name="actionName"></param>
        /// <returns></returns>
        public async Task<bool> HasPermissionAsync(string controllerName,string actionName)
        {
            return await Task.FromResult(false);
        }

        /// <summary>
        /// 判断是否存在权限
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public async Task<bool> HasPermissionAsync(string code,long uid)
        { 
            var result = await GetPermissionListAsync(uid);
            if (result == null || !result.Any())
            {
                return false;
            }
            return result.Any(a => a.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 获取当前用户缓存信息
        /// </summary>
        /// <returns></returns>
        public async Task<AuthUser> GetCurrentUserInfoAsync()
        {
            long uid = GetCurrUserId();
            return    await GetCurrentUserInfoAsync(uid);
        }

        /// <summary>
        /// 获取当前用户信息
        /// </summary>
        /// <param name="uid">用户id</param>
        /// <returns></returns>
        public async Task<AuthUser> GetCurrentUserInfoAsync(long uid, LoginUserTypeEnum? systemType = null)
        {
            // Only 0 is rejected here; negative ids continue on to the cache lookups.
            if (uid == 0)
            {
                return null;
            }
            // A null system type is replaced by the one from the current request's claims, which
            // is Family when the request is anonymous.
            systemType ??= GetCurrUserSystemType();
            // 使用双重缓存策略获取用户信息
            return await GetUserWithDualCacheAsync(uid, systemType.Value);
        }

        /// <summary>
        /// 使用双重缓存策略获取用户信息
        /// </summary>
        /// <param name="uid">用户ID</param>
        /// <param name="systemType">系统类型</param>
        /// <returns>用户信息</returns>
        private async Task<AuthUser> GetUserWithDualCacheAsync(long uid, LoginUserTypeEnum systemType)
        {
            // For system type value 2 and uid 1001 the keys are Memory:AuthUser:2:UserId_1001,
            // Authorize:AllSystem:AuthUser:2:UserId_1001 and Counter:AuthUser:2:UserId_1001; the
            // memory key exists only in this process, while the other two are shared through the
            // cache manager.
            var memoryKey = $"Memory:AuthUser:{(int)systemType}:UserId_{uid}";
            var distributedKey = $"Authorize:AllSystem:AuthUser:{(int)systemType}:UserId_{uid}";
            var counterKey = $"Counter:AuthUser:{(int)systemType}:UserId_{uid}";

            try
            {
                // 尝试从内存缓存获取
                if (_memoryCache.TryGetValue(memoryKey, out AuthUser? cachedUser))
                {
                    _logger.LogDebug("用户信息从内存缓存获取成功，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
                    return cachedUser;
                }

                // 尝试从分布式缓存获取
                var distributedUser = await _cacheManger.GetAsync<AuthUser>(distributedKey);
                // A backfilled entry lives at most 5 minutes and is dropped sooner if it goes
                // unread for 2 minutes; Size 1 counts against the memory cache's SizeLimit when
                // one is configured.
                if (distributedUser != null)
                {
                    // 回填内存缓存
                    var memoryCacheOptions = new MemoryCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = MemoryCacheExpiry,
                        SlidingExpiration = TimeSpan.FromMinutes(2), // 滑动过期时间
                        Priority = CacheItemPriority.Normal,
                        // 设置大小限制（基于对象计数）
                        Size = 1
                    };

                    _memoryCache.Set(memoryKey, distributedUser, memoryCacheOptions);
                    _logger.LogDebug("用户信息从分布式缓存获取成功并回填内存缓存，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
                    return distributedUser;
                }

                // 缓存未命中或并发调用，检查是否需要防击穿保护
                return await GetUserWithBreakthroughProtectionAsync(uid, systemType, memoryKey, distributedKey, counterKey);
            }
            catch (Exception ex)
            {
                // Reached when a cache read throws or when the protected path rethrows; the
                // fallback calls the proxy directly, without the counter and without backfilling
                // the memory cache.
                _logger.LogError(ex, "获取用户信息时发生异常，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
                // 降级到直接调用 Proxy，并刷新缓存
                try
                {
                    // RefreshAuthUserCache catches its own exceptions and returns null, so a
                    // failing refresh normally arrives here as null rather than reaching the inner
                    // catch.
                    return await _permissionProxy.RefreshAuthUserCache(uid, systemType);
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogError(fallbackEx, "降级策略失败，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
                    return null;
                }
            }
        }

        /// <summary>
        /// 获取用户信息（带防击穿保护）
        /// 防击穿设计说明：
        /// 1. 第一个请求：调用 Proxy 刷新缓存并写入本服务内存缓存
        /// 2. 其他并发请求：重试等待缓存沉淀，然后从缓存读取
        /// </summary>
        /// <param name="uid">用户ID</param>
        /// <param name="systemType">系统类型</param>
        /// <param name="memoryKey">内存缓存key</param>
        /// <param name="distributedKey">分布式缓存key</param>
        /// <param name="counterKey">计数器key</param>
        /// <returns>用户信息</returns>
        private async Task<AuthUser> GetUserWithBreakthroughProtectionAsync(
            long uid, 
            LoginUserTypeEnum systemType, 
            string memoryKey, 
            string distributedKey, 
            string counterKey)
        {
            // Stays 0 if IncrByAsync throws, so the finally block treats this caller as the first
            // one and removes the counter.
            long counterValue = 0;
            
            try
            {
                // 使用计数器统计并发请求数
                counterValue = await _cacheManger.IncrByAsync(counterKey, 1);
                
                // 设置计数器过期时间
                await _cacheManger.ExpireAsync(counterKey, CounterExpiry);
                
                if (counterValue > 1)
                {
                    // 第二个及以后的请求，等待其他请求完成
                    _logger.LogDebug("检测到并发请求，等待其他请求完成，UserId: {UserId}, SystemType: {SystemType}, Counter: {Counter}", 
                        uid, systemType, counterValue);
                    
                    // Each wait lasts 100 to 299 milliseconds because the upper bound of
                    // Random.Next is exclusive, so across 20 tries a waiter spends roughly 2 to 6
                    // seconds before giving up.
                    var random = new Random();
                    // 进行重试逻辑，最多重试20次
                    int maxRetries = 20;
                    int retryCount = 0;
                    
                    do
                    {
                        retryCount++;
                        
                        await Task.Delay(random.Next(100,300));
                        
                        _logger.LogDebug("第{RetryCount}次重试获取缓存，UserId: {UserId}, SystemType: {SystemType}", retryCount, uid, systemType);
                        
                        // 重试获取缓存
                        var retryResult = await TryGetFromCacheAfterWaitAsync(uid, systemType, memoryKey, distributedKey);
                        if (retryResult != null)
                        {
                            _logger.LogWarning("重试第{RetryCount}次成功获取到缓存数据，UserId: {UserId}, SystemType: {SystemType}", retryCount, uid, systemType);
                            return retryResult;
                        }
                        
                        _logger.LogDebug("重试第{RetryCount}次未获取到缓存数据，继续等待，UserId: {UserId}, SystemType: {SystemType}", retryCount, uid, systemType);
                        
                    } while (retryCount < maxRetries);
                    
                    // 重试次数用完仍未获取到数据，可能其他请求处理异常
                    _logger.LogWarning("重试{MaxRetries}次仍未获取到用户缓存数据，可能其他请求处理异常，UserId: {UserId}, SystemType: {SystemType}", maxRetries, uid, systemType);
                    // This null is not cached, so the next request starts the whole lookup again.
                    return null;
                }
                
                // 第一个请求，执行刷新缓存
                _logger.LogInformation("开始刷新用户缓存，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
                
                // Only the caller that saw count 1 reaches this point and asks the remote API for
                // fresh user data.
                var result = await _permissionProxy.RefreshAuthUserCache(uid, systemType);
                if (result != null)
                {
                    // Only a non-null result is cached; a null is returned uncached, so the next
                    // request retries the refresh.
                    UpdateCaches(result, memoryKey);
                    _logger.LogInformation("用户缓存刷新成功，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
                }
                else
                {
                    _logger.LogWarning("用户信息获取失败，可能是临时异常，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "防击穿保护执行失败，UserId: {UserId}, SystemType: {SystemType}, Counter: {Counter}", uid, systemType, counterValue);
                // Rethrowing runs the finally block first and then sends the caller into the
                // fallback in GetUserWithDualCacheAsync.
                throw;
            }
            finally
            {
                // 清理计数器
                try
                {
                    // Only the first caller removes the counter; a waiter leaves it to the first
                    // caller or to its expiry, so later requests keep waiting while the refresh runs.
                    if (counterValue <= 1) _cacheManger.Remove(counterKey);
                    _logger.LogDebug("计数器清理完成，CounterKey: {CounterKey}", counterKey);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "清理计数器时发生异常，CounterKey: {CounterKey}", counterKey);
                }
            }
        }

        /// <summary>
        /// 等待后从缓存直接读取
        /// 如果缓存中没有数据，直接返回null
        /// </summary>
        /// <param name="uid">用户ID</param>
        /// <param name="systemType">系统类型</param>
        /// <param name="memoryKey">内存缓存key</param>
        /// <param name="distributedKey">分布式缓存key</param>
        /// <returns>用户信息</returns>
        private async Task<AuthUser> TryGetFromCacheAfterWaitAsync(long uid, LoginUserTypeEnum systemType, string memoryKey, string distributedKey)
        {
            // 先尝试从内存缓存获取
            if (_memoryCache.TryGetValue(memoryKey, out AuthUser memoryCache))
            {
                _logger.LogDebug("等待后从内存缓存获取成功，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
                return memoryCache;
            }

            // 尝试从分布式缓存获取
            var distributedCache = await _cacheManger.GetAsync<AuthUser>(distributedKey);
            // Uses the same lookup order as GetUserWithDualCacheAsync but has no loader; a
            // distributed hit is backfilled with the same 5-minute absolute and 2-minute sliding
            // lifetime.
            if (distributedCache != null)
            {
                // 回填内存缓存
                var memoryCacheOptions = new MemoryCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = MemoryCacheExpiry,
                    SlidingExpiration = TimeSpan.FromMinutes(2),
                    Priority = CacheItemPriority.Normal,
                    Size = 1
                };

                _memoryCache.Set(memoryKey, distributedCache, memoryCacheOptions);
                _logger.LogDebug("等待后从分布式缓存获取成功，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
                return distributedCache;
            }

            // 缓存中没有数据，直接返回null
            _logger.LogWarning("等待后仍未获取到用户数据，UserId: {UserId}, SystemType: {SystemType}", uid, systemType);
            // Null tells the retry loop to wait and try again.
            return null;
        }


        /// <summary>
        /// 更新双重缓存
        /// </summary>
        /// <param name="user">用户信息</param>
        /// <param name="memoryKey">内存缓存键</param>
        private void UpdateCaches(AuthUser user, string memoryKey)
        {
            try
            {
                // 更新内存缓存
                var memoryCacheOptions = new MemoryCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = MemoryCacheExpiry,
                    SlidingExpiration = TimeSpan.FromMinutes(2), // 滑动过期时间
                    Priority = CacheItemPriority.Normal,
                    // 设置大小限制（基于对象计数）
                    Size = 1
                };
                // Writes only the in-process entry; this method does not touch the distributed
                // key.
                _memoryCache.Set(memoryKey, user, memoryCacheOptions);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "更新双重缓存时发生异常，MemoryKey: {MemoryKey}", memoryKey);
                // Rethrown so the first caller's failure reaches the catch in
                // GetUserWithBreakthroughProtectionAsync and from there the fallback.
                throw;
            }
        }
    }
}
