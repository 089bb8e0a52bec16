/*
 * Integration tests that run the two repository base classes against the PostgreSQL and Redis set
 * up by TestHost, checking stored rows with raw SQL rather than through the repository under test.
 * Each test calls TestHost.SignIn first, because the repositories take the acting user from the
 * current HttpContext, as the CreatedBy of 6 on permission rows shows. Theories run the same
 * assertions once per base class through Create and IOrderRepository, so a behaviour that differs
 * between the two appears as a kind-dependent expectation. All tests share one database seeded
 * once per run, and the permission tests write to order ids of their own to stay apart.
 */
using Example;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RALVAVEX.DTO.Models;
using RALVAVEX.FreesqlContext.Extensions;
using RALVAVEX.Permission.Models;
using Xunit;
using PermissionUserInfo = RALVAVEX.FreesqlContext.Extensions.DataPermissionDefaultRepository<Example.Order, long, Example.OrderPermission, long>.PermissionUserInfo;

namespace Security.Tests
{
    public class RepositoryTests
    {
        /// <summary>
        /// Any kind other than "base" gives the entity repository, so the theories' "entity" case
        /// lands there.
        /// </summary>
        private static IOrderRepository Create(string kind)
        {
            return kind == "base" ? new OrderRepository() : new OrderEntityRepository();
        }

        /// <summary>
        /// Reads an order's permission rows straight from dar_order, sorted by auid and then
        /// auth_end so tests can pick rows by position; for example, rows[0] is the lowest user id.
        /// </summary>
        private static Task<List<OrderPermission>> PermissionsAsync(long orderId)
        {
            return TestHost.Fsql.Ado.QueryAsync<OrderPermission>("select * from dar_order where order_id = @orderId order by auid, auth_end", new { orderId });
        }

        [Fact]
        public async Task InsertPermissionAsync_writes_a_row_per_user_handover_copies_and_the_summary_and_DeletePermissionAsync_rebuilds_it()
        {
            TestHost.SignIn(6);
            var repository = new OrderRepository();

            // Four user ids go in, yet the stored users end up as 1, 2, 3 and 9: 999 yields no
            // row, and 9 was never passed.
            Assert.True(await repository.InsertPermissionAsync(200, 1, 2, 3, 999));

            var rows = await PermissionsAsync(200);
            Assert.Equal(new long[] { 1, 2, 3, 9 }, rows.Select(c => c.Auid));
            var first = rows[0];
            // The plain overload takes only ids, so position, company, department and group are
            // filled from the user's own data, and AuthEnd gets the fixed end date.
            Assert.Equal((70L, 1L, 10L, 100L, new DateTime(2099, 1, 1), 6L), (first.UPositionId, first.UCompanyId, first.UDepartmentId, first.UGroupId, first.AuthEnd, first.CreatedBy));
            // User 9's row is the handover copy from the test name: it has its own position,
            // department and group, and an AuthEnd less than 31 days away instead of the fixed
            // end.
            var handover = rows[3];
            Assert.Equal((130L, 11L, 110L), (handover.UPositionId, handover.UDepartmentId, handover.UGroupId));
            Assert.True(handover.AuthEnd < DateTime.Now.AddDays(31));
            // The summary row in dar_order_group holds the granted user ids as an array, read back
            // here as a comma list.
            const string summary = "select array_to_string(auth_auid_ids, ',') from dar_order_group where order_id = 200";
            Assert.Equal("1,2,3,9", Assert.Single(await TestHost.Fsql.Ado.QueryAsync<string>(summary)));

            // Deleting users 2 and 3 rewrites the summary from the remaining rows, giving "1,9".
            Assert.True(await repository.DeletePermissionAsync(200, 2, 3));
            Assert.Equal("1,9", Assert.Single(await TestHost.Fsql.Ado.QueryAsync<string>(summary)));
            Assert.True(await repository.DeletePermissionAsync(200, 1, 9));
            // With every user removed, the summary row stays, but its array reads back as null
            // rather than as an empty string.
            Assert.Null(Assert.Single(await TestHost.Fsql.Ado.QueryAsync<string>(summary)));
        }

