/*
 * A database context that adds nothing to FreeDBContext and forwards every constructor argument,
 * keeping the 500-millisecond SQL timeout default.
 */
using RALVAVEX.FreesqlContext;

namespace RALVAVEX.Permission.CacheDBContent
{
    public class RALVAVEXCacheFreeDBContent : FreeDBContext
    {
        public RALVAVEXCacheFreeDBContent(DataProvider dataProvider, string connectionString, bool isOpenSqlTrack = false, int sqlTimeoutMilliseconds = 500)
          : base(dataProvider, connectionString, isOpenSqlTrack, sqlTimeoutMilliseconds)
        {
        }
    }
}
