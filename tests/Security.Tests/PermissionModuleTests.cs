/*
 * Checks the permission module as TestHost wires it: the service registrations, permission-code
 * checks, who counts as the current user, and the layered lookup of a user's info through the
 * memory cache, Redis and a fresh load. Each test signs in first and resolves services from the
 * provider SignIn returns. Several tests read or overwrite Redis and memory keys directly so the
 * returned value proves which layer answered. The proxy tests cover the global data-scope list, a
 * user's permission codes as a flat list or tree, and rebuilding a user's cache entry; the last
 * test checks the memory keys BuildCacheAsync fills.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RALVAVEX.Cache;
using RALVAVEX.DTO.Models;
using RALVAVEX.DTO.Models.ServiceModel;
using RALVAVEX.Permission;
using RALVAVEX.Permission.CacheDBContent;
using RALVAVEX.Permission.DataPermission;
using RALVAVEX.Permission.Proxy;
using RALVAVEX.Web.Core.Permission;
using Xunit;

namespace Security.Tests
{
    public class PermissionModuleTests
    {
        /// <summary>
        /// Every interface must resolve to its concrete class, and an IFreeSql registered for
        /// RALVAVEXCacheFreeDBContent must exist.
        /// </summary>
        [Fact]
        public void AddAdminPermission_resolves_every_class_of_the_module()
        {
            var services = TestHost.SignIn(1);

            Assert.IsType<AdminPermissionComposite>(services.GetService<IOHLPermissionService>());
            Assert.IsType<AdminPermissionProxy>(services.GetService<IAdminPermissionProxy>());
            Assert.IsType<HotCacheRepository>(services.GetService<IHotCacheRepository>());
            Assert.IsType<RedisCacheManager>(services.GetService<ICacheManager>());
            Assert.NotNull(services.GetService<FreeSql.IFreeSql<RALVAVEXCacheFreeDBContent>>());
        }

        /// <summary>
        /// User 1 holds order and Order.View, so order.view passes only through a case-insensitive
        /// match while order.edit fails; afterwards the user's code-list key must be a member of
        /// the CMS:Permission sorted set.
        /// </summary>
        [Fact]
        public async Task HasPermissionAsync_matches_codes_case_insensitively_and_indexes_the_cache_key()
        {
            var service = TestHost.SignIn(1).GetRequiredService<IOHLPermissionService>();

            Assert.True(await service.HasPermissionAsync("order.view"));
            Assert.False(await service.HasPermissionAsync("order.edit"));
            Assert.NotNull(await TestHost.Redis.SortedSetScoreAsync("CMS:Permission", "CMS:Permission:UserPermissionCodeList:5:1"));
        }

        /// <summary>
        /// User 6 passes even an unknown code, yet the controller and action overload must still
        /// return false.
        /// </summary>
        [Fact]
        public async Task HasPermissionAsync_passes_a_super_account_and_denies_controller_action()
        {
            var service = TestHost.SignIn(6).GetRequiredService<IOHLPermissionService>();

            Assert.True(await service.HasPermissionAsync("any.code"));
            Assert.False(await service.HasPermissionAsync("Order", "Index"));
        }

        /// <summary>
        /// Signed in as 9, ORDER passes for uid 1 through that user's order code, while order fails
        /// for uid 9 itself.
        /// </summary>
        [Fact]
        public async Task HasPermissionAsync_for_another_uid_reads_that_users_codes()
        {
            var service = TestHost.SignIn(9).GetRequiredService<IOHLPermissionService>();

            Assert.True(await service.HasPermissionAsync("ORDER", 1));
            Assert.False(await service.HasPermissionAsync("order", 9));
        }

        /// <summary>
        /// Uid 0 and a None user type both report Family, and with None the id is still read as 2.
        /// </summary>
        [Fact]
        public void Anonymous_user_is_0_and_Family_and_a_None_user_type_is_Family()
        {
            var anonymous = TestHost.SignIn(0).GetRequiredService<IOHLPermissionService>();
            Assert.Equal(0, anonymous.GetCurrUserId());
            Assert.Equal(LoginUserTypeEnum.Family, anonymous.GetCurrUserSystemType());

            var none = TestHost.SignIn(2, LoginUserTypeEnum.None).GetRequiredService<IOHLPermissionService>();
            Assert.Equal(2, none.GetCurrUserId());
            Assert.Equal(LoginUserTypeEnum.Family, none.GetCurrUserSystemType());
        }

        /// <summary>
        /// The first call misses both caches, loads company 2 and writes the Redis key; with memory
        /// cleared the next call must return Redis's 42; Redis then changes to 43 but 42 comes
        /// back, so that read filled memory; uid 0 gives null.
        /// </summary>
        [Fact]
        public async Task GetCurrentUserInfoAsync_reads_memory_then_Redis_then_refreshes()
        {
            var services = TestHost.SignIn(5, LoginUserTypeEnum.CMS);
            var service = services.GetRequiredService<IOHLPermissionService>();
            var memory = services.GetRequiredService<IMemoryCache>();
            var redisKey = "Authorize:AllSystem:AuthUser:3:UserId_5";

            var refreshed = await service.GetCurrentUserInfoAsync();
            Assert.Equal(2, refreshed.DataPermissionUser.CompanyId);
            Assert.True(await TestHost.Redis.KeyExistsAsync(redisKey));

            memory.Remove("Memory:AuthUser:3:UserId_5");
            await TestHost.Redis.StringSetAsync(redisKey, JsonConvert.SerializeObject(new AuthUser { DataPermissionCompanyIds = new List<long> { 42 } }));
            Assert.Equal(new long[] { 42 }, (await service.GetCurrentUserInfoAsync(5)).DataPermissionCompanyIds);

            await TestHost.Redis.StringSetAsync(redisKey, JsonConvert.SerializeObject(new AuthUser { DataPermissionCompanyIds = new List<long> { 43 } }));
            Assert.Equal(new long[] { 42 }, (await service.GetCurrentUserInfoAsync(5, LoginUserTypeEnum.CMS)).DataPermissionCompanyIds);
            Assert.Null(await service.GetCurrentUserInfoAsync(0));
        }

        /// <summary>
        /// The counter key is raised to 1 before the call, so the call must wait rather than load;
        /// the value written to Redis 400 ms later, 77, must be what it returns, and the counter
        /// key must still exist afterwards.
        /// </summary>
        [Fact]
        public async Task GetCurrentUserInfoAsync_waits_for_a_concurrent_refresh_instead_of_refreshing()
        {
            var service = TestHost.SignIn(3).GetRequiredService<IOHLPermissionService>();
            await TestHost.Redis.StringIncrementAsync("Counter:AuthUser:4:UserId_3");

            var waiting = service.GetCurrentUserInfoAsync(3, LoginUserTypeEnum.CMSAdmin);
            await Task.Delay(400);
            await TestHost.Redis.StringSetAsync("Authorize:AllSystem:AuthUser:4:UserId_3",
                JsonConvert.SerializeObject(new AuthUser { DataPermissionCompanyIds = new List<long> { 77 } }));

            Assert.Equal(new long[] { 77 }, (await waiting).DataPermissionCompanyIds);
            Assert.True(await TestHost.Redis.KeyExistsAsync("Counter:AuthUser:4:UserId_3"));
        }

        /// <summary>
        /// Redis holds text that is not JSON, so the cached read fails; the call must still return
        /// uid 2 with group 100, loaded directly.
        /// </summary>
        [Fact]
        public async Task GetCurrentUserInfoAsync_falls_back_to_one_direct_refresh_when_the_cache_fails()
        {
            var service = TestHost.SignIn(2).GetRequiredService<IOHLPermissionService>();
            await TestHost.Redis.StringSetAsync("Authorize:AllSystem:AuthUser:4:UserId_2", "{not json");

            var user = await service.GetCurrentUserInfoAsync(2, LoginUserTypeEnum.CMSAdmin);

            Assert.Equal(2, user.DataPermissionUser.Auid);
            Assert.Equal(100, user.DataPermissionUser.GroupId);
        }

        /// <summary>
        /// The second call must ignore DS:NEW and still return two scopes, so the first result was
        /// cached; because the delete runs before the asserts, a failing assert cannot leave the
        /// extra row behind for other tests.
        /// </summary>
        [Fact]
        public async Task GetDataScopeAsync_reads_the_global_list_once_and_caches_it()
        {
            var proxy = TestHost.SignIn(1).GetRequiredService<IAdminPermissionProxy>();

            var scopes = await proxy.GetDataScopeAsync();
            await TestHost.Fsql.Ado.ExecuteNonQueryAsync("insert into sso.data_scope values ('DS:NEW', null)");
            var cached = await proxy.GetDataScopeAsync();
            await TestHost.Fsql.Ado.ExecuteNonQueryAsync("delete from sso.data_scope where code = 'DS:NEW'");

            // Scopes come back as DS:PORT then DS:WAREHOUSE, and CustomIds is one comma-joined
            // string rather than a list.
            Assert.Equal(new[] { "DS:PORT", "DS:WAREHOUSE" }, scopes.Select(c => c.Code));
            Assert.Equal("CNSHA,USLAX", scopes[0].CustomIds);
            Assert.Equal(2, cached.Count);
            Assert.NotNull(await TestHost.Redis.SortedSetScoreAsync("CMS:Permission", "CMS:DataPermission:AdminPermissionProxy:GetDataScopeAsync"));
        }

        /// <summary>
        /// For uid 1 the flat list holds order and Order.View, while the tree nests Order.View as
        /// the only child of order; uid 99 must throw with the message shown below.
        /// </summary>
        [Fact]
        public async Task GetUserPermissionByUIDAsync_gives_a_flat_list_or_a_tree_and_throws_on_an_error_code()
        {
            var proxy = TestHost.SignIn(1).GetRequiredService<IAdminPermissionProxy>();

            var flat = await proxy.GetUserPermissionByUIDAsync(1);
            var tree = await proxy.GetUserPermissionByUIDAsync(1, true);
            var error = await Assert.ThrowsAsync<Exception>(() => proxy.GetUserPermissionByUIDAsync(99));

            Assert.Equal(new[] { "order", "Order.View" }, flat.Select(c => c.Code));
            Assert.Equal("order", Assert.Single(tree).Code);
            Assert.Equal("Order.View", Assert.Single(tree[0].Children).Code);
            Assert.Equal("用户不存在:99", error.Message);
        }

        /// <summary>
        /// Uid 1 as CMS yields companies 1 and 2 and level 个人权限 for order.view; unlike
        /// GetUserPermissionByUIDAsync, unknown uid 99 gives null here instead of an exception.
        /// </summary>
        [Fact]
        public async Task RefreshAuthUserCache_returns_the_user_and_null_on_failure()
        {
            var proxy = TestHost.SignIn(1).GetRequiredService<IAdminPermissionProxy>();

            var user = await proxy.RefreshAuthUserCache(1, LoginUserTypeEnum.CMS);

            Assert.Equal(new long[] { 1, 2 }, user.DataPermissionCompanyIds);
            Assert.Equal(DataPermissionLevelEnum.个人权限, user.DataPermissionScopeList.Single(c => c.Code == "order.view").Level);
            Assert.True(await TestHost.Redis.KeyExistsAsync("Authorize:AllSystem:AuthUser:3:UserId_1"));
            Assert.Null(await proxy.RefreshAuthUserCache(99));
        }

        /// <summary>
        /// BuildCacheAsync must fill memory keys made of the repository prefix, a lookup name and
        /// an id, such as GetCompanyName:1; an OrderRepository created with new, outside the
        /// provider, must then return US, and the code lookup must give user 1's two codes.
        /// </summary>
        [Fact]
        public async Task BuildCacheAsync_fills_the_keys_the_repository_lookups_read()
        {
            var services = TestHost.SignIn(1);
            var hotCache = services.GetRequiredService<IHotCacheRepository>();
            var memory = services.GetRequiredService<IMemoryCache>();
            var key = "OMS:MemoryCache:RALVAVEXUserBaseRepository:";

            await hotCache.BuildCacheAsync();

            Assert.Equal("zhangsan", memory.Get<AdminUserServiceModel>("RALVAVEX:MemoryCache:UserInfo:1").UserName);
            Assert.Equal("一号", memory.Get<string>(key + "GetCompanyName:1"));
            Assert.Equal("二号", memory.Get<string>(key + "GetCompanyName:2"));
            Assert.Equal("LAX1", memory.Get<string>(key + "GetWarehouseCode:2"));
            Assert.Equal("洛杉矶仓", memory.Get<string>(key + "GetWarehouseName:2"));
            Assert.Equal("Los Angeles WH", memory.Get<string>(key + "GetWarehouseNameEn:2"));
            Assert.Equal("US", memory.Get<string>(key + "GetWarehouseCountryCode:2"));
            Assert.Equal("A-01", memory.Get<string>(key + "GetWarehouseGridCode:1"));
            Assert.Equal("US", await new OrderRepository().WarehouseCountryCodeAsync(2));
            Assert.Equal(new[] { "order", "Order.View" }, (await hotCache.GetUserPermissionCodeAsync(1)).OrderBy(c => c));
        }
    }
}
