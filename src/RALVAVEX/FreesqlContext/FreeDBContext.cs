/*
 * Describes a database connection as a context object and registers one IFreeSql<TContext> per
 * context type. The context type serves only as the generic marker that tells registrations apart,
 * and only the connection string and timeout are kept from the constructor.
 */
using FreeSql;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RALVAVEX.FreesqlContext
{
    public enum DataProvider
    {
        PostgreSQL
    }

    /// <summary>
    /// 数据库上下文配置，派生类型即 IFreeSql&lt;T&gt; 的标记；仅支持PostgreSQL，不做SQL跟踪
    /// </summary>
    public abstract class FreeDBContext
    {
        protected FreeDBContext(DataProvider dataProvider, string connectionString, bool isOpenSqlTrack, int sqlTimeoutMilliseconds)
        {
            ConnectionString = connectionString;
            SqlTimeoutMilliseconds = sqlTimeoutMilliseconds;
        }

        public string ConnectionString { get; }
        /// <summary>
        /// Milliseconds, passed straight to the Postgres instance when it is registered.
        /// </summary>
        public int SqlTimeoutMilliseconds { get; }
    }

    public static class FreeDBContextExtensions
    {
        /// <summary>
        /// 注册 IFreeSql&lt;TContext&gt; 单例
        /// </summary>
        public static IServiceCollection AddFreeSqlDBContext<TContext>(this IServiceCollection services, TContext context, IConfiguration conf) where TContext : FreeDBContext
        {
            // The instance is created right away, so one ORM object serves every resolve for this
            // TContext; if the same TContext is registered twice, single resolves get the later
            // one.
            services.AddSingleton<IFreeSql<TContext>>(new FreeSqlPostgres<TContext>(context.ConnectionString, context.SqlTimeoutMilliseconds));
            return services;
        }
    }
}
