/*
 * Four permission grouping modes; an unset value of zero equals 自动.
 */
namespace FreeSql
{
    public enum PermissionGroupType
    {
        自动 = 0,
        原表 = 1,
        Group表 = 10,
        强制Group表 = 11
    }
}
