/*
 * Fills the in-process memory cache with lookup data from PostgreSQL and reads user permission
 * codes. BuildCacheAsync loads users, recently referenced company names, warehouse fields and the
 * codes of non-deleted warehouse grids. It writes each value under a fixed key pattern with no
 * expiry options, so entries remain until they are evicted or overwritten by the next build.
 * GetUserPermissionCodeAsync is the database loader behind the permission-code cache in
 * AdminPermissionComposite.
 */
using FreeSql;
using Microsoft.Extensions.Caching.Memory;
using RALVAVEX.DTO.Models.ServiceModel;
using RALVAVEX.FreesqlContext;
using RALVAVEX.FreesqlContext.Extensions;
using RALVAVEX.Permission.CacheDBContent;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RALVAVEX.Permission.DataPermission
{
    public class HotCacheRepository : RALVAVEXBaseRepository<CacheAdminUserDataPermission, long>, IHotCacheRepository
    {
        private readonly IFreeSql _fsql;
        private readonly IMemoryCache _memoryCache;

        /// <summary>
        /// The typed IFreeSql&lt;RALVAVEXCacheFreeDBContent&gt; selects the database registered by
        /// AddAdminPermission; the same instance is kept in _fsql for raw SQL through Ado.
        /// </summary>
        public HotCacheRepository(IFreeSql<RALVAVEXCacheFreeDBContent> freesql, IMemoryCache memoryCache) : base(freesql, null)
        {
            _fsql = freesql;
            _memoryCache = memoryCache;
        }

        public async Task BuildCacheAsync()
        {

            var userList = await GetUserListAsync();

            foreach (var item in userList)
            {
                // Each user is cached under its Uid, for example
                // RALVAVEX:MemoryCache:UserInfo:1001; a later user with the same Uid overwrites
                // the earlier entry.
                _memoryCache.Set($"RALVAVEX:MemoryCache:UserInfo:{item.Uid}", item);
            }

            // The six-month window uses local server time and is bound as the @lastDate parameter
            // rather than spliced into the SQL.
            var lastDate = DateTime.Now.AddMonths(-6);

            // The CTE gathers company ids referenced by customers, brokers, shipping companies and
            // agents within the window, plus every institution company regardless of date. Ids of
            // 0 or below are skipped and duplicates removed, and only ids present in ent_company
            // produce a row.
            var sql_query_res = await _fsql.Ado.QueryAsync<(long id, string fs_name)>(
                 $@"
                 WITH raw_company_ids AS (
                  SELECT customer_id AS company_id FROM soms.overseas_order_list 
                  WHERE created_time >= @lastDate AND customer_id > 0
                  UNION ALL
                  SELECT broker_id AS company_id FROM soms.overseas_customer_clearance_info  
                  WHERE created_time >= @lastDate AND broker_id > 0
                  UNION ALL
                  SELECT company_id FROM public.ent_company_institution
                  UNION ALL
                  SELECT ship_company_id AS company_id FROM public.order_mbl_data  
                  WHERE created_time >= @lastDate AND ship_company_id > 0
                  UNION ALL
                  SELECT agent_id AS company_id FROM public.order_mbl_data  
                  WHERE created_time >= @lastDate AND agent_id > 0
                  UNION ALL
                  SELECT customer_id AS company_id FROM order_list  
                  WHERE created_time >= @lastDate AND customer_id > 0
                ),
                dedup_company_ids AS (
                  SELECT DISTINCT company_id FROM raw_company_ids
                )
                SELECT
                  b.id,
                  b.name_fs
                FROM
                  dedup_company_ids a
                  JOIN ent_company b ON a.company_id = b.id; 
",
                 new
                 {
                     lastDate
                 });


            foreach (var item in sql_query_res)
            {
                //Order专属公司名称
                var order_cache_company_name_key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetCompanyName:{item.id}";
                // A null company name is stored as "-", so the cached value is never null.
                _memoryCache.Set(order_cache_company_name_key, item.fs_name ?? "-");
            }


            // Every row of cfg_warehouse is read, and each one yields four entries keyed by
            // warehouse id: code, name, English name and country code.
            var whsql_query_res = await _fsql.Ado.QueryAsync<(long WarehouseId, string warehouseCode, string warehouseName, string warehouseCountryCode, string warehouseNameEn)>(
                          $@"
                SELECT id WarehouseId, code WarehouseCode ,name warehouseName ,country_code ,name_en warehouseNameEn from  public.cfg_warehouse");

            foreach (var item in whsql_query_res)
            {
                var warehouse_cach_code_key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseCode:{item.WarehouseId}";
                _memoryCache.Set(warehouse_cach_code_key, item.warehouseCode ?? "-");

                var warehouse_cach_name_key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseName:{item.WarehouseId}";
                _memoryCache.Set(warehouse_cach_name_key, item.warehouseName ?? "-");

                var warehouse_cach_name_key_en = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseNameEn:{item.WarehouseId}";
                _memoryCache.Set(warehouse_cach_name_key_en, item.warehouseNameEn ?? "-");


                var warehouse_cach_country_code_key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseCountryCode:{item.WarehouseId}";
                _memoryCache.Set(warehouse_cach_country_code_key, item.warehouseCountryCode ?? "-");
            }

            // Only grids with is_delete 'f' are cached, so a grid deleted since an earlier build
            // keeps its old entry until that entry is evicted.
            var gridsql_query_res = await _fsql.Ado.QueryAsync<(long id, string code)>(
                          $@"SELECT id,code from wms.warehouse_grid where  is_delete='f';");

            foreach (var item in gridsql_query_res)
            {
                var warehouse_grid_cach_code_key = $"OMS:MemoryCache:RALVAVEXUserBaseRepository:GetWarehouseGridCode:{item.id}";
                _memoryCache.Set(warehouse_grid_cach_code_key, item.code ?? "-");
            }





        }

        /// <summary>
        /// 获取用户权限编码
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public async Task<IList<string>> GetUserPermissionCodeAsync(long uid)
        {
            // Returns the codes of the user's non-deleted permission rows; uid is bound as a
            // parameter.
            string sql = " select  code from public.auth_user_permission where uid=@uid and is_delete='f'";
            return await _fsql.Ado.QueryAsync<string>(sql, new { uid });
        }


    }
}
