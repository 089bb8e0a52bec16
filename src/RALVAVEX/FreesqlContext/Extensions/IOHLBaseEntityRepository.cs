/*
 * Asynchronous update, delete and projection queries over entities derived from BaseEntity, each
 * write filtered by a predicate expression and reporting success as a bool. Reads project the
 * chosen column expression into either a list or a single first result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FreeSql;
using System.Linq.Expressions;

namespace RALVAVEX.FreesqlContext.Extensions
{
    public interface IOHLBaseEntityRepository<TEntity> where TEntity : BaseEntity
    {
        Task<bool> UpdateColumnsAsync(object setDto, Expression<Func<TEntity, bool>> expression);
        Task<bool> UpdateColumnsAsync(Expression<Func<TEntity, object>> column, Expression<Func<TEntity, bool>> expression);
        Task<bool> UpdateAsync(TEntity entity);
        Task<bool> UpdateAsync(IEnumerable<TEntity> entitys);
        /// <summary>
        /// Callers that omit deletedBy pass zero as the deleter id.
        /// </summary>
        Task<bool> DeleteByExpressionAsync(Expression<Func<TEntity, bool>> expression, long deletedBy = 0);
        Task<List<TResult>> GetExpressionListAsync<TResult>(Expression<Func<TEntity, bool>> expression, Expression<Func<TEntity, TResult>> column);

        Task<TResult> GetExpressionFirstAsync<TResult>(Expression<Func<TEntity, bool>> expression, Expression<Func<TEntity, TResult>> column);

    }
}
