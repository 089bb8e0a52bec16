/*
 * Abstract FreeSql repository base that adds shared lookups to the default repository. Derived
 * repositories get filtered updates and projections, the current user id from the HTTP context,
 * user data-permission company ids, and display names or codes for users, companies, warehouses
 * and warehouse grids. Most lookups go through two caches: the shared cache manager, and the
 * process memory cache stacked on it under per-id keys. Copy and delete methods for user data
 * handover build one raw SQL batch over tables listed in configuration. Both the batch builders
 * and the table lookup read the same DarAuthUserDataHandoverRequest.
 */
using FreeSql;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RALVAVEX.Cache;
using RALVAVEX.Core.Infrastructure;
using RALVAVEX.DTO.Models;
using RALVAVEX.DTO.Models.ServiceModel;
using RALVAVEX.Permission.Models;
using RALVAVEX.Permission.Proxy;
using RALVAVEX.Utility.Extenisons;
using RALVAVEX.Web.Core;
using RALVAVEX.Web.Core.Permission;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;

namespace RALVAVEX.FreesqlContext.Extensions
{
  /// <summary>
  /// RALVAVEXBaseRepository
  /// </summary>
  public abstract class RALVAVEXBaseRepository<TEntity, TKey> : DefaultRepository<TEntity, TKey>, IOHLBaseRepository<TEntity> where TEntity : class
  {
    /// <summary>
    /// FSQL
    /// </summary>
    private readonly IFreeSql _fsql;
    /// <summary>
    /// ICacheManager
    /// </summary>
    private readonly ICacheManager _cacheManager;
    /// <summary>
    /// IAdminPermissionProxy
    /// </summary>
    private readonly IAdminPermissionProxy _adminPermissionProxy;
    /// <summary>
    /// IHttpContextAccessor
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    /// <summary>
    /// IOHLPermissionService
    /// </summary>
    private readonly IOHLPermissionService _permissionService;

    /// <summary>
    /// Source of the JSON table map read by GetDarDataTablesByRequest.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Process-local cache used by the name and code lookups. Entries are created without an
    /// expiration in this class.
    /// </summary>
    private readonly IMemoryCache _memoryCache;

    private static readonly AsyncTimerCache<List<AdminUserServiceModel>> _userDict = new AsyncTimerCache<List<AdminUserServiceModel>>();

    /// <summary>
    /// Only fsql and the unit-of-work manager come in as arguments. Every other dependency is
    /// resolved from EngineContext.Current when the repository is constructed.
    /// </summary>
    protected RALVAVEXBaseRepository(IFreeSql fsql, UnitOfWorkManager uowManger) : base(fsql, uowManger)
    {
      _fsql = fsql;
      _cacheManager = EngineContext.Current.Resolve<ICacheManager>();
      _configuration = EngineContext.Current.Resolve<IConfiguration>();
      _adminPermissionProxy = EngineContext.Current.Resolve<IAdminPermissionProxy>();
      _httpContextAccessor = EngineContext.Current.Resolve<IHttpContextAccessor>();
      _permissionService = EngineContext.Current.Resolve<IOHLPermissionService>();
      _memoryCache = EngineContext.Current.Resolve<IMemoryCache>();
    }

    #region 作废
    /// <summary>
    /// A null filter returns false before any SQL is built, so the update never runs unfiltered.
    /// True means at least one row was affected.
    /// </summary>
    public async Task<bool> UpdateColumnsAsync(object setDto, Expression<Func<TEntity, bool>> expression)
    {
      if (expression == null)
      {
        return false;
      }
      return await _fsql.Update<TEntity>().SetDto(setDto).Where(expression).ExecuteAffrowsAsync() > 0;
    }

    /// <summary>
    /// Same guard as the DTO overload. The column expression sets the updated values and the filter
    /// limits the rows.
    /// </summary>
    public async Task<bool> UpdateColumnsAsync(Expression<Func<TEntity, object>> column, Expression<Func<TEntity, bool>> expression)
    {
      if (expression == null)
      {
        return false;
      }
      return await _fsql.Update<TEntity>().Set(column).Where(expression).ExecuteAffrowsAsync() > 0;
    }

