// The host's part only: configuration, services, AddAdminPermission, EngineContext, and a signed-in
// user (the id given on the command line) whose permission and visible orders are printed.
using System.Security.Claims;
using Example;
using FreeSql;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RALVAVEX.Core.Infrastructure;
using RALVAVEX.DTO.Models;
using RALVAVEX.Permission;
using RALVAVEX.Permission.CacheDBContent;
using RALVAVEX.Web.Core.Permission;

// Builds a container by hand and registers it with EngineContext before anything resolves through
// it. It then sets a fake HttpContext whose user carries the command-line id, or "1" when no
// argument is given, as NameIdentifier, and the number 5 of Pc平台用户 as UserType. Because that
// context's RequestServices is the scope's provider, EngineContext.Resolve returns this scope's
// services. The permission check and the filtered order query run only after the context is set.
var uid = args.Length > 0 ? args[0] : "1";
var services = new ServiceCollection();
// AddJsonFile is called without optional, so Build throws when appsettings.json is missing from
// the output folder.
services.AddSingleton<IConfiguration>(new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build());
services.AddLogging();
services.AddAdminPermission();
var provider = services.BuildServiceProvider();
EngineContext.Create(provider);

using var scope = provider.CreateScope();
provider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
{
    RequestServices = scope.ServiceProvider,
    User = new ClaimsPrincipal(new ClaimsIdentity(new[]
    {
        new Claim(ClaimTypes.NameIdentifier, uid),
        new Claim("UserType", ((int)LoginUserTypeEnum.Pc平台用户).ToString())
    }, "example"))
};

var permissionService = scope.ServiceProvider.GetRequiredService<IOHLPermissionService>();
Console.WriteLine($"user {uid} has order.view: {await permissionService.HasPermissionAsync("order.view")}");

var fsql = provider.GetRequiredService<IFreeSql<RALVAVEXCacheFreeDBContent>>();
var orders = await fsql.Select<Order>().WhereDataPermission("order.view", a => a.Id).ToListAsync();
// The orders are sorted in memory by Id, because the query itself sets no order.
foreach (var order in orders.OrderBy(c => c.Id))
{
    Console.WriteLine($"order {order.Id} {order.OrderNo}");
}
