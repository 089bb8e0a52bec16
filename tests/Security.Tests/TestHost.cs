/*
 * Sets up the test environment once per run in a static constructor: it builds a service provider
 * the way a web app would, seeds PostgreSQL and empties Redis, then gives tests the IFreeSql
 * instance, the Redis database and SignIn. SignIn installs a fake HttpContext from which the
 * repositories read the acting user, so it must run before any repository call in a test.
 * IOrderRepository and its two implementations expose the same protected base-class helpers under
 * public names, letting one theory exercise both base repositories. All of this is shared static
 * state, which is why test parallelization is off for the assembly.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Example;
using FreeSql;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RALVAVEX.Core.Infrastructure;
using RALVAVEX.DTO.Models;
using RALVAVEX.DTO.Models.ServiceModel;
using RALVAVEX.FreesqlContext.Extensions;
using RALVAVEX.Permission;
using RALVAVEX.Permission.CacheDBContent;
using RALVAVEX.Permission.Models;
using IDatabase = StackExchange.Redis.IDatabase;
using ConnectionMultiplexer = StackExchange.Redis.ConnectionMultiplexer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The host's part, as a web app does it: configuration, AddAdminPermission, EngineContext; the test data
    /// loaded once into PostgreSQL and Redis emptied.
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// Root provider from which every SignIn scope is created.
        /// </summary>
        public static readonly ServiceProvider Provider;
        public static readonly IDatabase Redis;

        static TestHost()
        {
            var services = new ServiceCollection();
            // Settings are kept in memory; the handover config is a JSON map from data type to the
            // tables it copies, with "1" for dar_order and "2" for dar_order_log, which the
            // handover theory relies on.
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Postgresql"] = "Host=127.0.0.1;Port=5432;Database=security;Username=postgres;Password=postgres",
                ["ConnectionStrings:Redis"] = "127.0.0.1:6379",
                ["BaseClient:Security"] = "http://127.0.0.1:5080",
                ["CMS:UserDataHandover:Config"] = "{\"1\":[\"public.dar_order\"],\"2\":[\"public.dar_order_log\"]}"
            }).Build());
            services.AddLogging();
            // Apart from configuration and logging, this is the only registration, so it supplies
            // the IFreeSql and IHttpContextAccessor resolved below.
            services.AddAdminPermission();
            Provider = services.BuildServiceProvider();
            // Library code that resolves services through EngineContext then uses this provider,
            // so this call must follow BuildServiceProvider and come before any repository is
            // created.
            EngineContext.Create(Provider);
            // The seed script is read from the test output folder and run synchronously, because a
            // static constructor cannot await; it runs only once, so a test that changes rows
            // affects later tests.
            Fsql.Ado.ExecuteNonQueryAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"))).GetAwaiter().GetResult();
            // StackExchange.Redis requires allowAdmin for FlushDatabase.
            var redis = ConnectionMultiplexer.Connect("127.0.0.1:6379,allowAdmin=true");
            // Flushing drops users and lookups cached by earlier runs, so the first lookups go to
            // the database.
            redis.GetServers()[0].FlushDatabase();
            Redis = redis.GetDatabase();
        }

        /// <summary>
        /// Resolved from the root provider on every access.
        /// </summary>
        public static IFreeSql Fsql => Provider.GetRequiredService<IFreeSql<RALVAVEXCacheFreeDBContent>>();

        /// <summary>
        /// A request of the given user: an HttpContext whose user carries the id and the UserType claim.
        /// </summary>
        public static IServiceProvider SignIn(long uid, LoginUserTypeEnum userType = LoginUserTypeEnum.Pc平台用户, string baseClientHeader = null)
        {
            // Each sign-in gets its own service scope as RequestServices, and that scope's
            // provider is what the caller gets back.
            var context = new DefaultHttpContext { RequestServices = Provider.CreateScope().ServiceProvider };
            // A uid of zero or below leaves the user anonymous.
            if (uid > 0)
            {
                // The user id goes into the NameIdentifier claim, and the user type goes into the
                // UserType claim as its integer value.
                context.User = new ClaimsPrincipal(new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.NameIdentifier, uid.ToString()),
                    new Claim("UserType", ((int)userType).ToString())
                }, "test"));
            }
            if (baseClientHeader != null)
            {
                context.Request.Headers["RALVAVEXBaseClient"] = baseClientHeader;
            }
            // Replaces whatever context an earlier SignIn set; repository calls made afterwards
            // read this one.
            Provider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
            return context.RequestServices;
        }

        /// <summary>
        /// Returns the ids of biz_order rows that match the given SQL condition, in ascending
        /// order.
        /// </summary>
        public static Task<List<long>> OrderIdsAsync(string where) => Fsql.Ado.QueryAsync<long>($"select id from biz_order where {where} order by id");
    }

    /// <summary>
    /// What both base repositories offer a caller's subclass.
    /// </summary>
    public interface IOrderRepository
    {
        /// <summary>
        /// Sets the columns named by the object's properties on the rows matching the expression; a
        /// null expression updates nothing and returns false.
        /// </summary>
        Task<bool> UpdateColumnsAsync(object setDto, Expression<Func<Order, bool>> expression);
        /// <summary>
        /// Same as the object overload, but the new values come from a lambda.
        /// </summary>
        Task<bool> UpdateColumnsAsync(Expression<Func<Order, object>> column, Expression<Func<Order, bool>> expression);
        Task<List<TResult>> GetExpressionListAsync<TResult>(Expression<Func<Order, bool>> expression, Expression<Func<Order, TResult>> column);
        Task<TResult> GetExpressionFirstAsync<TResult>(Expression<Func<Order, bool>> expression, Expression<Func<Order, TResult>> column);
        Task<List<AdminUserServiceModel>> GetUserListAsync();
        Task<List<DataPermissionUserResponse>> GetUserListAsync(params long[] uids);
        Task<List<DataPermissionUserResponse>> GetNotLeaveOfficeUsersAsync(params long[] uids);
        Task<bool> CopyDarDataFromUserAsync(DarAuthUserDataHandoverRequest request);
        Task<bool> DeleteDarDataFromUserAsync(DarAuthUserDataHandoverRequest request);
        /// <summary>
        /// With isGetCN true the CN name is returned, with false the EN name; an unknown user gives
        /// a dash.
        /// </summary>
        Task<string> UserNameAsync(long? uid, bool isGetCN = true);
        Task<string> AppendUserNameAsync(params long[] uids);
        Task<List<AdminUserServiceModel>> AdminUsersAsync(params long[] uids);
        Task<CompanyInfoServiceModel> CompanyAsync(long companyId);
        Task<List<CompanyInfoServiceModel>> CompaniesAsync(params long[] companyIds);
        Task<string> CompanyNameAsync(long? companyId, bool isGetCN = true);
        Task<RALVAVEXWarehouseServiceModel> WarehouseAsync(long warehouseId);
        Task<List<RALVAVEXWarehouseServiceModel>> WarehousesAsync(List<long> warehouseIds);
        Task<string> WarehouseCodeAsync(long? warehouseId);
        Task<string> WarehouseCountryCodeAsync(long? warehouseId);
        Task<string> WarehouseNameAsync(long? warehouseId);
        Task<string> WarehouseGridCodeAsync(long? gridId);
        /// <summary>
        /// A null auid means the signed-in user.
        /// </summary>
        Task<List<long>> CompanyIdsAsync(long? auid);
    }

    /// <summary>
    /// Permission repository over orders, with OrderPermission rows and long keys; the wrappers
    /// below make protected helpers public for the tests, and the base class's public members cover
    /// the rest of IOrderRepository.
    /// </summary>
    public class OrderRepository : DataPermissionDefaultRepository<Order, long, OrderPermission, long>, IOrderRepository
    {
        /// <summary>
        /// Built on the shared FreeSql instance from TestHost.
        /// </summary>
        public OrderRepository() : base(TestHost.Fsql, null) { }
        public Task<string> UserNameAsync(long? uid, bool isGetCN = true) => GetAdminUserNameAsync(uid, isGetCN);
        public Task<string> AppendUserNameAsync(params long[] uids) => GetAppendUserNameAsync(uids);
        public Task<List<AdminUserServiceModel>> AdminUsersAsync(params long[] uids) => GetAdminUserAsync(uids);
        public Task<CompanyInfoServiceModel> CompanyAsync(long companyId) => GetCompanyInfoAsync(companyId);
        public Task<List<CompanyInfoServiceModel>> CompaniesAsync(params long[] companyIds) => GetCompanyInfoAsync(companyIds);
        public Task<string> CompanyNameAsync(long? companyId, bool isGetCN = true) => GetCompanyNameAsync(companyId, isGetCN);
        public Task<RALVAVEXWarehouseServiceModel> WarehouseAsync(long warehouseId) => GetWarehouseInfoAsync(warehouseId);
        public Task<List<RALVAVEXWarehouseServiceModel>> WarehousesAsync(List<long> warehouseIds) => GetWarehouseInfoAsync(warehouseIds);
        public Task<string> WarehouseCodeAsync(long? warehouseId) => GetWarehouseCodeAsync(warehouseId);
        public Task<string> WarehouseCountryCodeAsync(long? warehouseId) => GetWarehouseCountryCodeAsync(warehouseId);
        public Task<string> WarehouseNameAsync(long? warehouseId) => GetWarehouseNameAsync(warehouseId);
        public Task<string> WarehouseGridCodeAsync(long? gridId) => GetWarehouseGridCodeAsync(gridId);
        public Task<List<long>> CompanyIdsAsync(long? auid) => GetDataPermissionCompanyIdsAsync(auid);
    }

    /// <summary>
    /// Same wrappers over the entity base repository, which the tests show keeping CreatedBy and
    /// CreatedAt on update and deleting softly.
    /// </summary>
    public class OrderEntityRepository : RALVAVEXBaseEntityRepository<Order, long>, IOrderRepository
    {
        public OrderEntityRepository() : base(TestHost.Fsql, null) { }
        public Task<string> UserNameAsync(long? uid, bool isGetCN = true) => GetAdminUserNameAsync(uid, isGetCN);
        public Task<string> AppendUserNameAsync(params long[] uids) => GetAppendUserNameAsync(uids);
        public Task<List<AdminUserServiceModel>> AdminUsersAsync(params long[] uids) => GetAdminUserAsync(uids);
        public Task<CompanyInfoServiceModel> CompanyAsync(long companyId) => GetCompanyInfoAsync(companyId);
        public Task<List<CompanyInfoServiceModel>> CompaniesAsync(params long[] companyIds) => GetCompanyInfoAsync(companyIds);
        public Task<string> CompanyNameAsync(long? companyId, bool isGetCN = true) => GetCompanyNameAsync(companyId, isGetCN);
        public Task<RALVAVEXWarehouseServiceModel> WarehouseAsync(long warehouseId) => GetWarehouseInfoAsync(warehouseId);
        public Task<List<RALVAVEXWarehouseServiceModel>> WarehousesAsync(List<long> warehouseIds) => GetWarehouseInfoAsync(warehouseIds);
        public Task<string> WarehouseCodeAsync(long? warehouseId) => GetWarehouseCodeAsync(warehouseId);
        public Task<string> WarehouseCountryCodeAsync(long? warehouseId) => GetWarehouseCountryCodeAsync(warehouseId);
        public Task<string> WarehouseNameAsync(long? warehouseId) => GetWarehouseNameAsync(warehouseId);
        public Task<string> WarehouseGridCodeAsync(long? gridId) => GetWarehouseGridCodeAsync(gridId);
        public Task<List<long>> CompanyIdsAsync(long? auid) => GetDataPermissionCompanyIdsAsync(auid);
    }
}
