/*
 * Registers the back-office permission services with dependency injection: the proxy to the remote
 * admin-user API, the permission composite, the hot-cache repository, a Redis-backed cache
 * manager, HTTP context access and the in-process memory cache. It then reads the PostgreSQL
 * connection string from configuration and registers a FreeSql context built from
 * RALVAVEXCacheFreeDBContent. HotCacheRepository's constructor asks for that same context type.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RALVAVEX.Cache;
using RALVAVEX.DbConnectionString;
using RALVAVEX.FreesqlContext;
using RALVAVEX.Permission.CacheDBContent;
using RALVAVEX.Permission.DataPermission;
using RALVAVEX.Permission.Proxy;
using RALVAVEX.Web.Core.Permission;

namespace RALVAVEX.Permission
{
  public  static class AdminPermissionBuilderExtensions
    {
        /// <summary>
        /// 运营后台中心sso数据库配置注入，依赖IConfiguration
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddAdminPermission(this IServiceCollection services)
        {
            services.AddScoped<IAdminPermissionProxy, AdminPermissionProxy>();
            services.AddScoped<IOHLPermissionService, AdminPermissionComposite>();
            services.AddScoped<IHotCacheRepository, HotCacheRepository>();
            services.AddSingleton<ICacheManager, RedisCacheManager>();
            services.AddHttpContextAccessor();
            services.AddMemoryCache();

            // Builds a provider from the registrations made so far only to read IConfiguration;
            // the cast gives null when the registered configuration is not an IConfigurationRoot.
            var conf = services.BuildServiceProvider().GetService<IConfiguration>() as IConfigurationRoot;

            string connectStr = conf.GetRALVAVEXConnectionString(DbConnectionString.DBType.Postgresql);
            services.AddFreeSqlDBContext(new RALVAVEXCacheFreeDBContent(FreesqlContext.DataProvider.PostgreSQL, connectStr, true, 500), conf);
            return services;
        }
    }
}
