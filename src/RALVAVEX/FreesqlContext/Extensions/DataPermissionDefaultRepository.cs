/*
 * Keeps a per-user permission table for one business entity type, where each row lets one user see
 * one business record until its end time. The static constructor runs once for each closed generic
 * type and resolves, for all its instances, the permission table's metadata, an optional group
 * summary table and the data permission type number from configuration. Inserts and deletes change
 * the per-user rows and then call SaveGroupPermissionAsync, which rebuilds one aggregated summary
 * row per business id. Inserts also add rows for users who took over data from a granted user, and
 * GetPermissionListByBusinessIdAsync reads rows back with organization, company and user names
 * joined in.
 */
using FreeSql;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RALVAVEX.Core.Infrastructure;
using RALVAVEX.DTO.ApiResponse;
using RALVAVEX.DTO.Models;
using RALVAVEX.Permission.DataPermission;
using RALVAVEX.Permission.Models;
using RALVAVEX.Utility;
using RALVAVEX.Web.Core.Permission;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RALVAVEX.FreesqlContext.Extensions
{
    /// <summary>
    /// 权限通用数据仓储类
    /// </summary> 
    public abstract class DataPermissionDefaultRepository<TEntity, TKey, TPermissionEntity, TPermissionKey> : RALVAVEXBaseRepository<TEntity, TKey> where TEntity : class where TPermissionEntity : DataPermissionBaseEntity, new()
    {
        static DataPermissionDefaultRepository()
        {
            // -1 means no configuration entry matched this table, and it stays that way unless the
            // lookup below finds one.
            CurrentTableDataPermission = -1;
            _configuration = EngineContext.Current.Resolve<IConfiguration>()!;
            var t = typeof(TPermissionEntity);
            //权限表
            _permissionInfo = PermissionHelper.GetEntityTypeInfo(t);
            //用户分组表
            var gm = (DataPermissionGroupMappingAttribute?)Attribute.GetCustomAttribute(t, typeof(DataPermissionGroupMappingAttribute));
            // The group table is optional; without the attribute _groupPermissionInfo stays null
            // and SaveGroupPermissionAsync returns at once.
            if (gm != null)
                _groupPermissionInfo = PermissionHelper.GetEntityTypeInfo(gm.MappingType, false);

            //当前配置哪种数据权限
            var datahandover = _configuration.GetValue<string>("CMS:UserDataHandover:Config");
            if (datahandover == null)
                throw new Exception("DataPermissionDefaultRepository未配置CMS:UserDataHandover:Config");
            // The setting is a JSON object mapping integer permission types to lists of table
            // names, for example {"2":["public.order_permission"]}.
            var permissionConfigs = JsonConvert.DeserializeObject<Dictionary<int, List<string>>>(datahandover);
            if (permissionConfigs == null)
                throw new Exception("DataPermissionDefaultRepository CMS:UserDataHandover:Config配置有误");

            // An entry matches when one of its names ends with this table's name, so
            // "public.order_permission" matches TableName "order_permission"; the first match in
            // dictionary order wins.
            var p = permissionConfigs.FirstOrDefault(a => a.Value.Any(x => x.EndsWith(_permissionInfo.TableName)));
            // With no match FirstOrDefault yields a default pair whose Key is 0 and Value null, so
            // the null check is what keeps the type at -1.
            if (p.Key > -1 && p.Value != null && p.Value.Any())
            {
                CurrentTableDataPermission = p.Key;
            }
        }
        public DataPermissionDefaultRepository(IFreeSql fsql, UnitOfWorkManager uowManger) : base(fsql, uowManger)
        {
            _permissionService = EngineContext.Current.Resolve<IOHLPermissionService>()!;
            _configuration = EngineContext.Current.Resolve<IConfiguration>()!;
            _fsql = fsql;
        }

        private readonly IOHLPermissionService _permissionService;
        private readonly IFreeSql _fsql;
        private static IConfiguration _configuration;

        /// <summary>
        /// Used as text in the handover query; at -1 only handover records with a null types column
        /// apply.
        /// </summary>
        private static int CurrentTableDataPermission;

        /// <summary>
        /// 表权限信息
        /// </summary>
        static PermissionHelper.PermissionTabelInfo _permissionInfo { get; set; }

        /// <summary>
        /// 分组表权限信息
        /// </summary>
        static PermissionHelper.PermissionTabelInfo? _groupPermissionInfo { get; set; }

        /// <summary>
        /// 表添加权限值/修改，状态异常守
        /// </summary>
        /// <param name="uid">用户ID</param>
        /// <param name="businessId">业务ID</param>
        /// <returns></returns>
        public async Task<bool> InsertPermissionAsync(TPermissionKey businessId, params long[] uid)
        {
            //去除重复uid
            uid = uid.Where(c => c > 0).Distinct().ToArray();
            // Zero, negative and repeated ids are dropped, e.g. (0, 5, 5, 7) becomes [5, 7];
            // nothing left means false without a database call.
            if (uid.Length == 0) return false;
            // Position and company stay 0 here, so the other overload takes both from each user's
            // own record.
            var userinfos = uid.Select(c => new PermissionUserInfo { Uid = c }).ToArray();
            return await InsertPermissionAsync(businessId, userinfos);
        }

        /// <summary>
        /// 表添加权限值，修改，状态异常守
        /// </summary>
        /// <param name="uidInfos">用户ID</param>
        /// <param name="businessId">业务ID</param>
        /// <returns></returns>
        public async Task<bool> InsertPermissionAsync(TPermissionKey businessId, params PermissionUserInfo[] uidInfos)
        {
            var permissionList = new List<TPermissionEntity>();
            // Null or empty input returns false before any lookup.
            if (uidInfos is null || uidInfos.Length == 0) return false;
            uidInfos = uidInfos.Distinct().ToArray();
            if (uidInfos.Length == 0) return false;
            // The current user is written as CreatedBy on every row and as created_by on a new
            // summary row.
            var currUserId = _permissionService.GetCurrUserId();

            var model = new TPermissionEntity { CreatedBy = currUserId };
            // The business key is set once through the reflected key property; each user's row is
            // built from a Clone of this template.
            _permissionInfo.FieldProInfo.SetValue(model, businessId);
            //新增加数据查询转交用户
            var userids = uidInfos.Select(c => c.Uid).Distinct().ToArray();
            // Users are looked up once for all distinct ids instead of per loop pass.
            var users = await GetUserListAsync(userids);
            foreach (var item in uidInfos)
            {
                var addp = (TPermissionEntity)model.Clone();
                addp.Auid = item.Uid;
                var userinfo = users.FirstOrDefault(c => c.Auid == item.Uid);
                // An unknown user is logged and skipped, so neither a direct row nor handover rows
                // are built for them.
                if (userinfo is null)
                {
                    Log.Fatal($"保存权限数据失败 InsertPermissionAsync {_permissionInfo.TableName} 当前用户不存在 {item.Uid}");
                    Console.WriteLine($"uid {item.Uid} 不存在");
                    continue;
                }
                // An explicit position or company above zero wins; otherwise the user's own is
                // used, e.g. UPositionId 0 and PositionCategory 4 gives 4, and a null CompanyId
                // gives 0.
                addp.UPositionId = item.UPositionId > 0 ? item.UPositionId : userinfo.PositionCategory;
                addp.Auid = userinfo.Auid;
                addp.UCompanyId = item.UCompanyId <= 0 ? userinfo.CompanyId ?? 0 : item.UCompanyId;
                addp.UDepartmentId = userinfo.DepartmentId ?? 0;
                addp.UGroupId = userinfo.GroupId ?? 0;
                // Direct grants get a fixed far-future end, while handover rows carry the end of
                // their handover record.
                addp.AuthEnd = new DateTime(2099, 1, 1);
                permissionList.Add(addp);

                // Called after addp is filled so handover rows share its business key and creator.
                var inr = await BuildUserDataHandoverPermissionAsync(addp);
                if (inr.Count > 0)
                    permissionList.AddRange(inr);
            }
            try
            {
                // All direct and handover rows go in one insert before the summary is rebuilt; an
                // exception from either step is logged and reported as false.
                var n = await _fsql.Insert<TPermissionEntity>(permissionList).ExecuteAffrowsAsync();
                //保存分组权限
                await SaveGroupPermissionAsync(businessId, currUserId);
                Log.ForContext("uidInfos", uidInfos, true).Information($"增加数据权增加行数{n} {_permissionInfo.TableName} {string.Join(',', permissionList.Select(a => a.Auid))} 创建人{currUserId}");
                return true;
            }
            catch (Exception e)
            {
                Log.Fatal(e, "保存权限数据异常," + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 保存分组权限
        /// </summary>
        /// <param name="businessId"></param>
        /// <param name="uesrId"></param>
        /// <returns></returns>
        private async Task SaveGroupPermissionAsync(TPermissionKey businessId, long uesrId)
        {
            // Nothing to maintain when the entity has no group mapping.
            if (_groupPermissionInfo == null)
                return;
            //清理垃圾数据
            var ids = await _fsql.Ado.QueryAsync<long>($"select  id from {_groupPermissionInfo.TableName} where {_groupPermissionInfo.FieldName} =@businessId and is_delete=false;", new { businessId });
            // CTE a aggregates every unexpired row of this business id into one row of distinct
            // company, department, group, position and user id arrays.
            StringBuilder sb = new($@"
        with a as (
        SELECT {_permissionInfo.FieldName} new_rel_id, array_agg(DISTINCT u_company_id) AS new_u_company_ids,
        array_agg(DISTINCT u_department_id) AS new_u_department_ids,
        array_agg(DISTINCT u_group_id) AS new_u_group_ids,
        array_agg(DISTINCT u_position_id) AS new_u_position_ids,
        array_agg(DISTINCT auid) AS new_auid_ids
        FROM {_permissionInfo.TableName}
        WHERE auth_end >= now() and {_permissionInfo.FieldName}=@businessId
        GROUP BY {_permissionInfo.FieldName}
        )");
            // Existing summary rows take the update path; none takes the insert path.
            if (ids.Count > 0)
            {
                // Left joining a to a one-row dummy makes the update run even when a is empty, so
                // after the last user is removed the arrays become null instead of keeping old
                // ids.
                sb.AppendLine($@"
            update  {_groupPermissionInfo.TableName} set auth_company_ids=a.new_u_company_ids,auth_dept_ids=a.new_u_department_ids,
            auth_group_ids=a.new_u_group_ids,auth_position_ids=a.new_u_position_ids,auth_auid_ids=a.new_auid_ids,updated_time=now()
             from (select 1) b left join a on true where {_groupPermissionInfo.FieldName}=@businessId;");
                //这里优化合并数据，合并1行，这个只有可能数据库已出现多行情况，那么保存自动合并数据
                if (ids.Count > 1)
                {
                    // Keeps the first returned id and deletes the rest, e.g. ids [10, 11, 12]
                    // deletes 11 and 12, before the update touches the one row left.
                    await _fsql.Ado.ExecuteNonQueryAsync($" delete from {_groupPermissionInfo.TableName} where id in ({string.Join(',', ids.Skip(1))});");
                }
                await _fsql.Ado.ExecuteNonQueryAsync(sb.ToString(), new { businessId });
                return;
            }
            // When a has no rows the insert adds nothing, so no summary row exists for a business
            // id without unexpired grants.
            sb.AppendLine($@" insert into {_groupPermissionInfo.TableName}  ({_groupPermissionInfo.FieldName},auth_company_ids,auth_dept_ids,auth_group_ids,auth_position_ids,auth_auid_ids,
is_delete,created_by,created_time,updated_time)
 SELECT new_rel_id,new_u_company_ids,new_u_department_ids,new_u_group_ids,new_u_position_ids,new_auid_ids,'f',{uesrId},now(),now() from  a ");
            await _fsql.Ado.ExecuteNonQueryAsync(sb.ToString(), new { businessId });
        }


        /// <summary>
        /// 添加客户权限
        /// </summary>
        /// <returns></returns>
        public async Task<bool> InsertCustomerPermissionAsync(TPermissionEntity model)
        {
            try
            {
                // Only the end time is set here; the caller fills every other field, and no
                // handover rows or summary rebuild follow.
                model.AuthEnd = new DateTime(2099, 1, 1);
                await _fsql.Insert<TPermissionEntity>(model).ExecuteAffrowsAsync();
                return true;
            }
            catch (Exception e)
            {
                Log.Fatal(e, "保存权限数据异常," + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 构建用户离职转交权限
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private async Task<List<TPermissionEntity>> BuildUserDataHandoverPermissionAsync(TPermissionEntity model)
        {
            var r = new List<TPermissionEntity>();

            // Matches handover records of the granted user that are active now and whose
            // comma-separated types contain this table's type or are null; types "1,3" with type 3
            // matches.
            var ins = await _fsql.Ado.QueryAsync<DarAuthUserTimeResponse>($"select distinct new_auid auid,auth_end authend from  user_data_handover where auid={model.Auid} and is_delete='f' and now() >= auth_start and auth_end>=now()  and (string_to_array(types,',')  @> array['{CurrentTableDataPermission}'] or types is null )");

            if (ins.Count == 0) return r;
            var ids = ins.Select(c => c.Auid).Distinct().ToArray();

            // Receivers not returned by GetNotLeaveOfficeUsersAsync are skipped in the loop below.
            var us = await GetNotLeaveOfficeUsersAsync(ids);
            foreach (var item in ins)
            {
                var temp = us.FirstOrDefault(c => c.Auid == item.Auid);
                if (temp is null) continue;
                var addp = (TPermissionEntity)model.Clone();
                addp.Id = 0;
                // The access ends when the handover record ends, not at the direct grant's end.
                addp.AuthEnd = item.AuthEnd;
                addp.UPositionId = temp.PositionCategory;
                addp.Auid = temp.Auid;
                addp.UCompanyId = temp.CompanyId ?? 0;
                addp.UDepartmentId = temp.DepartmentId ?? 0;
                addp.UGroupId = temp.GroupId ?? 0;
                addp.CreatedBy = _permissionService.GetCurrUserId();
                r.Add(addp);
            }
            return r;

        }



        /// <summary>
        /// 权限表删除权限值
        /// </summary>
        /// <param name="uids">用户id,多个标识为or</param>
        /// <param name="businessId">业务ID</param>
        /// <returns></returns>
        public async Task<bool> DeletePermissionAsync(TPermissionKey businessId, params long[] uids)
        {
            // Non-positive and repeated ids are removed; an empty result returns false without
            // touching the database.
            uids = uids.Where(c => c > 0).Distinct().ToArray();
            if (uids.Length == 0)
            { return false; }
            try
            {
                var currUserId = _permissionService.GetCurrUserId();
                // Rows are hard-deleted, then the summary row is rebuilt from what is left.
                var sql = $"delete from {_permissionInfo.TableName}   where auid in ({string.Join(",", uids)}) and {_permissionInfo.FieldName}=@businessId and is_delete='f'";
                var n = await _fsql.Ado.ExecuteNonQueryAsync(sql, new { businessId });
                // The summary is rebuilt even when no row was deleted.
                await SaveGroupPermissionAsync(businessId, currUserId);
                // True only when at least one row was removed.
                return n > 0;
            }
            catch (Exception e)
            {
                Log.Fatal(e, "保存权限数据异常," + e.Message);
                return false;
            }
        }

        // 优化查询权限数据
        public async Task<List<UserDataPermissionInfoResponse>> GetPermissionListByBusinessIdAsync(params TPermissionKey[] businessIds)
        {
            // Null or empty input returns an empty list without a query.
            if (businessIds == null || businessIds.Length == 0)
            {
                return new List<UserDataPermissionInfoResponse>(); // 返回空列表
            }
            // Only rows not deleted and not expired are read; DISTINCT folds identical result
            // rows, and the left joins keep rows whose organization, company or user is missing,
            // with null names.
            string sql = $@" with a as (
                        	SELECT * from {_permissionInfo.TableName} a where   a.{_permissionInfo.FieldName} in @businessIds and a.is_delete = 'f'  and a.auth_end>=now()
                                order by a.auid
                           )
                        SELECT DISTINCT  a.{_permissionInfo.FieldName} ""BusinessId"",
                        a.auid ""Uid"",
                        a.u_group_id ""GroupId"",
                        a.u_department_id ""DeptId"",
                        a.u_company_id ""CompanyId"",
                        a.u_position_id ""PositionId"",
                        e.position_category ""PositionCategory"",
                        b.name_cn ""GroupName"",
                        c.name_cn  ""DeptName"",
                        d.name_fs  ""CompanyName"" ,
                        e.username ""UserNameCn"",
                        e.name_en ""UserNameEn"",
                        a.created_time ""CreateTime""
                        from   a
                        LEFT JOIN ""public"".auth_organize b on a.u_group_id = b.id  and b.is_delete = 'f'
                        LEFT JOIN ""public"".auth_organize c on a.u_department_id = c.id  and c.is_delete = 'f'
                        LEFT JOIN ""public"".ent_company d on a.u_company_id = d.id  and d.is_delete = 'f'
                        left join ""public"".admin_user e on a.auid = e.uid and e.is_delete = 'f'

";
            // The quoted aliases match the response's property names, and businessIds is bound as
            // one parameter for the in list.
            return await _fsql.Ado.QueryAsync<UserDataPermissionInfoResponse>(sql, new { businessIds });
        }


        /// <summary>
        /// UPositionId and UCompanyId override the user's own values only when above zero.
        /// </summary>
        public class PermissionUserInfo
        {
            public long Uid { get; set; }

            public long UPositionId { get; set; }

            public long UCompanyId { get; set; }
        }


    }
}