        [Fact]
        public async Task InsertPermissionAsync_takes_positive_overrides_and_refuses_no_valid_uid()
        {
            TestHost.SignIn(6);
            var repository = new OrderRepository();

            // A positive override in PermissionUserInfo wins over the looked-up value, while
            // fields left unset are filled from the user, so user 5 gets position 110 and company
            // 2.
            Assert.True(await repository.InsertPermissionAsync(201, new PermissionUserInfo { Uid = 2, UPositionId = 555, UCompanyId = 7 }, new PermissionUserInfo { Uid = 5 }));
            // Ids of zero or below are invalid; with no valid id, or with an empty array, the call
            // returns false and writes nothing, as the empty result for order 202 confirms.
            Assert.False(await repository.InsertPermissionAsync(202, 0, -1));
            Assert.False(await repository.InsertPermissionAsync(202, Array.Empty<PermissionUserInfo>()));

            var rows = await PermissionsAsync(201);
            Assert.Equal((555L, 7L), (rows[0].UPositionId, rows[0].UCompanyId));
            Assert.Equal((110L, 2L), (rows[1].UPositionId, rows[1].UCompanyId));
            Assert.Empty(await PermissionsAsync(202));
        }

        [Fact]
        public async Task InsertCustomerPermissionAsync_grants_until_2099_and_DeletePermissionAsync_revokes()
        {
            TestHost.SignIn(6);
            var repository = new OrderRepository();

            // The AuthEnd passed in is today, but the stored row carries the fixed end, so the
            // customer grant overrides the caller's value.
            Assert.True(await repository.InsertCustomerPermissionAsync(new OrderPermission { OrderId = 300, Auid = 5, UCompanyId = 2, AuthEnd = DateTime.Today }));
            Assert.Equal(new DateTime(2099, 1, 1), Assert.Single(await PermissionsAsync(300)).AuthEnd);

            // User id 0 removes nothing and reports false; a real user id returns true and leaves
            // no row.
            Assert.False(await repository.DeletePermissionAsync(300, 0));
            Assert.True(await repository.DeletePermissionAsync(300, 5));
            Assert.Empty(await PermissionsAsync(300));
        }

        [Fact]
        public async Task GetPermissionListByBusinessIdAsync_names_group_department_company_and_user()
        {
            TestHost.SignIn(6);

            // Order ids serve as business ids, and each result joins the permission row to its
            // user's group, department, company and names.
            var list = await new OrderRepository().GetPermissionListByBusinessIdAsync(1, 2);

            Assert.Equal(new long[] { 1, 2 }, list.Select(c => c.BusinessId).OrderBy(c => c));
            var first = list.Single(c => c.BusinessId == 1);
            Assert.Equal((1L, "销售一组", "销售部", "一号", "zhangsan", "San Zhang"), (first.Uid, first.GroupName, first.DeptName, first.CompanyName, first.UserNameCn, first.UserNameEn));
            // Passing no ids gives an empty list rather than every row.
            Assert.Empty(await new OrderRepository().GetPermissionListByBusinessIdAsync());

            // Company 3 is one that CompanyNameAsync resolves to the dash, so this row shows that
            // a missing company leaves CompanyName null while the user name still resolves.
            await TestHost.Fsql.Ado.ExecuteNonQueryAsync("insert into dar_order (order_id, auid, u_company_id, auth_end) values (400, 2, 3, '2099-01-01')");
            var deletedCompany = Assert.Single(await new OrderRepository().GetPermissionListByBusinessIdAsync(400));
            Assert.Equal((null, "lisi"), (deletedCompany.CompanyName, deletedCompany.UserNameCn));
        }

        [Theory]
        [InlineData("base")]
        [InlineData("entity")]
        public async Task UpdateColumnsAsync_changes_the_filtered_rows_and_a_null_filter_changes_nothing(string kind)
        {
            TestHost.SignIn(1);
            var repository = Create(kind);

            // The anonymous-object overload sets the named columns; the base repository writes
            // CreatedBy as given (99), while the entity repository keeps the stored 6.
            Assert.True(await repository.UpdateColumnsAsync(new { OrderNo = $"SO-006-{kind}", CreatedBy = 99L }, c => c.Id == 6));
            Assert.Equal($"SO-006-{kind}", await repository.GetExpressionFirstAsync(c => c.Id == 6, c => c.OrderNo));
            Assert.Equal(kind == "base" ? 99 : 6, await repository.GetExpressionFirstAsync(c => c.Id == 6, c => c.CreatedBy));
            // The lambda overload sets OrderNo back to SO-006; the Id == -1 clause matches no row
            // and does not make the call fail.
            Assert.True(await repository.UpdateColumnsAsync(c => new { OrderNo = "SO-006" }, c => c.Id == 6 || c.Id == -1));
            // The negated clause is applied in the query, leaving orders 2 and 6 at port CNSHA.
            Assert.Equal(new long[] { 2, 6 }, await repository.GetExpressionListAsync(c => c.PortCode == "CNSHA" && !(c.Id == 1), c => c.Id));

            // A null filter updates nothing and returns false, and reads with a null filter give
            // an empty list or null instead of every row.
            Assert.False(await repository.UpdateColumnsAsync(new { OrderNo = "none" }, null));
            Assert.Empty(await repository.GetExpressionListAsync<long>(null, c => c.Id));
            Assert.Null(await repository.GetExpressionFirstAsync<string>(null, c => c.OrderNo));
        }

