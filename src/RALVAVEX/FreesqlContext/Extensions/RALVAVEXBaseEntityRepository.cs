/*
 * Serves as an abstract FreeSql repository base that adds update helpers which never overwrite the
 * CreatedAt/CreatedBy audit columns, a soft delete done through flag columns, and projected
 * queries with null-filter guards. It also provides cached lookups that turn user, company,
 * warehouse and grid ids into display values, returning "-" when a value is missing. Most per-id
 * lookups cache their result in process memory on top of the shared cache manager, so the database
 * is hit only when both miss. The current user id comes from the HTTP context and feeds the
 * data-permission lookup and the updated_by value. The data handover methods read a table list
 * from configuration and run one multi-statement SQL batch that copies or deletes rows, then log
 * it as a warning.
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
    /// Subclasses supply only the FreeSql instance and unit-of-work manager; every other service
    /// comes from the engine's container in the constructor.
    /// </summary>
    public abstract class RALVAVEXBaseEntityRepository<TEntity, TKey> : DefaultRepository<TEntity, TKey>, IOHLBaseEntityRepository<TEntity>
       where TEntity : BaseEntity
    {
        private readonly IFreeSql _fsql;
        private readonly ICacheManager _cacheManager;
        private readonly IAdminPermissionProxy _adminPermissionProxy;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IOHLPermissionService _permissionService;
        private readonly IConfiguration _configuration;
        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// Services other than fsql are resolved from EngineContext rather than injected, so they
        /// must be registered in that container before any repository is constructed.
        /// </summary>
        protected RALVAVEXBaseEntityRepository(IFreeSql fsql, UnitOfWorkManager uowManger
            ) : base(fsql, uowManger)
        {
            _fsql = fsql;
            _cacheManager = EngineContext.Current.Resolve<ICacheManager>();
            _configuration = EngineContext.Current.Resolve<IConfiguration>();
            _adminPermissionProxy = EngineContext.Current.Resolve<IAdminPermissionProxy>();
            _httpContextAccessor = EngineContext.Current.Resolve<IHttpContextAccessor>();
            _permissionService = EngineContext.Current.Resolve<IOHLPermissionService>();
            _memoryCache = EngineContext.Current.Resolve<IMemoryCache>();
        }
        /// <summary>
        /// A null filter returns false instead of updating every row. The result is true only when
        /// at least one row was affected.
        /// </summary>
        public async Task<bool> UpdateColumnsAsync(object setDto, Expression<Func<TEntity, bool>> expression)
        {
            if (expression == null)
            {
                return false;
            }

            return await _fsql.Update<TEntity>().SetDto(setDto)
                .IgnoreColumns(c => new { c.CreatedAt, c.CreatedBy })
                .Where(expression).ExecuteAffrowsAsync() > 0;
        }
        /// <summary>
        /// Same guard and audit-column exclusion as the DTO overload, but values come from a
        /// member-init expression; DeleteByExpressionAsync relies on this overload.
        /// </summary>
        public async Task<bool> UpdateColumnsAsync(Expression<Func<TEntity, object>> column, Expression<Func<TEntity, bool>> expression)
        {
            if (expression == null)
            {
                return false;
            }

            return await _fsql.Update<TEntity>().Set(column)
                .IgnoreColumns(c => new { c.CreatedAt, c.CreatedBy })
                .Where(expression).ExecuteAffrowsAsync() > 0;
        }
        public async Task<bool> UpdateAsync(TEntity entity)
        {
            // An entity whose Id is zero is rejected before any statement is built.
            if (entity == null || entity.Id == 0) return false;
            return await _fsql.Update<TEntity>().SetSource(entity)
                .IgnoreColumns(c => new { c.CreatedAt, c.CreatedBy })
                .ExecuteAffrowsAsync() > 0;
        }
        public async Task<bool> UpdateAsync(IEnumerable<TEntity> entitys)
        {
            if (!entitys.HasValue())
            {
                return false;
            }

            // Rows with a non-positive Id are dropped and the list is materialized. For example,
            // Ids [3, 0, -1] leave only 3, while [0] leaves nothing and hits the second guard.
            entitys = entitys.Where(r => r.Id > 0).ToList();

            if (!entitys.HasValue())
            {
                return false;
            }

            return await _fsql.Update<TEntity>().SetSource(entitys)
                .IgnoreColumns(c => new { c.CreatedAt, c.CreatedBy })
                .ExecuteAffrowsAsync() > 0;
        }
        /// <summary>
        /// Performs a soft delete: the rows stay in the table with IsDeleted set, the given deleter
        /// id and the local server time. A null filter deletes nothing and returns false.
        /// </summary>
        public async Task<bool> DeleteByExpressionAsync(Expression<Func<TEntity, bool>> expression, long deletedBy = 0)
        {
            return await UpdateColumnsAsync(c => new { IsDeleted = true, DeletedBy = deletedBy, DeletedAt = DateTime.Now }, expression);
        }
        public async Task<List<TResult>> GetExpressionListAsync<TResult>(
          Expression<Func<TEntity, bool>> expression,
          Expression<Func<TEntity, TResult>> column)
        {
            // A null filter yields an empty list rather than a read of the whole table.
            if (expression == null)
            {
                return new List<TResult>();
            }

            return await _fsql.Select<TEntity>().Where(expression)
                .ToListAsync(column);
        }
        public async Task<TResult> GetExpressionFirstAsync<TResult>(Expression<Func<TEntity, bool>> expression,
          Expression<Func<TEntity, TResult>> column)
        {
            if (expression == null) return default(TResult);
            return await _fsql.Select<TEntity>().Where(expression)
                .FirstAsync(column);
        }

        private static readonly AsyncTimerCache<List<AdminUserServiceModel>> _userDict = new AsyncTimerCache<List<AdminUserServiceModel>>();
        /// <summary>
        /// Loads every admin user once under one fixed shared-cache key, and callers filter this
        /// list in memory. Random.Next(5, 10) gives a lifetime argument from 5 to 9 on each call.
        /// </summary>
        public async Task<List<AdminUserServiceModel>> GetUserListAsync()
        {
            var key = "CMS:RALVAVEXUserBaseRepository:NewAllUserList";
            return await _cacheManager.GetAsync(key, () =>
            {
                return _fsql.Ado.QueryAsync<AdminUserServiceModel>(
                        "select uid Uid,username UserName, name_cn nameCN, name_en nameEN,emp_id EmpId from  public.admin_user ");
            }, new Random().Next(5, 10));
        }

        /// <summary>
        /// 获取当前用户的Id
        /// </summary>
        /// <returns></returns>
        public long GetCurrUserId()
        {
            // Returns 0 when there is no request or the user is not authenticated; other methods
            // treat 0 as "no user".
            if (_httpContextAccessor.HttpContext?.User?.Identity?.IsAuthenticated != true) return 0;
            return _httpContextAccessor.HttpContext.User.Identity.GetUserId<long>();
        }

        /// <summary>
        /// 获取数据权限-公司ID列表
        /// </summary>
        /// <param name="auid"></param>
        /// <returns></returns>
        protected async Task<List<long>> GetDataPermissionCompanyIdsAsync(long? auid = null)
        {
            // An explicit uid wins over the current user, and uid 0 gives an empty list without
            // touching any cache.
            long uid = auid ?? GetCurrUserId();
            if (uid == 0) return new List<long>();

            var systemType = LoginUserTypeEnum.CMSAdmin;
            // The cache key is scoped by the CMSAdmin system type and uid. On a miss, the proxy
            // rebuilds that entry and its returned value is used directly.
            string authKey = $"Authorize:AllSystem:AuthUser:{(int)systemType}:UserId_{uid}";
            AuthUser authUser = await _cacheManager.GetAsync<AuthUser>(authKey);
            if (authUser == null)
            {
                authUser = await _adminPermissionProxy.RefreshAuthUserCache(uid, systemType);
            }

            return authUser.DataPermissionCompanyIds;
        }

        /// <summary>
        /// 获取根据UID获取对应用户的相关数据
        /// </summary>
        /// <param name="uids"></param>
        /// <returns></returns>
        public async Task<List<DataPermissionUserResponse>> GetUserListAsync(params long[] uids)
        {
            // A null or empty id array returns an empty list without querying.
            if (uids == null || uids.Any() != true)
            {
                return new List<DataPermissionUserResponse>();
            }
            string sql = @"SELECT  uid Auid, org_id GroupId,  department_id DepartmentId, institution_company_id CompanyId,position PositionId, position_category PositionCategory
                from    public.admin_user    where  uid in @uids;";
            return await _fsql.Ado.QueryAsync<DataPermissionUserResponse>(sql, new { uids });
        }

        /// <summary>
        /// 获取用户信息-关联人资资源
        /// </summary>
        /// <param name="uids"></param>
        /// <returns></returns>
        public async Task<List<DataPermissionUserResponse>> GetNotLeaveOfficeUsersAsync(params long[] uids)
        {
            if (uids == null || uids.Any() != true)
            {
                return new List<DataPermissionUserResponse>();
            }
            // The left join keeps users with no employee record, and a null is_leave_office counts
            // as still employed, so only rows explicitly marked as left are excluded.
            string sql = @"SELECT  uid Auid, a.org_id GroupId,  a.department_id DepartmentId, a.institution_company_id CompanyId,a.position PositionId, a.position_category PositionCategory
                from    public.admin_user a left join emp.emp_employee b on a.emp_id=b.id   where (b.is_leave_office='f' or b.is_leave_office is null ) and a.uid in @uids";
            return await _fsql.Ado.QueryAsync<DataPermissionUserResponse>(sql, new { uids });
        }
        /// <summary>
        /// 根据用户ID获取后台用户姓名
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        protected async Task<string> GetAdminUserNameAsync(long? uid, bool isGetCN = true)
        {
            // Null, zero or negative ids short-circuit to "-".
            if (uid == null || uid < 1)
                return "-";

            // Keys differ by language flag, so each uid can have two entries. The flag picks
            // UserName or NameEN from the full cached user list, and an unknown uid stores "-".
            string key = $"MemoryCache:User{(isGetCN ? "" : "En")}:{uid}";
            return await _memoryCache.GetOrCreateAsync(key, async key =>
            {
                var users = await GetUserListAsync();
                var user = users.FirstOrDefault(c => c.Uid == uid);
                return (isGetCN ? user?.UserName : user?.NameEN) ?? "-";
            });
        }


        /// <summary>
        /// 拼接用户名
        /// </summary>
        /// <param name="uids"></param>
        /// <returns></returns>
        protected async Task<string> GetAppendUserNameAsync(params long[] uids)
        {
            if (uids == null || uids.Length == 0) return "-";

            // Duplicates are removed so each name appears once, and unknown users ("-") are
            // dropped. For example, [5, 5, 7] with 7 unknown gives just user 5's name; if every id
            // is unknown, the result is an empty string, not "-".
            uids = uids.Distinct().ToArray();
            var list = new List<string>();
            foreach (var uid in uids)
            {
                var uName = await GetAdminUserNameAsync(uid);
                if (uName != "-") list.Add(uName);
            }

            return string.Join(",", list);
        }


        /// <summary>
        /// 根据用户ID获取后台用户
        /// </summary>
        /// <param name="uids"></param>
        /// <returns></returns>
        protected async Task<List<AdminUserServiceModel>> GetAdminUserAsync(params long[] uids)
        {
            if (uids == null || uids.Any() != true)
            {
                return new List<AdminUserServiceModel>();
            }
            // Filters the full cached user list instead of querying by id.
            var users = await GetUserListAsync();
            return users.Where(c => uids.Contains(c.Uid)).ToList();
        }

        /// <summary>
        /// 获取公司信息
        /// </summary>
        /// <param name="companyId"></param>
        /// <returns></returns>
        protected async Task<CompanyInfoServiceModel> GetCompanyInfoAsync(long companyId)
        {
            // Non-positive ids return null without a lookup.
            if (companyId <= 0) return null;

            var key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetCompanyInfo:{companyId}";
            // Only a company not flagged is_delete is read. name_fs fills both NameCNFS and code,
            // and name_en fills both NameENFS and nameEN.
            return await _cacheManager.GetAsync(key, async () =>
            {
                return (await _fsql.Ado
                            .QueryAsync<CompanyInfoServiceModel>("select id  CompanyId ,name_cn nameCN,name_fs NameCNFS,name_en NameENFS, name_en nameEN,name_fs code from public.ent_company where id=@companyId and is_delete='f'", new { companyId })).FirstOrDefault();
            }, new Random().Next(5, 10));
        }


        protected async Task<List<CompanyInfoServiceModel>> GetCompanyInfoAsync(params long[] companyIds)
        {
            var result = new List<CompanyInfoServiceModel>();
            if (companyIds == null || companyIds.Length == 0) return result;
            // Ids are deduplicated and looked up one by one; missing companies are skipped, so the
            // result can be shorter than the input.
            companyIds = companyIds.Distinct().ToArray();
            foreach (var companyId in companyIds)
            {
                var companyInfo = await GetCompanyInfoAsync(companyId);
                if (companyInfo != null)
                {
                    result.Add(companyInfo);
                }
            }
            return result;
        }

        /// <summary>
        /// 获取仓储信息
        /// </summary>
        /// <param name="warehouseId"></param>
        /// <returns></returns>
        protected async Task<RALVAVEXWarehouseServiceModel> GetWarehouseInfoAsync(long warehouseId)
        {
            if (warehouseId <= 0) return null;
            var key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseInfo:{warehouseId}";
            // Two-level cache with the same key: the memory cache wraps the shared cache, which
            // wraps the query, so SQL runs only when both are empty.
            return await _memoryCache.GetOrCreateAsync(key, async c =>
            {
                return await _cacheManager.GetAsync(key, async () =>
                {
                    var sql = @"SELECT id WarehouseId, code WarehouseCode,name WarehouseName, country_code WarehouseCountryCode, full_address FullAddress,warehouse_type WarehouseType
                        from  public.cfg_warehouse where id =@warehouseId and  is_delete='f'";

                    return (await _fsql.Ado.QueryAsync<RALVAVEXWarehouseServiceModel>(sql, new { warehouseId })).FirstOrDefault();
                }, new Random().Next(5, 10));
            });
        }

        /// <summary>
        /// 获取仓储信息
        /// </summary>
        /// <param name="warehouseIdList"></param>
        /// <returns></returns>
        protected async Task<List<RALVAVEXWarehouseServiceModel>> GetWarehouseInfoAsync(List<long> warehouseIdList)
        {
            var result = new List<RALVAVEXWarehouseServiceModel>();
            if (warehouseIdList == null || warehouseIdList.Count <= 0) return result;
            // Unlike the company list overload, ids are not deduplicated, so a repeated id yields
            // repeated entries; unknown ids are skipped.
            foreach (var warehouseId in warehouseIdList)
            {
                var warehouse = await GetWarehouseInfoAsync(warehouseId);
                if (warehouse != null)
                {
                    result.Add(warehouse);
                }
            }
            return result;
        }
        protected async Task<string> GetCompanyNameAsync(long? companyId, bool isGetCN = true)
        {
            // Only null short-circuits here. Zero or negative ids reach GetCompanyInfoAsync, get
            // null and resolve to "-".
            if (companyId == null) return "-";

            string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetCompanyName{(isGetCN ? "" : "En")}:{companyId}";
            return await _memoryCache.GetOrCreateAsync(key, async c =>
            {
                var company = await GetCompanyInfoAsync(companyId.Value);
                // The names come from the NameCNFS/NameENFS fields, which the company query fills
                // from name_fs and name_en.
                return (isGetCN ? company?.NameCNFS : company?.NameENFS) ?? "-";
            });
        }

        protected async Task<string> GetWarehouseCodeAsync(long? warehouseId)
        {
            if (warehouseId == null || warehouseId <= 0) return "-";

            string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseCode:{warehouseId}";
            // Each warehouse field gets its own memory-cache key above the warehouse info cache,
            // so a repeat call for the same id returns the stored string directly.
            return await _memoryCache.GetOrCreateAsync(key, async c =>
            {
                var warehouse = await GetWarehouseInfoAsync(warehouseId.Value);
                return warehouse?.WarehouseCode ?? "-";
            });
        }
        protected async Task<string> GetWarehouseCountryCodeAsync(long? warehouseId)
        {
            if (warehouseId == null || warehouseId <= 0) return "-";

            string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseCountryCode:{warehouseId}";
            return await _memoryCache.GetOrCreateAsync(key, async c =>
            {
                var warehouse = await GetWarehouseInfoAsync(warehouseId.Value);
                return warehouse?.WarehouseCountryCode ?? "-";
            });
        }

        protected async Task<string> GetWarehouseNameAsync(long? warehouseId)
        {
            if (warehouseId == null || warehouseId <= 0) return "-";

            string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseName:{warehouseId}";
            return await _memoryCache.GetOrCreateAsync(key, async c =>
            {
                var warehouse = await GetWarehouseInfoAsync(warehouseId.Value);
                return warehouse?.WarehouseName ?? "-";
            });
        }
        protected async Task<string> GetWarehouseGridCodeAsync(long? gridId)
        {
            if (gridId == null || gridId <= 0) return "-";

            string key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseGridCode:{gridId}";
            return await _memoryCache.GetOrCreateAsync(key, async c =>
            {
                // The grid is read straight from the database on a memory-cache miss. No matching
                // active row, or a null code, both give "-".
                var tuples = await _fsql.Ado.QueryAsync<(long Id, string Code)>("SELECT id,code from wms.warehouse_grid where  id=@gridId and  is_delete='f';", new { gridId = gridId.Value });
                if (!tuples.Any())
                {
                    return "-";
                }
                return tuples.FirstOrDefault().Code ?? "-";
            });
        }

        /// <summary>
        /// 按权限继承-复制数据
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<bool> CopyDarDataFromUserAsync(DarAuthUserDataHandoverRequest request)
        {
            // Loads the receiving user's data-permission attributes; without them, the method
            // returns false before any table is touched.
            var user = await _permissionService.GetCurrentUserInfoAsync(request.NewAuid, LoginUserTypeEnum.CMSAdmin);
            if (user == null || user.DataPermissionUser == null)
            {
                return false;
            }
            var dataPermissionUser = user.DataPermissionUser;
            // Throws if the handover configuration is absent, malformed or lacks the requested
            // data type.
            var tables = GetDarDataTablesByRequest(request);

            // The operator's id, or 0 when unauthenticated, is written into updated_by on every
            // copied row.
            var uid = GetCurrUserId();
            StringBuilder sb = new StringBuilder();
            foreach (var table in tables)
            {
                // The condition 1=2 returns no rows, only the column schema, so the statement
                // follows each table's actual columns.
                var dataTable = await _fsql.Ado.ExecuteDataTableAsync($"select * from {table} where 1=2 and is_delete='f' ");

                sb.Append($"insert into {table}(");
                foreach (DataColumn column in dataTable.Columns)
                {
                    // id is left out so the database assigns new keys to the copies; the trailing
                    // comma is then trimmed.
                    if (column.ColumnName.ToLower() == "id") continue;
                    sb.Append($"{column.ColumnName},");
                }
                sb.Remove(sb.Length - 1, 1);
                sb.Append($") select ");
                // The select list walks the same columns in the same order as the insert list.
                // Listed columns get constants for the new owner, and the rest are copied from the
                // source row. For example, columns id, auid and title give "insert into
                // t(auid,title) select {NewAuid} auid,title".
                foreach (DataColumn column in dataTable.Columns)
                {
                    switch (column.ColumnName.ToLower())
                    {
                        case "auid":
                            sb.Append($"{request.NewAuid} {column.ColumnName},");
                            break;
                        case "updated_by":
                            sb.Append($"{uid} {column.ColumnName},");
                            break;
                        case "updated_time":
                            sb.Append($"now() {column.ColumnName},");
                            break;
                        case "auth_end":
                            // auth_end is set to the last second of the AuthEnd day;
                            // DeleteDarDataFromUserAsync matches on this exact value.
                            sb.Append($"'{request.AuthEnd:yyyy-MM-dd 23:59:59}' {column.ColumnName},");
                            break;
                        case "u_group_id":
                            sb.Append($"'{dataPermissionUser.GroupId}' {column.ColumnName},");
                            break;
                        case "u_department_id":
                            sb.Append($"'{dataPermissionUser.DepartmentId}' {column.ColumnName},");
                            break;
                        case "u_position_id":
                            // The u_position_id column receives PositionCategory.
                            sb.Append($"'{dataPermissionUser.PositionCategory}' {column.ColumnName},");
                            break;
                        case "u_company_id":
                            sb.Append($"'{dataPermissionUser.CompanyId}' {column.ColumnName},");
                            break;
                        case "inherit":
                            sb.Append($"'{request.Inherit}' {column.ColumnName},");
                            break;
                        // This case keeps id out of the select list as well, so the two lists stay
                        // aligned.
                        case "id":
                            continue;
                        default:
                            sb.Append($"{column.ColumnName},");
                            break;
                    }
                }
                sb.Remove(sb.Length - 1, 1);

                // Copies the source user's undeleted rows created from the start of DataStart
                // through 23:59:59 of DataEnd, inclusive. Each table's statement ends with a
                // semicolon so all tables run as one batch.
                sb.Append($" from {table} where is_delete='f' and auid={request.Auid} and created_time>='{request.DataStart.Date:yyyy-MM-dd 00:00:00}' and '{request.DataEnd:yyyy-MM-dd 23:59:59}'>=created_time ; ");
            }

            // The whole batch goes in a single call. The affected-row count is only logged, and
            // true is returned whenever the call does not throw.
            var result = await _fsql.Ado.ExecuteNonQueryAsync(sb.ToString());
            Log.ForContext("request", request, true).ForContext("sql", sb.ToString()).Warning($"权限继承新增->来源UID:{request.Auid}-继承给:{request.NewAuid}数据范围:{request.DataStart.Date:yyyy-MM-dd 00:00:00}-{request.DataEnd:yyyy-MM-dd 23:59:59} 返回:{result}");
            return true;
        }

        /// <summary>
        /// 按权限继承-删除数据
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<bool> DeleteDarDataFromUserAsync(DarAuthUserDataHandoverRequest request)
        {
            // Uses the same configured table list as the copy, so a copy and its delete cover the
            // same tables.
            var tables = GetDarDataTablesByRequest(request);

            var uid = GetCurrUserId();
            StringBuilder sql = new StringBuilder();

            foreach (var table in tables)
            {
                // Targets rows owned by NewAuid with the same inherit value and an auth_end equal
                // to the copy's value, written with or without .999 milliseconds. The data date
                // range is not part of the filter and only appears in the log.
                sql.Append($"delete from {table} where is_delete='f' and inherit={request.Inherit} and auid={request.NewAuid} and (auth_end='{request.AuthEnd:yyyy-MM-dd 23:59:59}' or auth_end='{request.AuthEnd:yyyy-MM-dd 23:59:59.999}' ) ; ");
            }

            var result = await _fsql.Ado.ExecuteNonQueryAsync(sql.ToString());
            Log.ForContext("request", request, true).ForContext("sql", sql.ToString()).Warning($"权限继承删除->来源UID:{request.Auid}-继承给:{request.NewAuid}数据范围:{request.DataStart.Date:yyyy-MM-dd 00:00:00}-{request.DataEnd:yyyy-MM-dd 23:59:59} 返回:{result}");
            return true;
        }

        private List<string> GetDarDataTablesByRequest(DarAuthUserDataHandoverRequest request)
        {
            // The setting is JSON mapping an integer data type to table names, for example
            // {"1":["a","b"],"2":["c"]}.
            var configStr = _configuration.GetValue<string>("CMS:UserDataHandover:Config");
            if (configStr == null)
            {
                throw new Exception("未配置CMS:UserDataHandover:Config");
            }
            // 创建对象
            Dictionary<int, List<string>> config = JsonConvert.DeserializeObject<Dictionary<int, List<string>>>(configStr);
            if (config == null)
            {
                throw new Exception("CMS:UserDataHandover:Config配置有误");
            }
            List<string> tables = new List<string>();

            // DataType 0 gathers the tables of every entry, giving ["a","b","c"] in that example;
            // a table listed under two types appears twice.
            if (request.DataType == 0)
            {
                foreach (var value in config)
                {
                    tables.AddRange(value.Value);
                }
            }
            else
            {
                // Any other DataType must be a key; for example, 2 gives ["c"], while an unknown
                // key throws.
                if (!config.TryGetValue(request.DataType, out tables)) throw new Exception("CMS:UserDataHandover:Config配置有误");
            }
            return tables;
        }
    }
}