    /// <summary>
    /// A null filter yields an empty list instead of selecting the whole table. The column
    /// expression projects each row into TResult.
    /// </summary>
    public async Task<List<TResult>> GetExpressionListAsync<TResult>(Expression<Func<TEntity, bool>> expression, Expression<Func<TEntity, TResult>> column)
    {
      if (expression == null)
      {
        return new List<TResult>();
      }
      return await _fsql.Select<TEntity>().Where(expression).ToListAsync(column);
    }

    /// <summary>
    /// A null filter yields default(TResult), which is null for reference types and zero for
    /// numbers, without querying.
    /// </summary>
    public async Task<TResult> GetExpressionFirstAsync<TResult>(Expression<Func<TEntity, bool>> expression, Expression<Func<TEntity, TResult>> column)
    {
      if (expression == null)
      {
        return default;
      }
      return await _fsql.Select<TEntity>().Where(expression).FirstAsync(column);
    }
    /// <summary>
    /// Loads every admin_user row once under a fixed cache key. The name lookups below filter this
    /// cached list in memory rather than querying per uid. The random argument is 5 to 9, since
    /// Random.Next excludes the upper bound.
    /// </summary>
    public async Task<List<AdminUserServiceModel>> GetUserListAsync()
    {
      string cacheName = "CMS:RALVAVEXUserBaseRepository:NewAllUserList";
      var userDict = await _cacheManager.GetAsync(cacheName, async () =>
      {
        return await _fsql.Ado.QueryAsync<AdminUserServiceModel>("select uid Uid,username UserName, name_cn nameCN, name_en nameEN,emp_id EmpId from  public.admin_user ");
      }, new Random().Next(5, 10), "", false);
      return userDict;
    }
    #endregion
    /// <summary>
    /// 当前用户
    /// </summary>
    public long GetCurrUserId()
    {
      // Any missing link (no HttpContext, user or identity) or an unauthenticated identity gives
      // 0. Callers treat 0 as no user.
      if (_httpContextAccessor.HttpContext?.User?.Identity?.IsAuthenticated != true)
      {
        return 0;
      }
      return _httpContextAccessor.HttpContext.User.Identity.GetUserId<long>();
    }

    /// <summary>
    /// 获取用户数据权限启用公司Ids
    /// </summary>
    protected async Task<List<long>> GetDataPermissionCompanyIdsAsync(long? auid = null)
    {
      long uid;
      if (auid == null)
      {
        uid = GetCurrUserId();
      }
      else
      {
        uid = auid.Value;
      }
      if (uid == 0) return new List<long>();
      LoginUserTypeEnum systemType = LoginUserTypeEnum.CMS;
      // The key combines the numeric value of the CMS login type with the uid. A cache miss falls
      // back to the permission proxy, which rebuilds the entry and returns it.
      string cacheName = $"Authorize:AllSystem:AuthUser:{(int)systemType}:UserId_{uid}";
      var authUser = await _cacheManager.GetAsync<AuthUser>(cacheName);
      if (authUser == null)
      {
        authUser = await _adminPermissionProxy.RefreshAuthUserCache(uid, systemType);
      }
      return authUser.DataPermissionCompanyIds;
    }
    /// <summary>
    /// 获取用户数据
    /// </summary>
    public async Task<List<DataPermissionUserResponse>> GetUserListAsync(params long[] uids)
    {
      // Null or empty uids return an empty list without a query. The array is bound as the @uids
      // parameter of the IN clause.
      if (uids == null || !uids.Any())
      {
        return new List<DataPermissionUserResponse>();
      }
      var sql = @"SELECT  uid Auid, org_id GroupId,  department_id DepartmentId, institution_company_id CompanyId,position PositionId, position_category PositionCategory
                from    public.admin_user    where  uid in @uids;";
      var res = await _fsql.Ado.QueryAsync<DataPermissionUserResponse>(sql, new { uids });

      return res;
    }
    /// <summary>
    /// 获取用户数据
    /// </summary>
    public async Task<List<DataPermissionUserResponse>> GetNotLeaveOfficeUsersAsync(params long[] uids)
    {
      // The left join keeps users with no employee row: a null is_leave_office counts as not
      // having left. Users whose employee row is flagged as left are dropped.
      if (uids == null || !uids.Any())
      {
        return new List<DataPermissionUserResponse>();
      }
      var sql = @"SELECT  uid Auid, a.org_id GroupId,  a.department_id DepartmentId, a.institution_company_id CompanyId,a.position PositionId, a.position_category PositionCategory
                from    public.admin_user a left join emp.emp_employee b on a.emp_id=b.id   where (b.is_leave_office='f' or b.is_leave_office is null ) and a.uid in @uids";
      var res = await _fsql.Ado.QueryAsync<DataPermissionUserResponse>(sql, new { uids });

      return res;
    }

