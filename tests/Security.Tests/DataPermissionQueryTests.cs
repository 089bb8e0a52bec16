/*
 * Runs WhereDataPermission and its helpers against the PostgreSQL test database through TestHost,
 * signing in as fixture users and comparing the order ids each filter leaves. Every test calls
 * TestHost.SignIn first, because the expected rows depend on who is signed in and how. The small
 * entity classes at the top either give a second table or provoke mapping errors; the three error
 * entities share the biz_order table, so only their attributes differ. SaveGroupPermissionAsync is
 * checked by writing dar_order rows directly and reading the dar_order_group summary back.
 */
using Example;
using FreeSql;
using FreeSql.DataAnnotations;
using RALVAVEX.Core.Infrastructure;
using RALVAVEX.DTO.Models;
using RALVAVEX.FreesqlContext;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Second table for the two-table query test; it has no permission mapping and only supplies
    /// alias b.
    /// </summary>
    [Table(Name = "cfg_warehouse")]
    public class Warehouse
    {
        [Column(Name = "id")]
        public long Id { get; set; }
    }

    /// <summary>
    /// Carries no DataPermissionMapping attribute, so WhereDataPermission must throw with
    /// DataPermissionMappingAttribute in the message.
    /// </summary>
    [Table(Name = "biz_order")]
    public class UnmappedOrder
    {
        [Column(Name = "id")]
        public long Id { get; set; }
    }

    /// <summary>
    /// Mapped to OrderPermissionGroup, which the error test expects to be rejected with
    /// DataPermissionBaseEntity in the message.
    /// </summary>
    [Table(Name = "biz_order")]
    [DataPermissionMapping(typeof(OrderPermissionGroup))]
    public class WrongBaseOrder
    {
        [Column(Name = "id")]
        public long Id { get; set; }
    }

    [Table(Name = "biz_order")]
    [DataPermissionMapping(typeof(NoForeignKeyPermission))]
    public class NoForeignKeyOrder
    {
        [Column(Name = "id")]
        public long Id { get; set; }
    }

    /// <summary>
    /// Derives from DataPermissionBaseEntity and names a table but declares no property of its own,
    /// so the mapping check finds no foreign-key field and must name IsForeignKey.
    /// </summary>
    [Table(Name = "public.dar_order")]
    public class NoForeignKeyPermission : DataPermissionBaseEntity
    {
    }

    public class DataPermissionQueryTests
    {
        /// <summary>
        /// Runs the filtered order query and returns the ids sorted ascending, so expected arrays
        /// are written in ascending order whatever order the database returns rows in.
        /// </summary>
        private static async Task<List<long>> VisibleAsync(Func<ISelect<Order>, ISelect<Order>> filter)
        {
            return (await filter(TestHost.Fsql.Select<Order>()).ToListAsync()).Select(c => c.Id).OrderBy(c => c).ToList();
        }

        /// <summary>
        /// Baseline for the cases that must leave the query unchanged; it goes through TestHost and
        /// never through WhereDataPermission.
        /// </summary>
        private static Task<List<long>> AllAsync() => TestHost.OrderIdsAsync("true");

        /// <summary>
        /// Each uid's expected ids are the fixture rows its level allows, e.g. uid 2 gets orders 1
        /// and 2 and uid 3 only order 4; the second assert requires the same ids when 原表 is forced,
        /// so the group-table path and the original-table path must agree row for row.
        /// </summary>
        [Theory]
        [InlineData(1, new long[] { 1 })]
        [InlineData(2, new long[] { 1, 2 })]
        [InlineData(3, new long[] { 4 })]
        [InlineData(4, new long[] { 1, 2 })]
        [InlineData(5, new long[] { 5 })]
        [InlineData(8, new long[] { 3 })]
        public async Task WhereDataPermission_keeps_the_rows_of_the_users_level_through_group_or_original_table(long uid, long[] expected)
        {
            TestHost.SignIn(uid);

            Assert.Equal(expected, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id)));
            Assert.Equal(expected, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id, groupType: PermissionGroupType.原表)));
        }

        /// <summary>
        /// Checks the generated SQL rather than rows: with 强制Group表 the text must contain the join
        /// of dar_order_group on a.id, a being the main-table alias the stub gives, and with 原表 the
        /// group table must not appear at all.
        /// </summary>
        [Fact]
        public async Task Group_table_is_joined_unless_the_original_table_is_forced()
        {
            TestHost.SignIn(2);

            Assert.Contains("public.dar_order_group dar_order_group on a.id=dar_order_group.order_id",
                TestHost.Fsql.Select<Order>().WhereDataPermission("order.view", a => a.Id, groupType: PermissionGroupType.强制Group表).ToSql());
            Assert.DoesNotContain("dar_order_group",
                TestHost.Fsql.Select<Order>().WhereDataPermission("order.view", a => a.Id, groupType: PermissionGroupType.原表).ToSql());
        }

        /// <summary>
        /// Users 7 and 9 must see exactly the ids of the unfiltered baseline, so the filter may add
        /// no condition for them.
        /// </summary>
        [Theory]
        [InlineData(7)]
        [InlineData(9)]
        public async Task All_data_level_or_no_level_leaves_the_query_unchanged(long uid)
        {
            TestHost.SignIn(uid);

            Assert.Equal(await AllAsync(), await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id)));
        }

        /// <summary>
        /// User 2 sees orders 1 and 2 by default; customLevel 部门权限 widens this to 1, 2 and 3, and
        /// InnerJoin, In and Exists must all give that same set.
        /// </summary>
        [Theory]
        [InlineData(SqlAppendEnum.InnerJoin)]
        [InlineData(SqlAppendEnum.In)]
        [InlineData(SqlAppendEnum.Exists)]
        public async Task Append_types_give_the_same_rows_for_a_custom_level(SqlAppendEnum appendType)
        {
            TestHost.SignIn(2);

            Assert.Equal(new long[] { 1, 2, 3 }, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id,
                customLevel: DataPermissionLevelEnum.部门权限, appendType: appendType, groupType: PermissionGroupType.原表)));
        }

        /// <summary>
        /// From user 2's default ids 1 and 2, positionId 70 and a user position with PositionId 70
        /// both narrow to order 1, while a user position with Auid 2 narrows to order 2; each must
        /// hold for 自动 and for 原表.
        /// </summary>
        [Theory]
        [InlineData(PermissionGroupType.自动)]
        [InlineData(PermissionGroupType.原表)]
        public async Task PositionId_and_userPosition_narrow_the_rows(PermissionGroupType groupType)
        {
            TestHost.SignIn(2);

            Assert.Equal(new long[] { 1 }, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id, positionId: 70, groupType: groupType)));
            Assert.Equal(new long[] { 2 }, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id,
                userPosition: new List<UserPositionDataPermission> { new() { Auid = 2 } }, groupType: groupType)));
            Assert.Equal(new long[] { 1 }, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id,
                userPosition: new List<UserPositionDataPermission> { new() { PositionId = 70 } }, groupType: groupType)));
        }

        /// <summary>
        /// Uid 7 sees every row under its own level (see the theory above), yet premissionUid 1
        /// must give exactly uid 1's rows, so that uid's level replaces the signed-in one.
        /// </summary>
        [Fact]
        public async Task PremissionUid_applies_that_users_level_for_any_signed_in_user()
        {
            TestHost.SignIn(7, LoginUserTypeEnum.CMS);

            Assert.Equal(new long[] { 1 }, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id, premissionUid: 1)));
        }

        /// <summary>
        /// For user 8 the code decides which ids apply to the chosen column: the warehouse code
        /// filters WarehouseId to orders 1, 2, 4 and 6, and the lower-case ds:port filters PortCode
        /// to 1, 2 and 6.
        /// </summary>
        [Fact]
        public async Task Data_scope_codes_keep_the_column_values_in_the_users_custom_ids()
        {
            TestHost.SignIn(8);

            Assert.Equal(new long[] { 1, 2, 4, 6 }, await VisibleAsync(q => q.WhereDataPermission(FreesqlDataPermissionExtensions.WarehousePermissionCode, a => a.WarehouseId)));
            Assert.Equal(new long[] { 1, 2, 6 }, await VisibleAsync(q => q.WhereDataPermission("ds:port", a => a.PortCode)));
            // A scope code with no ids must remove every row rather than leave the query
            // unchanged.
            Assert.Empty(await VisibleAsync(q => q.WhereDataPermission("DS:EMPTY", a => a.WarehouseId)));
        }

        /// <summary>
        /// The baseline is read once before the sign-ins change. With uid 0 even premissionUid 1
        /// keeps all rows; uid 1 keeps only order 1 whether the header is 1 or 0; the same uid
        /// signed in as CMS sees all rows again.
        /// </summary>
        [Fact]
        public async Task BaseClient_header_without_a_signed_in_user_and_non_PC_users_leave_the_query_unchanged()
        {
            var all = await AllAsync();

            TestHost.SignIn(0, baseClientHeader: "1");
            Assert.Equal(all, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id, premissionUid: 1)));
            TestHost.SignIn(1, baseClientHeader: "1");
            Assert.Equal(new long[] { 1 }, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id)));
            TestHost.SignIn(1, baseClientHeader: "0");
            Assert.Equal(new long[] { 1 }, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id)));
            TestHost.SignIn(1, LoginUserTypeEnum.CMS);
            Assert.Equal(all, await VisibleAsync(q => q.WhereDataPermission("order.view", a => a.Id)));
        }

        /// <summary>
        /// Assert.Throws wraps only the WhereDataPermission call, with no ToListAsync, so each
        /// mapping error must surface while the query is built, before any SQL runs.
        /// </summary>
        [Fact]
        public void Mapping_errors_throw_RALVAVEXException()
        {
            TestHost.SignIn(1);

            Assert.Contains("DataPermissionMappingAttribute", Assert.Throws<RALVAVEXException>(() =>
                TestHost.Fsql.Select<UnmappedOrder>().WhereDataPermission("order.view", a => a.Id)).Message);
            Assert.Contains("DataPermissionBaseEntity", Assert.Throws<RALVAVEXException>(() =>
                TestHost.Fsql.Select<WrongBaseOrder>().WhereDataPermission("order.view", a => a.Id)).Message);
            Assert.Contains("IsForeignKey", Assert.Throws<RALVAVEXException>(() =>
                TestHost.Fsql.Select<NoForeignKeyOrder>().WhereDataPermission("order.view", a => a.Id)).Message);
        }

        /// <summary>
        /// Orders join Warehouse through a string Where on aliases a and b; the column lambda takes
        /// both tables but picks from a, and the result must equal user 2's single-table ids 1 and
        /// 2.
        /// </summary>
        [Fact]
        public async Task Multi_table_query_filters_the_main_table()
        {
            TestHost.SignIn(2);

            var orders = await TestHost.Fsql.Select<Order, Warehouse>().Where("a.warehouse_id = b.id")
                .WhereDataPermission("order.view", (a, b) => a.Id).ToListAsync();

            Assert.Equal(new long[] { 1, 2 }, orders.Select(c => c.Id).OrderBy(c => c));
        }

        /// <summary>
        /// Item1 must occur verbatim in the SQL the filter builds for the same code and column, and
        /// Item2 must be 1 with user 1 signed in.
        /// </summary>
        [Fact]
        public void BulidToSqlAndParams_returns_the_fragment_the_filter_applies()
        {
            TestHost.SignIn(1);

            var result = FreesqlDataPermissionExtensions.BulidToSqlAndParams<Order, long>("order.view", a => a.Id);

            Assert.Equal(1, result.Item2);
            Assert.Contains(result.Item1, TestHost.Fsql.Select<Order>().WhereDataPermission("order.view", a => a.Id).ToSql());
        }

        /// <summary>
        /// The summary is read through the stub's tuple mapping, which fills (long, long[]) by
        /// column position, so the select must list created_by before auth_auid_ids.
        /// </summary>
        [Fact]
        public async Task SaveGroupPermissionAsync_inserts_then_updates_and_merges_the_summary_row()
        {
            const string summary = "select created_by, auth_auid_ids from dar_order_group where order_id = 100 and is_delete = false";
            await TestHost.Fsql.Ado.ExecuteNonQueryAsync("insert into dar_order (order_id, auid, u_company_id, auth_end) values (100, 1, 1, '2099-01-01')");

            await TestHost.Fsql.SaveGroupPermissionAsync<OrderPermission>(100, 6);
            // After the first save with 6 there is one summary row, created by 6, whose id array
            // holds only auid 1.
            var (createdBy, auids) = Assert.Single(await TestHost.Fsql.Ado.QueryAsync<(long, long[])>(summary));
            Assert.Equal((6L, 1L), (createdBy, auids.Single()));

            // Adds auid 2 plus a second bare group row for order 100; the Single assert after the
            // next save requires the two group rows to end up as one, holding ids 1 and 2.
            await TestHost.Fsql.Ado.ExecuteNonQueryAsync("insert into dar_order (order_id, auid, u_company_id, auth_end) values (100, 2, 1, '2099-01-01');"
                + "insert into dar_order_group (order_id) values (100)");
            await TestHost.Fsql.SaveGroupPermissionAsync<OrderPermission>(100, 6);
            Assert.Equal(new long[] { 1, 2 }, Assert.Single(await TestHost.Fsql.Ado.QueryAsync<(long, long[])>(summary)).Item2);

            // Once every dar_order row for order 100 has expired, the saved array is SQL null,
            // which the stub's ConvertValue turns into a null long[] because the target is not a
            // value type.
            await TestHost.Fsql.Ado.ExecuteNonQueryAsync("update dar_order set auth_end = now() - interval '1 day' where order_id = 100");
            await TestHost.Fsql.SaveGroupPermissionAsync<OrderPermission>(100, 6);
            Assert.Null(Assert.Single(await TestHost.Fsql.Ado.QueryAsync<(long, long[])>(summary)).Item2);
        }
    }
}
