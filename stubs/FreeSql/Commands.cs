// Stand-in for the FreeSql ORM's insert, update and select builders and their expression translation.
using System.Collections;
using System.Linq.Expressions;
using System.Text;

namespace FreeSql
{
    /// <summary>
    /// Turns a predicate into SQL: comparisons, &amp;&amp;, ||, !, members as columns, captured values as parameters,
    /// Contains as IN.
    /// </summary>
    internal class SqlExpression
    {
        private readonly Dictionary<string, object> _parms;
        private readonly Func<ParameterExpression, string> _alias;

        public SqlExpression(Dictionary<string, object> parms, Func<ParameterExpression, string> alias)
        {
            _parms = parms;
            _alias = alias;
        }

        public string Translate(Expression exp)
        {
            switch (exp)
            {
                case BinaryExpression b when b.NodeType == ExpressionType.AndAlso || b.NodeType == ExpressionType.OrElse:
                    return $"({Translate(b.Left)} {(b.NodeType == ExpressionType.AndAlso ? "AND" : "OR")} {Translate(b.Right)})";
                case BinaryExpression b when IsNull(b.Right) && (b.NodeType == ExpressionType.Equal || b.NodeType == ExpressionType.NotEqual):
                    return $"{Translate(b.Left)} IS {(b.NodeType == ExpressionType.Equal ? "" : "NOT ")}NULL";
                case BinaryExpression b:
                    return $"{Translate(b.Left)} {Operator(b.NodeType)} {Translate(b.Right)}";
                case UnaryExpression u when u.NodeType == ExpressionType.Not:
                    return $"NOT ({Translate(u.Operand)})";
                case UnaryExpression u when u.NodeType == ExpressionType.Convert && IsColumn(u.Operand):
                    return Translate(u.Operand);
                // string.Contains is not handled here; it falls through to evaluation, which fails
                // on the lambda parameter, whereas FreeSql translates it to LIKE.
                case MethodCallExpression m when m.Method.Name == "Contains" && m.Method.DeclaringType != typeof(string):
                    var collection = m.Object ?? m.Arguments[0];
                    // C# 14 passes an array to MemoryExtensions.Contains through an implicit span conversion.
                    var values = (IEnumerable)Evaluate(collection is MethodCallExpression { Method.Name: "op_Implicit" } span ? span.Arguments[0] : collection);
                    var names = values.Cast<object>().Select(Parameter).ToList();
                    return names.Count == 0 ? "1=0" : $"{Translate(m.Arguments[^1])} IN ({string.Join(",", names)})";
                case MemberExpression m when IsColumn(m):
                    var alias = _alias((ParameterExpression)m.Expression);
                    var column = EntityMap.Get(m.Expression!.Type).Column(m.Member.Name).Name;
                    return string.IsNullOrEmpty(alias) ? column : $"{alias}.{column}";
                default:
                    return Parameter(Evaluate(exp));
            }
        }

        public string Parameter(object value)
        {
            var name = $"p_{_parms.Count}";
            _parms[name] = FreeSqlPostgres.ToDbValue(value);
            return "@" + name;
        }

        public static object Evaluate(Expression exp) => exp is ConstantExpression c ? c.Value : Expression.Lambda(exp).Compile().DynamicInvoke();

        private static bool IsColumn(Expression exp) => exp is MemberExpression m && m.Expression is ParameterExpression;

        private static bool IsNull(Expression exp) => (exp is UnaryExpression u ? u.Operand : exp) is ConstantExpression { Value: null };

        /// <summary>
        /// Only comparison operators are mapped, and arithmetic throws NotSupportedException,
        /// whereas FreeSql translates operators such as + and - into SQL.
        /// </summary>
        private static string Operator(ExpressionType type) => type switch
        {
            ExpressionType.Equal => "=",
            ExpressionType.NotEqual => "<>",
            ExpressionType.LessThan => "<",
            ExpressionType.LessThanOrEqual => "<=",
            ExpressionType.GreaterThan => ">",
            ExpressionType.GreaterThanOrEqual => ">=",
            _ => throw new NotSupportedException($"FreeSql stand-in: operator {type} is not supported")
        };