    #region 获取中文名称等

    /// <summary>
    /// 获取中文
    /// </summary>
    protected async Task<string> GetAdminUserNameAsync(long? uid, bool isGetCN = true)
    {
      // Null, zero or negative uids short-circuit to "-". For uid 7 with isGetCN false the key is
      // "MemoryCache:UserEn:7".
      if (!uid.HasValue || uid.Value < 1) return "-";
      string key = $"MemoryCache:User{(isGetCN ? "" : "En")}:{uid}";
      // The entry is keyed by uid and language and stays in the process memory cache, including a "-"
      // result for a uid not found.
      return await _memoryCache.GetOrCreateAsync(key, async key =>
      {
        var user = (await GetUserListAsync()).FirstOrDefault(c => c.Uid == uid);
        // The Chinese branch returns UserName and the other returns NameEN. A uid missing from the
        // cached list gives "-".
        return (isGetCN ? user?.UserName : user?.NameEN) ?? "-";
      });

    }

    /// <summary>
    /// 追加
    /// </summary>
    protected async Task<string> GetAppendUserNameAsync(params long[] uids)
    {
      // Null or empty input gives "-", but inputs that all resolve to "-" give an empty string.
      // Example: [3,3,5] with 5 unknown becomes [3,5], then just the name of 3.
      if (uids == null || uids.Length == 0) return "-";
      uids = uids.Distinct().ToArray();
      var names = new List<string>();
      foreach (var item in uids)
      {
        // Always the default Chinese-branch name, in first-occurrence order of the distinct uids.
        var name = await GetAdminUserNameAsync(item);
        if (name != "-")
        {
          names.Add(name);
        }
      }
      return string.Join(",", names);
    }


    /// <summary>
    /// Filters the cached full user list. Uids with no matching user are simply absent, and an
    /// empty or null array returns an empty list.
    /// </summary>
    protected async Task<List<AdminUserServiceModel>> GetAdminUserAsync(params long[] uids)
    {
      if (uids == null || !uids.Any())
      {
        return new List<AdminUserServiceModel>();
      }
      var userList = await GetUserListAsync();
      return userList.Where(c => uids.Contains(c.Uid)).ToList();
    }
    #endregion

    #region 公司tid
    protected async Task<CompanyInfoServiceModel> GetCompanyInfoAsync(long companyId)
    {
      // Ids of zero or below return null without a cache or database call.
      if (companyId <= 0)
      {
        return null;
      }
      string cacheKey = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetCompanyInfo:{companyId}";
      return await _cacheManager.GetAsync(cacheKey, async () =>
      {
        // Deleted companies are excluded, so a deleted or unknown id yields null through
        // FirstOrDefault. The aliases map name_fs and name_en each onto two model properties.
        return (await _fsql.Ado.QueryAsync<CompanyInfoServiceModel>("select id  CompanyId ,name_cn nameCN,name_fs NameCNFS,name_en NameENFS, name_en nameEN,name_fs code from public.ent_company where id=@companyId and is_delete='f'", new { companyId })).FirstOrDefault();
      }, new Random().Next(5, 10), "", false);
    }

