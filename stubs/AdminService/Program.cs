// Stand-in for the admin / SSO service that AdminPermissionProxy calls: a minimal ASP.NET Core app on
// 127.0.0.1 (port in appsettings.json) answering from its own tables in PostgreSQL (schema.sql beside
// this file) and writing refreshed users to Redis through the library's ICacheManager.
using FreeSql;
using RALVAVEX.Cache;
using RALVAVEX.DTO.Models;
using RALVAVEX.Permission;
using RALVAVEX.Permission.CacheDBContent;
using RALVAVEX.Permission.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddAdminPermission();
var app = builder.Build();
var fsql = app.Services.GetRequiredService<IFreeSql<RALVAVEXCacheFreeDBContent>>();
var cache = app.Services.GetRequiredService<ICacheManager>();

app.MapGet("/AdminUserNuget/GetPermissions", async (long uid, bool isTree, LoginUserTypeEnum systemType) =>
{
    if ((await fsql.Ado.QueryAsync<long>("select uid from admin_user where uid=@uid", new { uid })).Count == 0)
    {
        return new ApiResultModel<IList<PermissionResponse>> { Code = 404, Msg = $"用户不存在:{uid}" };
    }
    var list = await fsql.Ado.QueryAsync<PermissionResponse>(@"select p.code, p.name, p.description ""Desc"", p.parent_code ParentCode,
        p.require_data_permission RequireDataPermission, p.url, p.icon, p.sort from sso.permission p
        join auth_user_permission u on u.code = p.code and u.uid = @uid and u.is_delete = false order by p.sort, p.code", new { uid });
    if (!isTree)
    {
        return new ApiResultModel<IList<PermissionResponse>> { Data = list };
    }
    foreach (var item in list)
    {
        item.Children = list.Where(c => c.ParentCode == item.Code).ToList();
    }
    return new ApiResultModel<IList<PermissionResponse>> { Data = list.Where(c => !list.Any(p => p.Code == c.ParentCode)).ToList() };
});

app.MapGet("/AdminUserNuget/RefreshAuthUserCache", async (long uid, LoginUserTypeEnum systemType) =>
{
    var user = (await fsql.Ado.QueryAsync<DataPermissionUserResponse>(@"select uid Auid, org_id GroupId, department_id DepartmentId,
        institution_company_id CompanyId, position PositionId, position_category PositionCategory from admin_user where uid = @uid", new { uid })).FirstOrDefault();
    if (user == null)
    {
        return new ApiResultModel<AuthUser> { Code = 404, Msg = $"用户不存在:{uid}" };
    }
    var account = (await fsql.Ado.QueryAsync<(int accountType, long[] companyIds)>("select account_type, company_ids from sso.account where uid = @uid", new { uid })).FirstOrDefault();
    var authUser = new AuthUser
    {
        AccountType = (AccountTypeEnum)account.accountType,
        DataPermissionUser = user,
        DataPermissionScopeList = await fsql.Ado.QueryAsync<UserDataPermissionScopeResponse>(
            "select code, level, position_level PositionLevel, custom_ids CustomIds from sso.user_data_scope where uid = @uid", new { uid }),
        DataPermissionCompanyIds = account.companyIds?.ToList() ?? new List<long>()
    };
    await cache.SetAsync($"Authorize:AllSystem:AuthUser:{(int)systemType}:UserId_{uid}", authUser, 30);
    return new ApiResultModel<AuthUser> { Data = authUser };
});

app.MapGet("/UserDataPermission/GetDataPermissionScope", async () => new ApiResultModel<List<UserDataPermissionScopeResponse>>
{
    Data = await fsql.Ado.QueryAsync<UserDataPermissionScopeResponse>("select code, custom_ids CustomIds from sso.data_scope order by code")
});

app.Run();