        /// <summary>
        /// The member names of c => new { c.A, B = value }.
        /// </summary>
        public static IEnumerable<(string member, Expression value)> NewMembers(LambdaExpression exp)
        {
            var body = exp.Body is UnaryExpression u ? u.Operand : exp.Body;
            var n = (NewExpression)body;
            return n.Members!.Select((m, i) => (m.Name, n.Arguments[i]));
        }
    }

    internal class InsertCommand<T> : IInsert<T> where T : class
    {
        private readonly FreeSqlPostgres _orm;
        private readonly List<T> _rows;

        public InsertCommand(FreeSqlPostgres orm, List<T> rows)
        {
            _orm = orm;
            _rows = rows;
        }

        public async Task<int> ExecuteAffrowsAsync()
        {
            if (_rows.Count == 0)
            {
                return 0;
            }
            var map = EntityMap.Get(typeof(T));
            var columns = map.Columns.Where(c => !c.IsIdentity).ToList();
            var parms = new Dictionary<string, object>();
            var values = _rows.Select((row, i) => "(" + string.Join(",", columns.Select((c, j) =>
            {
                parms[$"v_{i}_{j}"] = FreeSqlPostgres.ToDbValue(c.Property.GetValue(row));
                return $"@v_{i}_{j}";
            })) + ")");
            var sql = $"INSERT INTO {map.Table} ({string.Join(",", columns.Select(c => c.Name))}) VALUES {string.Join(",", values)}";
            return await _orm.ExecuteNonQueryAsync(sql, parms);
        }
    }

    internal class UpdateCommand<T> : IUpdate<T> where T : class
    {
        private readonly FreeSqlPostgres _orm;
        private readonly EntityMap _map = EntityMap.Get(typeof(T));
        private readonly Dictionary<string, object> _sets = new();
        private readonly HashSet<string> _ignores = new();
        private readonly List<T> _sources = new();
        private readonly List<Expression<Func<T, bool>>> _wheres = new();

        public UpdateCommand(FreeSqlPostgres orm)
        {
            _orm = orm;
        }

        /// <summary>
        /// A dictionary passed as dto is read through its own properties, such as Count, not its
        /// entries, unlike FreeSql's SetDto, which accepts a dictionary of column values.
        /// </summary>
        public IUpdate<T> SetDto(object dto)
        {
            foreach (var p in dto.GetType().GetProperties())
            {
                var column = _map.Columns.FirstOrDefault(c => c.Property.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                if (column != null)
                {
                    _sets[column.Property.Name] = p.GetValue(dto);
                }
            }
            return this;
        }

        public IUpdate<T> Set(Expression<Func<T, object>> columns)
        {
            foreach (var (member, value) in SqlExpression.NewMembers(columns))
            {
                _sets[_map.Column(member).Property.Name] = SqlExpression.Evaluate(value);
            }
            return this;
        }

        public IUpdate<T> SetSource(T source) => SetSource(new[] { source });

        public IUpdate<T> SetSource(IEnumerable<T> source)
        {
            _sources.AddRange(source);
            return this;
        }

        public IUpdate<T> IgnoreColumns(Expression<Func<T, object>> columns)
        {
            foreach (var (member, _) in SqlExpression.NewMembers(columns))
            {
                _ignores.Add(member);
            }
            return this;
        }

        public IUpdate<T> Where(Expression<Func<T, bool>> exp)
        {
            _wheres.Add(exp);
            return this;
        }

        public async Task<int> ExecuteAffrowsAsync()
        {
            if (_sources.Count > 0)
            {
                // Every source row is written back by its Id.
                var affrows = 0;
                foreach (var row in _sources)
                {
                    var key = _map.Columns.First(c => c.IsKey);
                    var values = _map.Columns.Where(c => !c.IsKey && !c.IsIdentity).ToDictionary(c => c.Property.Name, c => c.Property.GetValue(row));
                    affrows += await ExecuteAsync(values, sql => $"{key.Name}={sql.Parameter(key.Property.GetValue(row))}");
                }
                return affrows;
            }
            if (_wheres.Count == 0)
            {
                return 0;
            }
            return await ExecuteAsync(_sets, sql => string.Join(" AND ", _wheres.Select(w => sql.Translate(w.Body))));
        }

        private async Task<int> ExecuteAsync(Dictionary<string, object> values, Func<SqlExpression, string> where)
        {
            var parms = new Dictionary<string, object>();
            var sql = new SqlExpression(parms, _ => null);
            var sets = values.Where(c => !_ignores.Contains(c.Key)).Select(c => $"{_map.Column(c.Key).Name}={sql.Parameter(c.Value)}").ToList();
            if (sets.Count == 0)
            {
                return 0;
            }
            return await _orm.ExecuteNonQueryAsync($"UPDATE {_map.Table} SET {string.Join(",", sets)} WHERE {where(sql)}", parms);
        }
    }