    protected async Task<List<CompanyInfoServiceModel>> GetCompanyInfoAsync(params long[] companyIds)
    {

      var result = new List<CompanyInfoServiceModel>();

      if (companyIds == null || companyIds.Length == 0)
      {
        return result;
      }
      // Duplicates are removed before looking up, and ids that resolve to null are skipped. The
      // result keeps first-occurrence order and can be shorter than the input.
      companyIds = companyIds.Distinct().ToArray();

      foreach (var item in companyIds)
      {
        var info = await GetCompanyInfoAsync(item);
        if (info != null)
        {
          result.Add(info);
        }
      }
      return result;
    }

    protected async Task<RALVAVEXWarehouseServiceModel> GetWarehouseInfoAsync(long warehouseId)
    {
      if (warehouseId <= 0)
      {
        return null;
      }
      // The same key names both cache layers. The memory cache is checked first, the cache manager
      // second, and the database is queried only when both miss. A null result for a missing or
      // deleted warehouse is also stored in memory.
      string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseInfo:{warehouseId}";
      return await _memoryCache.GetOrCreateAsync(key, async entry =>
      {
        return await _cacheManager.GetAsync(key, async () =>
        {
          var sql = @"SELECT id WarehouseId, code WarehouseCode,name WarehouseName, country_code WarehouseCountryCode, full_address FullAddress,warehouse_type WarehouseType
                        from  public.cfg_warehouse where id =@warehouseId and  is_delete='f'";
          return (await _fsql.Ado.QueryAsync<RALVAVEXWarehouseServiceModel>(sql, new { warehouseId })).FirstOrDefault();
        }, new Random().Next(5, 10), "", false);
      });
    }
    /// <summary>
    /// Unlike the company overload, ids are not de-duplicated. [4,4] gives the same warehouse
    /// twice, and unknown ids are skipped.
    /// </summary>
    protected async Task<List<RALVAVEXWarehouseServiceModel>> GetWarehouseInfoAsync(List<long> warehouseIdList)
    {
      var result = new List<RALVAVEXWarehouseServiceModel>();
      if (warehouseIdList == null || warehouseIdList.Count <= 0)
      {
        return result;
      }
      foreach (var item in warehouseIdList)
      {
        var info = await GetWarehouseInfoAsync(item);
        if (info != null)
        {
          result.Add(info);
        }
      }
      return result;
    }
    protected async Task<string> GetCompanyNameAsync(long? companyId, bool isGetCN = true)
    {
      // Only null is rejected here. A zero or negative id reaches GetCompanyInfoAsync, which
      // returns null, so "-" is cached for it.
      if (!companyId.HasValue)
      {
        return "-";
      }
      string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetCompanyName{(isGetCN ? "" : "En")}:{companyId}";
      return await _memoryCache.GetOrCreateAsync(key, async (c) =>
      {

        var companyInfo = await GetCompanyInfoAsync(companyId.Value);
        // The language flag chooses between the NameCNFS and NameENFS fields, falling back to "-".
        return (isGetCN ? companyInfo?.NameCNFS : companyInfo?.NameENFS) ?? "-";
      });
    }
    protected async Task<string> GetWarehouseCodeAsync(long? warehouseId)
    {
      if (!warehouseId.HasValue || warehouseId.Value <= 0) return "-";
      // Each warehouse field has its own memory key over the shared warehouse lookup. A stored
      // null warehouse becomes a stored "-" here.
      string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseCode:{warehouseId}";
      return await _memoryCache.GetOrCreateAsync(key, async c =>
      {
        var warehouseInfo = await GetWarehouseInfoAsync(warehouseId.Value);
        return warehouseInfo?.WarehouseCode ?? "-";
      });
    }

