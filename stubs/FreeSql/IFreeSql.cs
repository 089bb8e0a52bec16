// Stand-in for the FreeSql ORM interfaces: the members this project, its example and its tests call.
using System.Data;
using System.Linq.Expressions;

namespace FreeSql
{
    public interface IFreeSql
    {
        IAdo Ado { get; }
        IInsert<T> Insert<T>(T source) where T : class;
        IInsert<T> Insert<T>(IEnumerable<T> source) where T : class;
        IUpdate<T> Update<T>() where T : class;
        ISelect<T1> Select<T1>() where T1 : class;
        ISelect<T1, T2> Select<T1, T2>() where T1 : class where T2 : class;
    }

    public interface IFreeSql<TMark> : IFreeSql
    {
    }

    public interface IAdo
    {
        Task<List<T>> QueryAsync<T>(string sql, object parms = null);
        Task<int> ExecuteNonQueryAsync(string sql, object parms = null);
        /// <summary>
        /// Takes only the SQL text, whereas FreeSql's ExecuteDataTableAsync also accepts a parms
        /// object, so a parameterised call written for FreeSql does not compile against this stub.
        /// </summary>
        Task<DataTable> ExecuteDataTableAsync(string sql);
    }

    public interface IInsert<T>
    {
        /// <summary>
        /// FreeSql's IInsert also offers ExecuteIdentityAsync, ExecuteInsertedAsync and many more
        /// members; this stub keeps only ExecuteAffrowsAsync.
        /// </summary>
        Task<int> ExecuteAffrowsAsync();
    }

    public interface IUpdate<T>
    {
        IUpdate<T> SetDto(object dto);
        IUpdate<T> Set(Expression<Func<T, object>> columns);
        IUpdate<T> SetSource(T source);
        IUpdate<T> SetSource(IEnumerable<T> source);
        IUpdate<T> IgnoreColumns(Expression<Func<T, object>> columns);
        IUpdate<T> Where(Expression<Func<T, bool>> exp);
        Task<int> ExecuteAffrowsAsync();
    }

    public interface ISelect<T1>
    {
        ISelect<T1> Where(Expression<Func<T1, bool>> exp);
        ISelect<T1> Where(string sql, object parms = null);
        ISelect<T1> InnerJoin(string sql, object parms = null);
        Task<List<T1>> ToListAsync();
        Task<List<TResult>> ToListAsync<TResult>(Expression<Func<T1, TResult>> column);
        Task<TResult> FirstAsync<TResult>(Expression<Func<T1, TResult>> column);
        string ToSql();
    }

    public interface ISelect<T1, T2>
    {
        ISelect<T1, T2> Where(string sql, object parms = null);
        ISelect<T1, T2> InnerJoin(string sql, object parms = null);
        Task<List<T1>> ToListAsync();
        string ToSql();
    }

    /// <summary>
    /// From three tables up these interfaces declare only Where and InnerJoin, while FreeSql's
    /// ISelect&lt;T1, T2, T3&gt; and wider also offer ToListAsync, ToSql and the rest of the query
    /// members.
    /// </summary>
    public interface ISelect<T1, T2, T3>
    {
        ISelect<T1, T2, T3> Where(string sql, object parms = null);
        ISelect<T1, T2, T3> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4>
    {
        ISelect<T1, T2, T3, T4> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5>
    {
        ISelect<T1, T2, T3, T4, T5> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6>
    {
        ISelect<T1, T2, T3, T4, T5, T6> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6, T7>
    {
        ISelect<T1, T2, T3, T4, T5, T6, T7> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6, T7> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6, T7, T8>
    {
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9>
    {
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>
    {
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>
    {
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>
    {
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13>
    {
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14>
    {
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14> InnerJoin(string sql, object parms = null);
    }

    public interface ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15>
    {
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15> Where(string sql, object parms = null);
        ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15> InnerJoin(string sql, object parms = null);
    }
}