        [Fact]
        public async Task Entity_UpdateAsync_keeps_CreatedAt_and_CreatedBy_and_DeleteByExpressionAsync_soft_deletes()
        {
            TestHost.SignIn(1);
            IOHLBaseEntityRepository<Order> repository = new OrderEntityRepository();
            IOHLBaseRepository<Order> baseRepository = new OrderRepository();
            var created = new DateTime(2020, 1, 1);
            // Two fresh orders with a known creator and creation time, so the test can see whether
            // updates touch those fields.
            await TestHost.Fsql.Insert<Order>(new List<Order> { new() { OrderNo = "U-1", CreatedBy = 5, CreatedAt = created }, new() { OrderNo = "U-2", CreatedBy = 5, CreatedAt = created } }).ExecuteAffrowsAsync();
            var names = new[] { "U-1", "U-2" };
            var orders = await repository.GetExpressionListAsync(c => names.Contains(c.OrderNo), c => c);
            // CreatedBy and CreatedAt are changed in memory along with OrderNo, but only OrderNo
            // reaches the database.
            orders.ForEach(c => { c.OrderNo += "x"; c.CreatedBy = 99; c.CreatedAt = DateTime.Now; });

            Assert.True(await repository.UpdateAsync(orders[0]));
            Assert.True(await repository.UpdateAsync(orders.Skip(1)));
            // An Order with default values gives false, both alone and in a list.
            Assert.False(await repository.UpdateAsync(new Order()));
            Assert.False(await repository.UpdateAsync(new List<Order> { new() }));
            // The second argument is the deleting user, stored as DeletedBy.
            Assert.True(await repository.DeleteByExpressionAsync(c => c.Id == orders[0].Id, 9));

            var ids = orders.Select(c => c.Id).ToList();
            // The base repository still returns the soft-deleted row, so its flags can be checked.
            var saved = await baseRepository.GetExpressionListAsync(c => ids.Contains(c.Id), c => c);
            Assert.All(saved, c => Assert.Equal((5L, created), (c.CreatedBy, c.CreatedAt)));
            Assert.Equal(new[] { "U-1x", "U-2x" }, saved.Select(c => c.OrderNo).OrderBy(c => c));
            var deleted = saved.Single(c => c.Id == orders[0].Id);
            Assert.Equal((true, 9L), (deleted.IsDeleted, deleted.DeletedBy));
            Assert.False(saved.Single(c => c.Id == orders[1].Id).IsDeleted);
        }

        [Theory]
        [InlineData("base")]
        [InlineData("entity")]
        public async Task User_lookups_skip_leavers_and_unknown_users(string kind)
        {
            TestHost.SignIn(1);
            var repository = Create(kind);

            Assert.Equal(9, (await repository.GetUserListAsync()).Count);
            Assert.Equal((100L, 10L, 1L, 80L), (await repository.GetUserListAsync(2)).Select(c => (c.GroupId.Value, c.DepartmentId.Value, c.CompanyId.Value, c.PositionCategory)).Single());
            // Of users 1 and 4, only 1 comes back, because 4 counts as having left.
            Assert.Equal(new long[] { 1 }, (await repository.GetNotLeaveOfficeUsersAsync(1, 4)).Select(c => c.Auid));
            Assert.Equal("zhangsan", await repository.UserNameAsync(1));
            Assert.Equal("San Zhang", await repository.UserNameAsync(1, false));
            Assert.Equal("-", await repository.UserNameAsync(99));
            // Names are joined with commas in first-seen order; the unknown 99 is dropped and the
            // repeated 1 appears once.
            Assert.Equal("zhangsan,lisi", await repository.AppendUserNameAsync(1, 2, 99, 1));
            Assert.Equal(new long[] { 1 }, (await repository.AdminUsersAsync(1, 99)).Select(c => c.Uid));
        }

