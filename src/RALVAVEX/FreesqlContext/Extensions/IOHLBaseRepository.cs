/*
 * The same predicate-driven column updates and projection reads as the BaseEntity repository
 * contract, but with no whole-entity update or delete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FreeSql;
using System.Linq.Expressions;

namespace RALVAVEX.FreesqlContext.Extensions
{
    /// <summary>
    /// Only the class constraint applies, so TEntity need not derive from BaseEntity.
    /// </summary>
    public interface IOHLBaseRepository<TEntity> where TEntity : class
    {
        Task<bool> UpdateColumnsAsync(object setDto, Expression<Func<TEntity, bool>> expression);
        Task<bool> UpdateColumnsAsync(Expression<Func<TEntity, object>> column, Expression<Func<TEntity, bool>> expression);
        Task<List<TResult>> GetExpressionListAsync<TResult>(Expression<Func<TEntity, bool>> expression, Expression<Func<TEntity, TResult>> column);
        Task<TResult> GetExpressionFirstAsync<TResult>(Expression<Func<TEntity, bool>> expression, Expression<Func<TEntity, TResult>> column);
    }
}
