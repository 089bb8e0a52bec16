// Stand-in for the FreeSql ORM on PostgreSQL: a small working replacement written from this project's
// calls. It runs real SQL through Npgsql; the main table of a query is aliased a, the next b, and so on.
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;
using FreeSql.DataAnnotations;
using Npgsql;

namespace FreeSql
{
    public class FreeSqlPostgres : IFreeSql, IAdo
    {
        private readonly NpgsqlDataSource _dataSource;
        private readonly int _commandTimeoutSeconds;

        public FreeSqlPostgres(string connectionString, int commandTimeoutMilliseconds = 0)
        {
            _dataSource = NpgsqlDataSource.Create(connectionString);
            _commandTimeoutSeconds = commandTimeoutMilliseconds <= 0 ? 0 : Math.Max(1, (commandTimeoutMilliseconds + 999) / 1000);
        }

        public IAdo Ado => this;

        public IInsert<T> Insert<T>(T source) where T : class => new InsertCommand<T>(this, new List<T> { source });

        public IInsert<T> Insert<T>(IEnumerable<T> source) where T : class => new InsertCommand<T>(this, source.ToList());

        public IUpdate<T> Update<T>() where T : class => new UpdateCommand<T>(this);

        public ISelect<T1> Select<T1>() where T1 : class => new SelectQuery<T1>(this);

        public ISelect<T1, T2> Select<T1, T2>() where T1 : class where T2 : class => new SelectQuery<T1, T2>(this);

        public async Task<List<T>> QueryAsync<T>(string sql, object parms = null)
        {
            await using var command = CreateCommand(sql, parms);
            await using var reader = await command.ExecuteReaderAsync();
            var result = new List<T>();
            while (await reader.ReadAsync())
            {
                result.Add((T)ReadRow(reader, typeof(T)));
            }
            return result;
        }

        public async Task<int> ExecuteNonQueryAsync(string sql, object parms = null)
        {
            await using var command = CreateCommand(sql, parms);
            return await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Takes only the SQL text here, with no parameters object, unlike FreeSql's own Ado, whose
        /// ExecuteDataTableAsync also accepts one.
        /// </summary>
        public async Task<DataTable> ExecuteDataTableAsync(string sql)
        {
            await using var command = CreateCommand(sql, null);
            await using var reader = await command.ExecuteReaderAsync();
            var table = new DataTable();
            table.Load(reader);
            return table;
        }

        private NpgsqlCommand CreateCommand(string sql, object parms)
        {
            var command = _dataSource.CreateCommand();
            command.CommandTimeout = _commandTimeoutSeconds;
            foreach (var (name, value) in ReadParameters(parms))
            {
                if (value is IEnumerable list && value is not string && value is not byte[])
                {
                    // A collection written "in @name" becomes "in (@name_0,@name_1,...)".
                    var names = new List<string>();
                    foreach (var item in list)
                    {
                        names.Add($"@{name}_{names.Count}");
                        command.Parameters.AddWithValue(names[^1].Substring(1), ToDbValue(item));
                    }
                    sql = Regex.Replace(sql, $"@{name}(?![A-Za-z0-9_])", names.Count == 0 ? "(NULL)" : $"({string.Join(",", names)})");
                    continue;
                }
                command.Parameters.AddWithValue(name, ToDbValue(value));
            }
            command.CommandText = sql;
            return command;
        }

        private static IEnumerable<(string, object)> ReadParameters(object parms)
        {
            if (parms is null)
            {
                return Enumerable.Empty<(string, object)>();
            }
            if (parms is IDictionary<string, object> dict)
            {
                return dict.Select(c => (c.Key, c.Value));
            }
            return parms.GetType().GetProperties().Select(p => (p.Name, p.GetValue(parms)));
        }

        internal static object ToDbValue(object value)
        {
            if (value is null)
            {
                return DBNull.Value;
            }
            return value.GetType().IsEnum ? Convert.ToInt32(value) : value;
        }

        /// <summary>
        /// A class maps columns to properties by name or column name, case-insensitively; a value tuple maps by
        /// position; any other type takes the first column.
        /// </summary>
        private static object ReadRow(NpgsqlDataReader reader, Type type)
        {
            if (type.IsValueType && type.FullName!.StartsWith("System.ValueTuple`"))
            {
                var types = type.GetGenericArguments();
                var args = types.Select((t, i) => ConvertValue(reader.GetValue(i), t)).ToArray();
                return Activator.CreateInstance(type, args);
            }
            if (type == typeof(string) || type.IsValueType)
            {
                return ConvertValue(reader.GetValue(0), type);
            }
            var row = Activator.CreateInstance(type);
            var map = EntityMap.Get(type);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                var column = map.Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    ?? map.Columns.FirstOrDefault(c => c.Property.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                column?.Property.SetValue(row, ConvertValue(reader.GetValue(i), column.Property.PropertyType));
            }
            return row;
        }

        internal static object ConvertValue(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value is null || value is DBNull)
            {
                return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                return Enum.ToObject(target, Convert.ToInt64(value));
            }
            return Convert.ChangeType(value, target);
        }
    }

    public class FreeSqlPostgres<TMark> : FreeSqlPostgres, IFreeSql<TMark>
    {
        public FreeSqlPostgres(string connectionString, int commandTimeoutMilliseconds = 0) : base(connectionString, commandTimeoutMilliseconds)
        {
        }
    }

    /// <summary>
    /// Table and column names of an entity: [Table]/[Column] names, else the class and property names.
    /// </summary>
    internal class EntityMap
    {
        private static readonly ConcurrentDictionary<Type, EntityMap> _maps = new();

        public string Table { get; private set; }
        public List<EntityColumn> Columns { get; private set; }

        public static EntityMap Get(Type type) => _maps.GetOrAdd(type, t => new EntityMap
        {
            Table = t.GetCustomAttribute<TableAttribute>()?.Name ?? t.Name,
            Columns = t.GetProperties()
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                    && (p.PropertyType.IsValueType || p.PropertyType == typeof(string) || p.PropertyType.IsArray))
                .Select(p => new EntityColumn(p, p.GetCustomAttribute<ColumnAttribute>()))
                .ToList()
        });

        public EntityColumn Column(string propertyName) => Columns.FirstOrDefault(c => c.Property.Name == propertyName)
            ?? throw new InvalidOperationException($"{Table} has no column for {propertyName}");
    }

    internal class EntityColumn
    {
        public EntityColumn(PropertyInfo property, ColumnAttribute attribute)
        {
            Property = property;
            Name = string.IsNullOrEmpty(attribute?.Name) ? property.Name : attribute.Name;
            IsIdentity = attribute?.IsIdentity == true;
        }

        public PropertyInfo Property { get; }
        public string Name { get; }
        public bool IsIdentity { get; }
        /// <summary>
        /// Updates by source find the row through its Id.
        /// </summary>
        public bool IsKey => Property.Name == "Id";
    }
}
