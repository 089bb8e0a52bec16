// Stand-in for FreeSql.DataAnnotations: only the attribute members this project reads.
namespace FreeSql.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public string Name { get; set; }
        public string DbType { get; set; }
        /// <summary>
        /// The database fills this column; inserts leave it out.
        /// </summary>
        public bool IsIdentity { get; set; }
    }
}
