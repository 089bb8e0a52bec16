/*
 * Two data-permission kinds numbered from one, so zero matches neither.
 */
namespace FreeSql
{
    public enum DataPermissionTypeEnum
    {
        菜单功能 = 1,
        数据范围 = 2,
    }
}
