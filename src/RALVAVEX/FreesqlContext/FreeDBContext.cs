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
    /// 数据库上下文配置，派生类型即 IFreeSql&lt;T&gt; 的标记
    /// </summary>
    public abstract class FreeDBContext
    {
        protected FreeDBContext(DataProvider dataProvider, string connectionString, bool isOpenSqlTrack, int sqlTimeoutMilliseconds)
        {
            DataProvider = dataProvider;
            ConnectionString = connectionString;
            IsOpenSqlTrack = isOpenSqlTrack;
            SqlTimeoutMilliseconds = sqlTimeoutMilliseconds;
        }

        public DataProvider DataProvider { get; }
        public string ConnectionString { get; }
        public bool IsOpenSqlTrack { get; }
        public int SqlTimeoutMilliseconds { get; }
    }

    public static class FreeDBContextExtensions
    {
        /// <summary>
        /// 注册 IFreeSql&lt;TContext&gt; 单例
        /// </summary>
        public static IServiceCollection AddFreeSqlDBContext<TContext>(this IServiceCollection services, TContext context, IConfiguration conf) where TContext : FreeDBContext
        {
            services.AddSingleton<IFreeSql<TContext>>(new FreeSqlPostgres<TContext>(context.ConnectionString, context.SqlTimeoutMilliseconds));
            return services;
        }
    }
}