        [Theory]
        [InlineData("base")]
        [InlineData("entity")]
        public async Task Company_and_warehouse_lookups_give_names_codes_and_dash_for_unknown(string kind)
        {
            var memory = TestHost.SignIn(1).GetRequiredService<IMemoryCache>();
            // The key is removed so that each theory case performs the country code lookup,
            // instead of reading a value an earlier case left in the memory cache.
            memory.Remove("OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseCountryCode:1");
            var repository = Create(kind);

            Assert.Equal("一号", (await repository.CompanyAsync(1)).NameCNFS);
            // Duplicate ids collapse, and the unknown company 3 is left out.
            Assert.Equal(new long[] { 1, 2 }, (await repository.CompaniesAsync(1, 2, 1, 3)).Select(c => c.CompanyId));
            Assert.Equal("二号", await repository.CompanyNameAsync(2));
            Assert.Equal("Company Two", await repository.CompanyNameAsync(2, false));
            Assert.Equal("-", await repository.CompanyNameAsync(3));
            Assert.Equal("SHA1", (await repository.WarehouseAsync(1)).WarehouseCode);
            // The unknown warehouse 3 is left out of the list.
            Assert.Equal(new long[] { 1, 2 }, (await repository.WarehousesAsync(new List<long> { 1, 2, 3 })).Select(c => c.WarehouseId));
            Assert.Equal("LAX1", await repository.WarehouseCodeAsync(2));
            Assert.Equal("CN", await repository.WarehouseCountryCodeAsync(1));
            Assert.Equal("上海一仓", await repository.WarehouseNameAsync(1));
            Assert.Equal("-", await repository.WarehouseNameAsync(99));
            Assert.Equal("A-01", await repository.WarehouseGridCodeAsync(1));
            Assert.Equal("-", await repository.WarehouseGridCodeAsync(2));
        }

        [Theory]
        [InlineData("base", LoginUserTypeEnum.CMS)]
        [InlineData("entity", LoginUserTypeEnum.CMSAdmin)]
        public async Task GetDataPermissionCompanyIdsAsync_reads_the_cached_user_else_refreshes(string kind, LoginUserTypeEnum systemType)
        {
            TestHost.SignIn(1);
            var repository = Create(kind);
            // The cached user's key is built from the system type and user id; the signed-in claim
            // stays at its default, so the CMS and CMSAdmin pairing shows that each repository
            // class picks its own system type.
            var key = $"Authorize:AllSystem:AuthUser:{(int)systemType}:UserId_1";
            // Deleting the key forces the refresh path on the first call.
            await TestHost.Redis.KeyDeleteAsync(key);

            Assert.Equal(new long[] { 1, 2 }, await repository.CompanyIdsAsync(1));
            Assert.True(await TestHost.Redis.KeyExistsAsync(key));
            // Overwriting the cache with a user holding only company 42 proves that the second
            // call reads Redis; a null auid falls back to the signed-in user 1.
            await TestHost.Redis.StringSetAsync(key, JsonConvert.SerializeObject(new AuthUser { DataPermissionCompanyIds = new List<long> { 42 } }));
            Assert.Equal(new long[] { 42 }, await repository.CompanyIdsAsync(null));
        }

        [Theory]
        [InlineData("base")]
        [InlineData("entity")]
        public async Task Handover_copies_a_users_rows_to_the_successor_and_deletes_them_again(string kind)
        {
            TestHost.SignIn(6);
            var repository = Create(kind);
            // Copies user 3's data to user 9, with the copied permission ending at AuthEnd;
            // Inherit 1 marks the copies so that CopiesAsync can count them.
            var request = new DarAuthUserDataHandoverRequest
            {
                Auid = 3, NewAuid = 9, DataStart = DateTime.Today, DataEnd = DateTime.Today, AuthEnd = DateTime.Today.AddDays(30), DataType = 1, Inherit = 1
            };
            // Counts user 9's copies for order 4 in dar_order and in dar_order_log, the tables
            // that the handover config maps to data types 1 and 2.
            async Task<(long, long)> CopiesAsync() => (
                (await TestHost.Fsql.Ado.QueryAsync<long>("select u_group_id from dar_order where auid = 9 and inherit = 1 and order_id = 4")).Count,
                (await TestHost.Fsql.Ado.QueryAsync<long>("select u_group_id from dar_order_log where auid = 9 and inherit = 1")).Count);

            Assert.True(await repository.CopyDarDataFromUserAsync(request));
            // DataType 1 touches only dar_order.
            Assert.Equal((1L, 0L), await CopiesAsync());
            var copy = (await PermissionsAsync(4)).Single(c => c.Auid == 9);
            // AuthEnd moves to the last second of its day: today plus 30 days at 00:00:00, plus
            // 86399 seconds, gives 23:59:59.
            Assert.Equal((110L, 130L, DateTime.Today.AddDays(30).AddSeconds(86399)), (copy.UGroupId, copy.UPositionId, copy.AuthEnd));

            // DataType 0 copies into every configured table; the dar_order copy is added again
            // rather than replaced, so its count becomes 2.
            request.DataType = 0;
            Assert.True(await repository.CopyDarDataFromUserAsync(request));
            Assert.Equal((2L, 1L), await CopiesAsync());
            // The delete removes the copies from both tables.
            Assert.True(await repository.DeleteDarDataFromUserAsync(request));
            Assert.Equal((0L, 0L), await CopiesAsync());
        }
    }
}