    /// <summary>
    /// SELECT a.* FROM t1 a [CROSS JOIN t2 b ...] [INNER JOIN ...] [WHERE ...].
    /// </summary>
    internal class SelectQuery
    {
        private readonly List<Type> _tables;
        private readonly StringBuilder _joins = new();
        private readonly List<string> _wheres = new();

        protected SelectQuery(FreeSqlPostgres orm, params Type[] tables)
        {
            Orm = orm;
            _tables = tables.ToList();
            Sql = new SqlExpression(Parms, _ => "a");
        }

        protected FreeSqlPostgres Orm { get; }
        protected Dictionary<string, object> Parms { get; } = new();
        protected SqlExpression Sql { get; }

        protected void AddWhere(string sql, object parms)
        {
            _wheres.Add(sql);
            AddParms(parms);
        }

        protected void AddJoin(string sql, object parms)
        {
            _joins.Append(" INNER JOIN ").Append(sql);
            AddParms(parms);
        }

        private void AddParms(object parms)
        {
            if (parms is null)
            {
                return;
            }
            var values = parms as IDictionary<string, object> ?? parms.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(parms));
            foreach (var item in values)
            {
                Parms[item.Key] = item.Value;
            }
        }

        public string ToSql(string limit = "")
        {
            var from = string.Join(" CROSS JOIN ", _tables.Select((t, i) => $"{EntityMap.Get(t).Table} {(char)('a' + i)}"));
            var where = _wheres.Count == 0 ? "" : " WHERE " + string.Join(" AND ", _wheres.Select(w => $"({w})"));
            // Selects a.*, whereas FreeSql lists each mapped column of the first table by name.
            return $"SELECT a.* FROM {from}{_joins}{where}{limit}";
        }
    }

    internal class SelectQuery<T1> : SelectQuery, ISelect<T1> where T1 : class
    {
        public SelectQuery(FreeSqlPostgres orm) : base(orm, typeof(T1))
        {
        }

        public ISelect<T1> Where(Expression<Func<T1, bool>> exp)
        {
            AddWhere(Sql.Translate(exp.Body), null);
            return this;
        }

        public ISelect<T1> Where(string sql, object parms = null)
        {
            AddWhere(sql, parms);
            return this;
        }

        public ISelect<T1> InnerJoin(string sql, object parms = null)
        {
            AddJoin(sql, parms);
            return this;
        }

        public Task<List<T1>> ToListAsync() => Orm.QueryAsync<T1>(ToSql(), Parms);

        /// <summary>
        /// Runs the full-row query and applies the selector in memory, whereas FreeSql translates
        /// the selector into the SELECT list; FirstAsync below does the same after LIMIT 1.
        /// </summary>
        public async Task<List<TResult>> ToListAsync<TResult>(Expression<Func<T1, TResult>> column)
        {
            var select = column.Compile();
            return (await ToListAsync()).Select(select).ToList();
        }

        public async Task<TResult> FirstAsync<TResult>(Expression<Func<T1, TResult>> column)
        {
            var rows = await Orm.QueryAsync<T1>(ToSql(" LIMIT 1"), Parms);
            return rows.Select(column.Compile()).FirstOrDefault();
        }

        public string ToSql() => ToSql("");
    }

    internal class SelectQuery<T1, T2> : SelectQuery, ISelect<T1, T2> where T1 : class where T2 : class
    {
        public SelectQuery(FreeSqlPostgres orm) : base(orm, typeof(T1), typeof(T2))
        {
        }

        public ISelect<T1, T2> Where(string sql, object parms = null)
        {
            AddWhere(sql, parms);
            return this;
        }

        public ISelect<T1, T2> InnerJoin(string sql, object parms = null)
        {
            AddJoin(sql, parms);
            return this;
        }

        public Task<List<T1>> ToListAsync() => Orm.QueryAsync<T1>(ToSql(), Parms);

        public string ToSql() => ToSql("");
    }
}
