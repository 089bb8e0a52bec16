/*
 * Reads the connection string named after the enum member, so DBType.Postgresql reads
 * ConnectionStrings:Postgresql; an absent entry gives null.
 */
using Microsoft.Extensions.Configuration;

namespace RALVAVEX.DbConnectionString
{
    public enum DBType
    {
        Postgresql
    }

    public static class DbConnectionStringExtensions
    {
        /// <summary>
        /// 读取 ConnectionStrings:{dbType}
        /// </summary>
        public static string GetRALVAVEXConnectionString(this IConfiguration conf, DBType dbType)
        {
            return conf.GetConnectionString(dbType.ToString());
        }
    }
}
