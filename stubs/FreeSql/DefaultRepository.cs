// Stand-in for FreeSql.Repository: the base repository and unit-of-work types this project derives from.
namespace FreeSql
{
    public class UnitOfWorkManager
    {
    }

    public class DefaultRepository<TEntity, TKey> where TEntity : class
    {
        public DefaultRepository(IFreeSql fsql, UnitOfWorkManager uowManger)
        {
        }
    }
}