    protected async Task<string> GetWarehouseCountryCodeAsync(long? warehouseId)
    {
      if (!warehouseId.HasValue || warehouseId.Value <= 0) return "-";
      // Same pattern as the code lookup, returning the country code or "-".
      string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseCountryCode:{warehouseId}";
      return await _memoryCache.GetOrCreateAsync(key, async c =>
      {
        var warehouseInfo = await GetWarehouseInfoAsync(warehouseId.Value);
        return warehouseInfo?.WarehouseCountryCode ?? "-";
      });
    }
    protected async Task<string> GetWarehouseNameAsync(long? warehouseId)
    {
      if (!warehouseId.HasValue || warehouseId.Value <= 0) return "-";
      // Same pattern, returning the warehouse name or "-".
      string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseName:{warehouseId}";
      return await _memoryCache.GetOrCreateAsync(key, async c =>
      {
        var warehouseInfo = await GetWarehouseInfoAsync(warehouseId.Value);
        return warehouseInfo?.WarehouseName ?? "-";

      });

    }
    protected async Task<string> GetWarehouseGridCodeAsync(long? gridId)
    {
      if (!gridId.HasValue || gridId.Value <= 0) return "-";
      string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseGridCode:{gridId}";
      return await _memoryCache.GetOrCreateAsync(key, async c =>
      {
        // Queries the grid table directly, with no cache-manager layer, and binds id and code into
        // a tuple. Deleted or unknown grids return "-".
        var warehouseGridInfo = await _fsql.Ado.QueryAsync<(long Id, string Code)>("SELECT id,code from wms.warehouse_grid where  id=@gridId and  is_delete='f';", new { gridId = gridId.Value });
        if (!warehouseGridInfo.Any())
        {
          return "-";
        }
        return warehouseGridInfo.FirstOrDefault().Code ?? "-";

      });
    }
    #endregion
    #region 复制数据

