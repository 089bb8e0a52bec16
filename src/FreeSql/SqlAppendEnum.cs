/*
 * Three SQL append modes; the default value zero is InnerJoin, then In and Exists.
 */
namespace FreeSql
{
    public enum SqlAppendEnum
    {
        InnerJoin,
        In,
        Exists
    }
}
