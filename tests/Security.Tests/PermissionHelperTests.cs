/*
 * Checks PermissionHelper.GetEntityTypeInfo: for OrderPermission it must report the table name and
 * the foreign-key column together with its property, and for a type with no table mapping it
 * throws when the check flag is true and returns null when the flag is left out.
 */
using Example;
using RALVAVEX.Permission.DataPermission;
using Xunit;

namespace Security.Tests
{
    public class PermissionHelperTests
    {
        [Fact]
        public void GetEntityTypeInfo_reads_table_and_foreign_key_field()
        {
            var info = PermissionHelper.GetEntityTypeInfo(typeof(OrderPermission), true);

            Assert.Equal("public.dar_order", info.TableName);
            Assert.Equal("order_id", info.FieldName);
            Assert.Equal(nameof(OrderPermission.OrderId), info.FieldProInfo.Name);
        }

        [Fact]
        public void GetEntityTypeInfo_without_table_throws_when_checked_and_is_null_otherwise()
        {
            var error = Assert.Throws<Exception>(() => PermissionHelper.GetEntityTypeInfo(typeof(PermissionHelperTests), true));
            Assert.Equal("数据权限表未映射", error.Message);
            Assert.Null(PermissionHelper.GetEntityTypeInfo(typeof(PermissionHelperTests)));
        }
    }
}