    /// <summary>
    /// 复制数据从一个用户到另一个用户
    /// </summary>
    public async Task<bool> CopyDarDataFromUserAsync(DarAuthUserDataHandoverRequest request)
    {
      // The target user's data-permission record supplies the group, department, position and
      // company values written into copied rows. Without that record the method returns false
      // before any SQL runs.
      var user = await _permissionService.GetCurrentUserInfoAsync(request.NewAuid, LoginUserTypeEnum.CMS);
      if (user == null || user.DataPermissionUser == null)
      {
        return false;
      }
      var userData = user.DataPermissionUser;
      var tables = GetDarDataTablesByRequest(request);

      long uid = GetCurrUserId();
      StringBuilder sql = new StringBuilder();
      foreach (var item in tables)
      {
        // The where 1=2 clause returns no rows, so only the column schema is read. This keeps the
        // insert list and select list in the same column order.
        var tableInfo = await _fsql.Ado.ExecuteDataTableAsync($"select * from {item} where 1=2 and is_delete='f' ");
        sql.Append($"insert into {item}(");
        foreach (DataColumn column in tableInfo.Columns)
        {
          // Id is left out of both lists so the insert columns and select expressions line up one
          // to one.
          if (column.ColumnName.ToLower() == "id") continue;
          sql.Append($"{column.ColumnName},");
        }
        // Drops the trailing comma left by the column loop.
        sql.Remove(sql.Length - 1, 1);
        sql.Append($") select ");
        foreach (DataColumn column in tableInfo.Columns)
        {
          // Listed columns are replaced by constants for the new owner and audit fields. Other
          // columns copy through unchanged. Example: columns id, auid, name with NewAuid 42 give
          // "insert into t(auid,name) select 42 auid,name from t …".
          switch (column.ColumnName.ToLower())
          {
            case "auid":
              sql.Append($"{request.NewAuid} {column.ColumnName},");
              break;
            case "updated_by":
              sql.Append($"{uid} {column.ColumnName},");
              break;
            case "updated_time":
              sql.Append($"now() {column.ColumnName},");
              break;
            case "auth_end":
              sql.Append($"'{request.AuthEnd:yyyy-MM-dd 23:59:59}' {column.ColumnName},");
              break;
            case "u_group_id":
              sql.Append($"'{userData.GroupId}' {column.ColumnName},");
              break;
            case "u_department_id":
              sql.Append($"'{userData.DepartmentId}' {column.ColumnName},");
              break;
            case "u_position_id":
              sql.Append($"'{userData.PositionCategory}' {column.ColumnName},");
              break;
            case "u_company_id":
              sql.Append($"'{userData.CompanyId}' {column.ColumnName},");
              break;
            case "inherit":
              sql.Append($"'{request.Inherit}' {column.ColumnName},");
              break;
            case "id":
              break;
            default:

              sql.Append($"{column.ColumnName},");
              break;
          }
        }
        sql.Remove(sql.Length - 1, 1);

        // Copies only live rows of the source auid created from the start of DataStart's day
        // through 23:59:59 of DataEnd. Each table's statement ends with a semicolon.
        sql.Append($" from {item} where is_delete='f' and auid={request.Auid} and created_time>='{request.DataStart.Date:yyyy-MM-dd 00:00:00}' and '{request.DataEnd:yyyy-MM-dd 23:59:59}'>=created_time ; ");
      }
      // All statements run as one batch in a single call. The affected-row total is only logged,
      // and true is returned whatever it is.
      var rowIndex = await _fsql.Ado.ExecuteNonQueryAsync(sql.ToString());

      Log.ForContext("request", request, true).ForContext("sql", sql.ToString()).Warning($"权限继承新增->来源UID:{request.Auid}-继承给:{request.NewAuid}数据范围:{request.DataStart.Date:yyyy-MM-dd 00:00:00}-{request.DataEnd:yyyy-MM-dd 23:59:59} 返回:{rowIndex}");
      return true;
    }
    /// <summary>
    /// 删除指定数据
    /// </summary>
    public async Task<bool> DeleteDarDataFromUserAsync(DarAuthUserDataHandoverRequest request)
    {
      var tables = GetDarDataTablesByRequest(request);
      long uid = GetCurrUserId();
      StringBuilder sql = new StringBuilder();
      foreach (var item in tables)
      {
        // Matches rows written by the copy through the new owner, the inherit flag and auth_end.
        // auth_end is compared both at 23:59:59 and at 23:59:59.999 of AuthEnd.
        sql.Append($"delete from {item} where is_delete='f' and inherit={request.Inherit} and auid={request.NewAuid} and (auth_end='{request.AuthEnd:yyyy-MM-dd 23:59:59}' or auth_end='{request.AuthEnd:yyyy-MM-dd 23:59:59.999}' ) ; ");
      }
      // One batch over every configured table. The row count is logged, and the method returns
      // true regardless.
      var rowIndex = await _fsql.Ado.ExecuteNonQueryAsync(sql.ToString());

      Log.ForContext("request", request, true).ForContext("sql", sql.ToString()).Warning($"权限继承删除->来源UID:{request.Auid}-继承给:{request.NewAuid}数据范围:{request.DataStart.Date:yyyy-MM-dd 00:00:00}-{request.DataEnd:yyyy-MM-dd 23:59:59} 返回:{rowIndex}");
      return true;
    }


    #endregion

    #region 私有方法

    private List<string> GetDarDataTablesByRequest(DarAuthUserDataHandoverRequest request)
    {
      // The setting is a JSON object mapping integer data types to table lists. A missing setting
      // or one that deserializes to null throws.
      var json = _configuration.GetValue<string>("CMS:UserDataHandover:Config");
      if (json == null)
      {
        throw new Exception("未配置CMS:UserDataHandover:Config");
      }

      var tableInfo = JsonConvert.DeserializeObject<Dictionary<int, List<string>>>(json);
      if (tableInfo == null)
      {
        throw new Exception("CMS:UserDataHandover:Config配置有误");
      }
      List<string> tables = new List<string>();
      // DataType 0 means all types. With {"1":["a","b"],"2":["c"]}, type 0 gives a, b, c in
      // dictionary enumeration order and type 2 gives only c.
      if (request.DataType == 0)
      {
        foreach (var item in tableInfo)
        {
          tables.AddRange(item.Value);
        }
      }
      else
      {
        // A data type that is not a key is a configuration error, like a missing setting.
        if (!tableInfo.TryGetValue(request.DataType, out tables)) throw new Exception("CMS:UserDataHandover:Config配置有误");
      }

      // The list is built from this call's fresh deserialization, so callers can iterate it
      // without touching shared state.
      return tables;
    }
    #endregion
  }
}
