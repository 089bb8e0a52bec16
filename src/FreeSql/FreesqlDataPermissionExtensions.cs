/*
 * Builds row-level data-permission SQL for FreeSql queries and attaches it as a join or a where
 * clause. A lambda that selects one column supplies the table alias and the field to filter on.
 * GetOrginData turns that lambda into a mapping: for "DS:" codes it is a direct scope on that
 * column; for other codes it is a link to a permission table, found through attributes and cached
 * per entity type. GetDataAccessSql then loads the current user's permission data through the HTTP
 * request and the permission service, and produces either an IN list from the scope ids or a
 * level-based subquery or group-table join. WhereDataPermission attaches that result to an
 * ISelect, BulidToSqlAndParams returns it as text, and SaveGroupPermissionAsync refreshes the
 * aggregated group table those joins read.
 */
using FreeSql.DataAnnotations;
using FreeSql;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using RALVAVEX.Core.Infrastructure;
using RALVAVEX.DTO.Models;
using RALVAVEX.Utility;
using RALVAVEX.Web.Core;
using RALVAVEX.Web.Core.Permission;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using RALVAVEX.Permission.DataPermission;
using RALVAVEX.FreesqlContext;

namespace FreeSql
{
    public static partial class FreesqlDataPermissionExtensions
    {
        /// <summary>
        /// Caches table mappings keyed by the CLR type the selected member is read from, so
        /// attribute reflection runs once per entity type. Only mappings for non-"DS:" codes or the
        /// default code are stored here. On a hit, a clone is taken and this call's column details
        /// are written onto the clone.
        /// </summary>
        private static ConcurrentDictionary<System.Type, DataPermissionMappingResponse> _mappingDict = new ConcurrentDictionary<System.Type, DataPermissionMappingResponse>();

        /// <summary>
        ///  仓库权限code
        /// </summary>
        public const string WarehousePermissionCode = "DS:WAREHOUSE";

        /// <summary>
        /// 港口权限code
        /// </summary>
        public const string PortPermissionCode = "DS:PORT";

        /// <summary>
        /// Used when the caller passes a blank code. Although it starts with "DS:", GetOrginData
        /// handles it like a non-"DS:" code and resolves a permission table through attributes
        /// instead of a scope list.
        /// </summary>
        public const string DefaultPermissionCode = "DS:DefaultPermissionCode";


        #region BulidToSqlAndParams

       /// <summary>
       /// Returns the filter as raw text for callers that compose their own SQL. Item1 is the
       /// fragment and Item3 the parameters, which these builders always leave null. Item2 is 2 for
       /// a plain condition from the scope list, or 1 for a permission-table fragment whose shape
       /// follows appendType: join text for InnerJoin and for group tables, a condition for In and
       /// Exists. Null means no filter applies. No level, position or user-position limits can be
       /// passed through these overloads.
       /// </summary>
       static public Tuple<string, int, Dictionary<string, object>?> BulidToSqlAndParams<T, Type>(string permissionCode, Expression<Func<T, Type>> exp, long? premissionUid = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
           PermissionGroupType groupType = PermissionGroupType.自动,
           [CallerMemberName] string methodName = "",
           [CallerFilePath] string callerFilePath = "")
        {
            // A null exp or a body that is not a bare member access yields null here, and
            // GetOrginData then throws. For example, an int property returned through
            // Expression<Func<T, object>> is wrapped in a conversion node and fails this cast.
            var tempInfo = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);

            return FreesqlDataPermissionExtensions.GetDataAccessSql2(tempInfo, premissionUid, appendType: appendType, groupType: groupType);
        }
        /// <summary>
        /// The member may come from either lambda parameter, and the parameter name becomes the
        /// alias in the SQL. For example, (a, b) =&gt; b.SomeId produces a condition on
        /// "b.&lt;column&gt;".
        /// </summary>
        static public Tuple<string, int, Dictionary<string, object>?> BulidToSqlAndParams<T,T1, Type>(string permissionCode, Expression<Func<T,T1, Type>> exp, long? premissionUid = null,
            SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
            PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "")
        {
            var tempInfo = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);

            return FreesqlDataPermissionExtensions.GetDataAccessSql2(tempInfo, premissionUid, appendType: appendType, groupType: groupType);
        }
        /// <summary>
        /// The three- and four-parameter forms follow the same path; only the lambda arity differs.
        /// </summary>
        static public Tuple<string, int, Dictionary<string, object>?> BulidToSqlAndParams<T, T1, T2, Type>(string permissionCode, Expression<Func<T, T1, T2, Type>> exp, long? premissionUid = null,
         SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
         PermissionGroupType groupType = PermissionGroupType.自动,
         [CallerMemberName] string methodName = "",
         [CallerFilePath] string callerFilePath = "")
        {
            var tempInfo = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);

            return FreesqlDataPermissionExtensions.GetDataAccessSql2(tempInfo, premissionUid, appendType: appendType, groupType: groupType);
        }
        static public Tuple<string, int, Dictionary<string, object>?> BulidToSqlAndParams<T, T1, T2, T3, Type>(string permissionCode, Expression<Func<T, T1, T2, T3, Type>> exp, long? premissionUid = null,
         SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
         PermissionGroupType groupType = PermissionGroupType.自动,
         [CallerMemberName] string methodName = "",
         [CallerFilePath] string callerFilePath = "")
        {
            var tempInfo = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);

            return FreesqlDataPermissionExtensions.GetDataAccessSql2(tempInfo, premissionUid, appendType: appendType, groupType: groupType);
        }

        #endregion

        #region GetDataAccessSql

        /// <summary>
        /// Resolves the user and picks the builder: data-range mappings get a plain condition on
        /// the origin column, and everything else goes to the permission-table builder. Item4
        /// carries the append style actually used, which the group-table path forces to InnerJoin.
        /// Any exception, including a non-numeric id in a numeric scope list, is logged at fatal
        /// level and rethrown by the bare throw, which keeps the original stack trace.
        /// </summary>
        static private Tuple<string, int, Dictionary<string, object>?, SqlAppendEnum> GetDataAccessSql(DataPermissionMappingResponse mapping, long? premissionUid, DataPermissionLevelEnum? currLevel = null, int? positionId = null, List<UserPositionDataPermission> userPosition = null, SqlAppendEnum appendType = SqlAppendEnum.InnerJoin, PermissionGroupType groupType = PermissionGroupType.自动)
        {
            AuthUser userInfo = null;
            try
            {
                userInfo = GetAuthUserInfo(premissionUid);
                // Null covers an exempted request, a non-PC login and a failed lookup alike;
                // callers treat it as "leave the query unfiltered".
                if (userInfo is null)
                {
                    return null;
                }

                // The scope builder returns no append style, so the caller's appendType is copied
                // into Item4. Because that result's Item2 is 2, WhereDataPermission still applies
                // it through Where.
                if (mapping.PermissionType == DataPermissionTypeEnum.数据范围)
                {
                    var result = GetWarehouseDataAccessSql(mapping, userInfo);

                    return new Tuple<string, int, Dictionary<string, object>?, SqlAppendEnum>(result.Item1, result.Item2, result.Item3, appendType);
                }

                return GetTableAccessSql(mapping, userInfo, currLevel, positionId, userPosition, appendType,
                    groupType);
            }
            catch (Exception e)
            {
                Log.Logger.Fatal(e, "应用数据权限异常.");
                throw;
            }
        }


        /// <summary>
        /// Drops the append style from the four-item result for BulidToSqlAndParams, passing a null
        /// result through unchanged.
        /// </summary>
        static private Tuple<string, int, Dictionary<string, object>?> GetDataAccessSql2(DataPermissionMappingResponse mapping, long? premissionUid, DataPermissionLevelEnum? currLevel = null, int? positionId = null, List<UserPositionDataPermission> userPosition = null, SqlAppendEnum appendType = SqlAppendEnum.InnerJoin, PermissionGroupType groupType = PermissionGroupType.自动)
        {
            var result = GetDataAccessSql(mapping, premissionUid, currLevel, positionId, userPosition, appendType, groupType);
            if (result is null)
            {
                return null;
            }
            return new Tuple<string, int, Dictionary<string, object>?>(result.Item1, result.Item2, result.Item3);
        }


        /// <summary>
        /// Works out whose permissions apply, and throws when there is no current HTTP request,
        /// since the header and the identity are both read from it. An explicit premissionUid
        /// replaces the logged-in user's id and skips the user-type check, but the header check
        /// still runs first. The user is always loaded as a PC platform user through the permission
        /// service, and every failed step returns null.
        /// </summary>
        static private AuthUser GetAuthUserInfo(long? premissionUid)
        {
            // Services are resolved from EngineContext on every call rather than held in fields.
            var accessor = EngineContext.Current.Resolve<IHttpContextAccessor>();
            if (accessor == null || accessor.HttpContext is null || accessor.HttpContext.Request is null)
            {
                throw new System.Exception("未获取到当前请求 IHttpContextAccessor");
            }
            var fromBaseCreateJob = accessor.HttpContext.Request.Headers["RALVAVEXBaseClient"];
            // A request whose RALVAVEXBaseClient header holds any value other than "0", and whose
            // identity is not authenticated, gets no user and therefore no data filter. An absent
            // or empty header, the value "0", or an authenticated identity continues to the checks
            // below.
            if (!StringValues.IsNullOrEmpty(fromBaseCreateJob) && !fromBaseCreateJob.Equals("0") && accessor.HttpContext.User.Identity?.IsAuthenticated != true) return null;
            // Without an explicit id, the id comes from the identity's claims; a result of 0 is
            // treated as "no logged-in user".
            var userId = premissionUid.HasValue ? premissionUid.Value : accessor.HttpContext.User.Identity.GetUserId<long>();
            if (userId == 0)
            {
                Log.Logger.Error("应用数据权限异常.原因:没有找到当前登录人Id. ");
                return null;
            }

            LoginUserTypeEnum userType = (LoginUserTypeEnum)accessor.HttpContext.User.Identity
                        .GetClaimValue<int>("UserType");
            // Without an explicit id, only PC platform users are filtered; other login types get
            // null, and their queries stay unfiltered.
            if (!premissionUid.HasValue && userType != LoginUserTypeEnum.Pc平台用户)
            {
                return null;
            }


            var permissionService = EngineContext.Current.Resolve<IOHLPermissionService>();
            if (permissionService is null)
            {
                Log.Logger.Error("应用数据权限异常.原因:没有找到IDataPermissionService实例");
                return null;
            }
            // GetAwaiter().GetResult() blocks the calling thread until the lookup finishes, and
            // rethrows a failure directly rather than wrapped in an AggregateException.
            var userInfo = permissionService.GetCurrentUserInfoAsync(userId, LoginUserTypeEnum.Pc平台用户)
                .GetAwaiter().GetResult();

            if (userInfo is null)
            {
                Log.Logger.Error("应用数据权限异常.原因:获取当前用户数据权限信息为空 ");
                return null;
            }

            return userInfo;

        }



        /// <summary>
        /// 获取数据权限信息.warehouse 专门用来处理仓库权限
        /// </summary>
        /// <param name="mapping"></param>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        static private Tuple<string, int, Dictionary<string, object>?> GetWarehouseDataAccessSql(DataPermissionMappingResponse mapping, AuthUser userInfo)
        {
            // Picks the scope entry whose Code matches the mapping's code regardless of case, so
            // "ds:warehouse" matches "DS:WAREHOUSE". With no matching entry, customIds stays null
            // and falls into the empty case below.
            var tempInfo =
                userInfo.DataPermissionScopeList.FirstOrDefault(c =>
                    mapping.PermissionCode.Equals(c.Code, StringComparison.OrdinalIgnoreCase));
            string resultSql = string.Empty;
            string customIds = tempInfo?.CustomIds;
            // The value 2 marks the result as a plain condition; WhereDataPermission joins only
            // when Item2 is 1, so this result always goes through Where.
            int mappingType = 2;
            string originTableAlias = mapping.OriginTableAlias;
            string originField = mapping.OriginField;
            // No allowed ids means no rows: " 1=0 " is false for every row, so the query is
            // restricted rather than left unfiltered.
            if (string.IsNullOrWhiteSpace(customIds?.Trim()))
            {
                Log.Logger.Error("应用数据权限异常-单表过滤.原因:customIds为空. ");
                resultSql = " 1=0 ";
                return new Tuple<string, int, Dictionary<string, object>?>(resultSql, mappingType, null);
            }


            // Entries that are empty after trimming are dropped, so "12,,15," leaves the two
            // entries 12 and 15.
            var customIdList = customIds.Split(',').Where(r => !string.IsNullOrEmpty(r.Trim()));
            // OriginFieldDBType is the DbType text from the column's ColumnAttribute, so it must
            // equal one of these labels exactly, in lower case, to be treated as numeric. Any
            // other text, including null, takes the quoted branch.
            switch (mapping.OriginFieldDBType)
            {
                case "int2":
                case "int4":
                case "int8":
                case "float4":
                case "float8":
                    // Each entry is parsed with Convert.ToInt64, which accepts surrounding spaces;
                    // a non-numeric entry throws FormatException. For example, "12, 15" with alias
                    // a and column wh_id gives " a.wh_id in(12,15) ".
                    var customIdListTemp = customIdList.Select(r => Convert.ToInt64(r)).ToList();
                    // A value such as ",," passes the blank check above but leaves no entries, so
                    // it also ends in " 1=0 ".
                    if (customIdListTemp?.Count > 0)
                    {

                        resultSql = $" {originTableAlias}.{originField} in({string.Join(',', customIdListTemp)}) ";
                    }
                    else
                    {
                        resultSql = " 1=0 ";
                    }

                    break;
                default:
                    var customIdListTemp2 = customIdList.ToList();
                    if (customIdListTemp2?.Count > 0)
                    {
                        // Each value becomes a SQL string literal with its single quotes doubled,
                        // so ab'c is written as 'ab''c'.
                        customIdListTemp2 = customIdListTemp2.Select(r => $"'{r.Replace("'", "''")}'").ToList();
                        resultSql = $" {originTableAlias}.{originField} in({string.Join(',', customIdListTemp2)}) ";
                    }
                    else
                    {
                        resultSql = " 1=0 ";
                    }
                    break;
            }
            if (string.IsNullOrWhiteSpace(resultSql))
            {
                return null;
            }




            return new Tuple<string, int, Dictionary<string, object>?>(resultSql, mappingType, null);

        }


        /// <summary>
        /// Builds the level-based filter against the permission table. GetUserLevel returns a first
        /// level (perLevel), a second level (positionLevel) and a custom id list. The condition
        /// compares user columns (auid, group, department, company, position) in the permission
        /// table, or their array counterparts in the group table. The condition is then wrapped as
        /// a join, an IN subquery or an EXISTS, and Item2 is 1 on every non-null path.
        /// </summary>
        static private Tuple<string, int, Dictionary<string, object>?, SqlAppendEnum> GetTableAccessSql(
           DataPermissionMappingResponse mapping,
           AuthUser userInfo, DataPermissionLevelEnum? currLevel, int? positionId, List<UserPositionDataPermission> userPosition, SqlAppendEnum appendType, PermissionGroupType groupType = PermissionGroupType.自动)
        {
            var levels = GetUserLevel(mapping, userInfo, currLevel);
            DataPermissionLevelEnum? perLevel = levels.perLevel;
            DataPermissionLevelEnum? positionLevel = levels.positionLevel;
            string pCustomIds = levels.customIds;
            // Returns null, leaving the query unfiltered, when both levels are null or the first
            // level is 全部权限. A second level of 全部权限 does not stop here; it simply maps to no
            // column in GetFieldData.
            if ((perLevel == null && positionLevel == null) || perLevel == DataPermissionLevelEnum.全部权限) return null;

            bool isGroup = false;
            // These defaults name the permission table's plain columns. "dard" is also the alias
            // the InnerJoin subquery uses.
            string fieldPositonIdName = "u_position_id";
            string fieldAuidName = "auid";
            string resultSql = string.Empty;
            string resultSql2 = string.Empty;
            string resultSql3 = string.Empty;
            string destGroupTableName = mapping.DestGroupTableName;
            string destGroupTableAsName = "dard";
            // A mapped group table switches to the group path by default. groupType then overrides
            // that choice: 原表 forces the permission table, and 强制Group表 forces the group path.
            if ((!mapping.DestGroupTableName.IsEmpty()))
            {
                isGroup = true;
            }
            if (groupType == PermissionGroupType.原表)
            {
                isGroup = false;
            }
            if (groupType == PermissionGroupType.强制Group表)
            {
                isGroup = true;
            }

            // On the group path the column names switch to their array counterparts. The alias
            // becomes the part after the dot of a schema-qualified name, so "public.order_auth"
            // gives "order_auth", with "dard" used when that part is blank. An unqualified name is
            // used as its own alias.
            if (isGroup)
            {
                fieldPositonIdName = "auth_position_ids";
                fieldAuidName = "auth_auid_ids";


                if (destGroupTableName.Contains("."))
                {
                    destGroupTableAsName = destGroupTableName.Split('.')[1];
                    if (string.IsNullOrWhiteSpace(destGroupTableAsName))
                    {
                        destGroupTableAsName = "dard";
                    }
                }
                else
                {
                    destGroupTableAsName = destGroupTableName;
                }
            }



            // Each level maps to one column and the user's id for it; a missing level gives an
            // empty column name and -1.
            var datePermData = GetFieldData(perLevel, userInfo, isGroup);
            var currPositionInfo = GetFieldData(positionLevel, userInfo, isGroup);

            List<long> idList = new List<long>();

            // Custom ids are used only when a second level exists. Entries that fail to parse are
            // skipped, so "7, x,8" becomes [7, 8].
            if (positionLevel.HasValue && !string.IsNullOrWhiteSpace(pCustomIds))
            {
                idList = pCustomIds.Split(',').Select(s => { if (long.TryParse(s.Trim(), out var value)) { return (long?)value; } return null; }).Where(v => v.HasValue).Select(v => v.Value).ToList();

            }


            // When both levels use the same column, or there is no second column, the user's own
            // id is added to the custom ids in one list. Example: personal level, auid 42, custom
            // ids "7,8" gives " auid in(7,8,42) ", or "alias.auth_auid_ids &&
            // ARRAY[7,8,42]::int8[]" on the group path. With no custom ids it is " auid=42 ". In
            // PostgreSQL, && tests whether two arrays share any element.
            if (datePermData.fieldName == currPositionInfo.fieldName || currPositionInfo.fieldName.IsEmpty())
            {
                idList.Add(datePermData.fieldValue);
                idList = idList.Distinct().ToList();
                var ids = string.Join(',', idList);

                if (isGroup)
                {
                    resultSql = $"{destGroupTableAsName}.{datePermData.fieldName} && ARRAY[{ids}]::int8[]";
                }
                else
                {
                    // More than one id produces an IN list; a single id produces an equality test.
                    resultSql = idList.Count > 1 ? (" " + datePermData.fieldName + " in(" + ids + ") ") : $" {datePermData.fieldName}={idList.First()} ";
                }
            }
            else if (!currPositionInfo.fieldName.IsEmpty() && datePermData.fieldName != currPositionInfo.fieldName)
            {
                // The columns differ here: the user's own id goes on the first level's column and
                // the custom ids on the other, joined with OR. Example: department level with id 5
                // and personal custom ids "7,8" gives "( u_department_id=5  or auid in(7,8)  )".
                // With no first level, only the custom-id part is kept.
                idList = idList.Distinct().ToList();
                var ids = string.Join(',', idList);

                if (isGroup)
                {
                    resultSql = $"{destGroupTableAsName}.{datePermData.fieldName} && ARRAY[{datePermData.fieldValue}]::int8[] ";
                    resultSql2 = $"{destGroupTableAsName}.{currPositionInfo.fieldName} && ARRAY[{ids}]::int8[]";
                }
                else
                {
                    resultSql = $"{datePermData.fieldName}={datePermData.fieldValue} ";
                    resultSql2 = currPositionInfo.fieldName + " in(" + ids + ") ";
                }


                resultSql = datePermData.fieldName.IsEmpty() ? resultSql2 : $"( {resultSql} or {resultSql2} )";
            }



            // A position id narrows the result further with AND. For example, positionId 3 adds
            // "u_position_id=3", or an overlap test against auth_position_ids on the group path.
            if (positionId.HasValue)
            {
                string positionSql = isGroup ? $"{destGroupTableAsName}.{fieldPositonIdName}  && ARRAY[{positionId}]::int8[]" : $"{fieldPositonIdName}={positionId}";
                resultSql = $" ( {resultSql}  and  {positionSql} )";
            }

            //加上数据权限表设置的过滤（虽然添加的时候取出当前用户的岗位，但是数据权限修改后，需要通过岗位过滤）
            if (userPosition != null && userPosition.Any())
            {
                // Only positive position ids and auids count, each list without duplicates. When
                // both lists are present, both are ANDed on, so a row must match the auid list and
                // the position list.
                List<int> positionList =
                    userPosition.Where(r => r.PositionId > 0).Select(r => r.PositionId).Distinct().ToList();

                //获取用户过滤id，如果存在，那么就按用户id过滤
                List<long> auidList =
                    userPosition.Where(r => r.Auid > 0).Select(r => r.Auid).Distinct().ToList();

                if (auidList.Any())
                {
                    var auidListString = string.Join(",", auidList);
                    string auidListSql = isGroup
                        ? $" {destGroupTableAsName}.{fieldAuidName} && ARRAY[{auidListString}]::int8[]"
                        : $" {fieldAuidName} in ({auidListString})";
                    resultSql = resultSql + " and " + auidListSql;
                }
                if (positionList.Any())
                {
                    var positionListString = string.Join(",", positionList);
                    string positionListSql = isGroup
                        ? $"{destGroupTableAsName}.{fieldPositonIdName} && ARRAY[{positionListString}]::int8[]"
                        : $"{fieldPositonIdName} in ({string.Join(",", positionListString)})";
                    resultSql = resultSql + " and " + positionListSql;
                }

            }
            // The group path returns a join target without the JOIN keyword. Its ON clause carries
            // the link column, the level condition and is_delete=false. Item4 is InnerJoin
            // whatever appendType was, so callers always join this fragment.
            if (isGroup)
            {
                resultSql3 = $" {mapping.DestGroupTableName} {destGroupTableAsName} on {mapping.OriginTableAlias}.{mapping.OriginField}={destGroupTableAsName}.{mapping.DestGroupFieldName} and {resultSql} and {destGroupTableAsName}.is_delete=false  ";
                return new Tuple<string, int, Dictionary<string, object>?, SqlAppendEnum>(resultSql3, 1, null, SqlAppendEnum.InnerJoin);
            }
            else
            {
                // On the permission table, only rows whose auth_end has not passed count.
                // InnerJoin gives a DISTINCT subquery aliased dard, joined on the link field. In
                // gives a condition on the origin column, and Exists gives a correlated EXISTS
                // with LIMIT 1. Any appendType outside these three leaves the text empty.
                switch (appendType)
                {
                    case SqlAppendEnum.InnerJoin:
                        resultSql3 =
                            $"( select DISTINCT  {mapping.DestFieldName} from {mapping.DestTableName} where   ({resultSql})  and auth_end>=now()  ) dard on {mapping.OriginTableAlias}.{mapping.OriginField}=dard.{mapping.DestFieldName}";
                        break;
                    case SqlAppendEnum.In:
                        resultSql3 =
                            $" {mapping.OriginTableAlias}.{mapping.OriginField} in (select {mapping.DestFieldName} from {mapping.DestTableName} where   ({resultSql})  and auth_end>=now()  )";
                        break;
                    case SqlAppendEnum.Exists:
                        resultSql3 =
                            $" EXISTS (select 1 from {mapping.DestTableName} where {mapping.DestFieldName}={mapping.OriginTableAlias}.{mapping.OriginField} and ({resultSql})  and auth_end>=now() LIMIT 1 )";
                        break;

                }
                // Item4 repeats the requested appendType so the caller can tell a join fragment
                // from a condition.
                return new Tuple<string, int, Dictionary<string, object>?, SqlAppendEnum>(resultSql3, 1, null, appendType);
            }

        }


        /// <summary>
        /// Maps a level to the column that holds that kind of id and to the user's value for it.
        /// Each 区域 variant uses the same column as its plain counterpart. A null id becomes -1, and
        /// a null or unlisted level gives an empty column name with -1.
        /// </summary>
        static private (string fieldName, long fieldValue) GetFieldData(DataPermissionLevelEnum? level, AuthUser userInfo, bool isGroup)
        {
            string fieldName = string.Empty;
            long fieldValue = -1;
            var infoData = userInfo.DataPermissionUser;
            if (level.HasValue)
            {
                switch (level.Value)
                {
                    case DataPermissionLevelEnum.个人权限:
                    case DataPermissionLevelEnum.区域个人权限:
                        fieldName = isGroup ? "auth_auid_ids" : "auid";
                        fieldValue = infoData.Auid;
                        break;
                    case DataPermissionLevelEnum.组权限:
                    case DataPermissionLevelEnum.区域组权限:
                        fieldName = isGroup ? "auth_group_ids" : "u_group_id";
                        fieldValue = infoData.GroupId ?? -1;
                        break;
                    case DataPermissionLevelEnum.部门权限:
                    case DataPermissionLevelEnum.区域部门权限:
                        fieldName = isGroup ? "auth_dept_ids" : "u_department_id";
                        fieldValue = infoData.DepartmentId ?? -1;
                        break;
                    case DataPermissionLevelEnum.企业权限:
                    case DataPermissionLevelEnum.区域企业权限:
                        fieldName = isGroup ? "auth_company_ids" : "u_company_id";
                        fieldValue = infoData.CompanyId ?? -1;
                        break;
                }
            }

            return (fieldName, fieldValue);
        }


        #endregion
        #region 获取权限mapping数据
        /// <summary>
        /// Turns the selected member into a mapping. The member needs a ColumnAttribute, whose Name
        /// and DbType give the origin column. Codes starting with "DS:" in any case, other than the
        /// default code, return a data-range mapping at once and are never cached. Other codes find
        /// the permission table through DataPermissionMappingAttribute on the entity type and store
        /// the mapping in _mappingDict.
        /// </summary>
        static DataPermissionMappingResponse GetOrginData(MemberExpression entity, string permissionCode, string methodName, string callerFilePath)
        {
            if (entity is null)
            {
                throw new RALVAVEXException("表达式不能为空");
            }
            // A blank code falls back to the default code, which then takes the attribute path
            // below.
            if (string.IsNullOrWhiteSpace(permissionCode))
            {
                permissionCode = DefaultPermissionCode;
            }

            ColumnAttribute cloumnInfo = entity.Member.GetCustomAttribute<ColumnAttribute>();

            // For a => a.Col the member's Expression is the parameter a, so ToString gives "a". A
            // nested access such as a.B.Col would give "a.B".
            string originTableAlias = entity.Expression.ToString();
            var mapping = new DataPermissionMappingResponse()
            {
                PermissionCode = permissionCode,
                PermissionType = DataPermissionTypeEnum.数据范围,
                OriginField = cloumnInfo.Name,
                OriginTableAlias = originTableAlias,
                OriginFieldDBType = cloumnInfo.DbType
            };

            // ToUpper makes the prefix test case-insensitive, so "ds:port" also counts as a scope
            // code.
            if (!permissionCode.ToUpper().StartsWith("DS:") || permissionCode == DefaultPermissionCode)
            {
                // The cache key is the entity type alone; the tables come from that type's
                // attributes, so the permission code does not affect them. The clone then receives
                // this call's column, alias, DbType and code.
                if (_mappingDict.ContainsKey(entity.Expression.Type))
                {
                    var result = _mappingDict[entity.Expression.Type].Clone() as DataPermissionMappingResponse;

                    result.OriginField = cloumnInfo.Name;
                    result.OriginTableAlias = originTableAlias;
                    result.OriginFieldDBType = cloumnInfo.DbType;
                    result.PermissionCode = permissionCode;
                    return result;
                }
                mapping.PermissionType = DataPermissionTypeEnum.菜单功能;
                var mappingAttribute = entity.Expression.Type.GetCustomAttribute<DataPermissionMappingAttribute>();
                if (mappingAttribute is null)
                {
                    throw new RALVAVEXException("应用数据权限异常.原因:没有找到DataPermissionMappingAttribute配置");
                }

                // The mapped entity must derive directly from DataPermissionBaseEntity; a class
                // two levels below it fails this check.
                if (mappingAttribute.MappingType.BaseType != typeof(DataPermissionBaseEntity))
                {
                    throw new RALVAVEXException("应用数据权限异常.原因:数据权限扩展实体类型错误,必须继承DataPermissionBaseEntity");
                }
                // GetEntityTypeInfo supplies the permission table's name and its link field,
                // stored as DestTableName and DestFieldName.
                PermissionHelper.PermissionTabelInfo tabelInfo = PermissionHelper.GetEntityTypeInfo(mappingAttribute.MappingType);

                mapping.DestTableName = tabelInfo.TableName;
                mapping.DestFieldName = tabelInfo.FieldName;


                // A DataPermissionGroupMappingAttribute on the permission entity adds an
                // aggregated group table, which GetTableAccessSql uses by default.
                var groupAttribute = mappingAttribute.MappingType.GetCustomAttribute<DataPermissionGroupMappingAttribute>();
                if (groupAttribute is not null)
                {
                    var tabelInfo2 = PermissionHelper.GetEntityTypeInfo(groupAttribute.MappingType, false);
                    mapping.DestGroupTableName = tabelInfo2.TableName;
                    mapping.DestGroupFieldName = tabelInfo2.FieldName;
                }
                // A mapping with no link field to join on fails here, before anything is cached.
                if (string.IsNullOrWhiteSpace(mapping.DestFieldName))
                {
                    throw new RALVAVEXException("应用数据权限异常.原因:数据权限扩展实体没有找到外键关联字段DataPermissionMappingFieldAttribute->IsForeignKey=true");

                }
                // When two requests race, TryAdd keeps whichever mapping was stored first, while
                // this call still returns its own instance.
                _mappingDict.TryAdd(entity.Expression.Type, mapping);
                return mapping;
            }
            else
            {
                return mapping;
            }
        }
        #endregion 获取数据 end

        #region 获取表达式树以及 where

        #region FreesqlDataPermission
        /// <summary>
        /// Applies the user's data permission to a one-table query and returns the modified query,
        /// or the same query when no filter applies. customLevel, positionId and userPosition are
        /// passed down to shape the level filter. The fragment is attached with InnerJoin only when
        /// it is a join target (Item2 1 with an InnerJoin append style); scope conditions and In or
        /// Exists fragments go to Where.
        /// </summary>
        public static ISelect<T> WhereDataPermission<T,Type>(
           this ISelect<T> query,
           string permissionCode = null!,
           Expression<Func<T, Type>> exp = null!, long? premissionUid = null
           ,DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T : class
        {



            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition,appendType,groupType);

            // This overload also skips a blank fragment; the multi-table overloads only check for
            // null.
            if (sqlLongArgsObj is null || string.IsNullOrWhiteSpace(sqlLongArgsObj?.Item1)) return query;
            var appendTypeResult= sqlLongArgsObj.Item4;
            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                // FreeSql's raw-string InnerJoin takes the text that follows INNER JOIN, which is
                // why the builders return "table alias on ..." without the keyword.
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }

        /// <summary>
        /// The member in exp may belong to either table. Its lambda parameter name is written into
        /// the SQL as the alias, so it must match the alias this query uses for that table.
        /// </summary>
        public static ISelect<T1, T2> WhereDataPermission<T1, T2, Type>(
     this ISelect<T1, T2> query,
      string permissionCode = null!,
           Expression<Func<T1, T2, Type>> exp = null!, long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);
            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;
            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }

        /// <summary>
        /// Three-table form of the same steps; the alias rule of the two-table overload applies to
        /// whichever parameter exp reads.
        /// </summary>
        public static ISelect<T1, T2, T3> WhereDataPermission<T1, T2, T3, Type>(
     this ISelect<T1, T2, T3> query,
      string permissionCode = null!,
           Expression<Func<T1, T2, T3, Type>> exp = null!,
           long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);
            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;
            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }

        public static ISelect<T1, T2, T3, T4> WhereDataPermission<T1, T2, T3, T4, Type>(
    this ISelect<T1, T2, T3, T4> query,
     string permissionCode = null!,
           Expression<Func<T1, T2, T3, T4, Type>> exp = null!, long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);

            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;
            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }

        public static ISelect<T1, T2, T3, T4, T5> WhereDataPermission<T1, T2, T3, T4, T5, Type>(
this ISelect<T1, T2, T3, T4, T5> query,
 string permissionCode = null!,
           Expression<Func<T1, T2, T3, T4, T5, Type>> exp = null!, long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);
            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;
            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }

        /// <summary>
        /// Six-table form. The SQL is rebuilt on every call, because the user and their levels are
        /// read from the current request each time.
        /// </summary>
        public static ISelect<T1, T2, T3, T4, T5, T6> WhereDataPermission<T1, T2, T3, T4, T5, T6, Type>(
this ISelect<T1, T2, T3, T4, T5, T6> query,
 string permissionCode = null!,
           Expression<Func<T1, T2, T3, T4, T5, T6, Type>> exp = null!, long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);

            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;
            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }

        public static ISelect<T1, T2, T3, T4, T5, T6, T7> WhereDataPermission<T1, T2, T3, T4, T5, T6, T7, Type>(
this ISelect<T1, T2, T3, T4, T5, T6, T7> query,
 string permissionCode = null!,
           Expression<Func<T1, T2, T3, T4, T5, T6, T7, Type>> exp = null!, long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class where T7 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);
            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;

            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }

        public static ISelect<T1, T2, T3, T4, T5, T6, T7, T8> WhereDataPermission<T1, T2, T3, T4, T5, T6, T7, T8, Type>(
this ISelect<T1, T2, T3, T4, T5, T6, T7, T8> query,
 string permissionCode = null!,
           Expression<Func<T1, T2, T3, T4, T5, T6, T7, T8, Type>> exp = null!, long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class where T7 : class where T8 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);
            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;
            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }

        /// <summary>
        /// Nine-table form. InnerJoin and Where here are FreeSql's raw-SQL overloads, taking the
        /// fragment and a parameter object that these builders always leave null.
        /// </summary>
        public static ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9> WhereDataPermission<T1, T2, T3, T4, T5, T6, T7, T8, T9, Type>(
this ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9> query,
 string permissionCode = null!,
 Expression<Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, Type>> exp = null!,
 long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class where T7 : class where T8 : class where T9 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);
            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;

            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }

        public static ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> WhereDataPermission<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, Type>(
this ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> query,
 string permissionCode = null!,
 Expression<Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, Type>> exp = null!,
 long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class where T7 : class where T8 : class where T9 : class where T10 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);
            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;

            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }


        public static ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> WhereDataPermission<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, Type>(
this ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> query,
 string permissionCode = null!,
 Expression<Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, Type>> exp = null!,
 long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class where T7 : class where T8 : class where T9 : class where T10 : class where T11 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);

            if (sqlLongArgsObj is null) return query;

            var appendTypeResult = sqlLongArgsObj.Item4;
            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }


        public static ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> WhereDataPermission<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, Type>(
this ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> query,
 string permissionCode = null!,
 Expression<Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, Type>> exp = null!,
 long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class where T7 : class where T8 : class where T9 : class where T10 : class where T11 : class where T12 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);

            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;

            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }


        public static ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13> WhereDataPermission<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, Type>(
this ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13> query,
 string permissionCode = null!,
 Expression<Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, Type>> exp = null!,
 long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class where T7 : class where T8 : class where T9 : class where T10 : class where T11 : class where T12 : class where T13 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);

            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;

            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }


        public static ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14> WhereDataPermission<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, Type>(
this ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14> query,
 string permissionCode = null!,
 Expression<Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, Type>> exp = null!,
 long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class where T7 : class where T8 : class where T9 : class where T10 : class where T11 : class where T12 : class where T13 : class where T14 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);

            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;

            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }


        /// <summary>
        /// Fifteen-table form; it resolves the mapping, builds the SQL and chooses join or where
        /// exactly as the smaller forms do.
        /// </summary>
        public static ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15> WhereDataPermission<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15,Type>(
this ISelect<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15> query,
 string permissionCode = null!,
 Expression<Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, Type>> exp = null!,
 long? premissionUid = null,
           DataPermissionLevelEnum? customLevel = null
            , int? positionId = null, List<UserPositionDataPermission> userPosition = null,
           SqlAppendEnum appendType = SqlAppendEnum.InnerJoin,
                      PermissionGroupType groupType = PermissionGroupType.自动,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string callerFilePath = "") where T1 : class where T2 : class where T3 : class where T4 : class where T5 : class where T6 : class where T7 : class where T8 : class where T9 : class where T10 : class where T11 : class where T12 : class where T13 : class where T14 : class where T15 : class
        {


            var mapping = GetOrginData(exp?.Body as MemberExpression, permissionCode, methodName, callerFilePath);
            var sqlLongArgsObj = FreesqlDataPermissionExtensions.GetDataAccessSql(mapping, premissionUid, customLevel, positionId, userPosition, appendType, groupType);

            if (sqlLongArgsObj is null) return query;
            var appendTypeResult = sqlLongArgsObj.Item4;

            if (sqlLongArgsObj.Item2 == 1 && appendTypeResult == SqlAppendEnum.InnerJoin)
            {
                query = query.InnerJoin(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }
            else
            {
                query = query.Where(sqlLongArgsObj.Item1, sqlLongArgsObj.Item3);
            }

            return query;
        }


        #endregion




        #endregion

        /// <summary>
        /// Rebuilds the aggregated group-table row for one business id from its permission rows,
        /// and returns without doing anything when the permission entity has no group mapping. The
        /// CTE collects the distinct company, department, group, position and auid values of rows
        /// whose auth_end has not passed into arrays. Existing group rows are reduced to one and
        /// updated; otherwise a new row is inserted with uesrId as created_by.
        /// </summary>
        public static async System.Threading.Tasks.Task SaveGroupPermissionAsync<TPermissionEntity>(this IFreeSql freeSql, long businessId, long uesrId) where TPermissionEntity : DataPermissionBaseEntity
        {
            var typeInfo = typeof(TPermissionEntity);
            var permissionInfo = PermissionHelper.GetEntityTypeInfo(typeInfo);
            PermissionHelper.PermissionTabelInfo? groupPermissionInfo = null;
            var groupAttribute = typeInfo.GetCustomAttribute<DataPermissionGroupMappingAttribute>();
            if (groupAttribute is not null)
            {
                groupPermissionInfo = PermissionHelper.GetEntityTypeInfo(groupAttribute.MappingType, false );
            }
            if (groupPermissionInfo is null) return;

            // Lists the live group rows for this business id; whether the list is empty decides
            // between update and insert.
            var list = await freeSql.Ado.QueryAsync<long>($"select  id from {groupPermissionInfo.TableName} where {groupPermissionInfo.FieldName} ={businessId} and is_delete=false;");


            var sb = new StringBuilder($@"
        with a as (
        SELECT {permissionInfo.FieldName} new_rel_id, array_agg(DISTINCT u_company_id) AS new_u_company_ids,
        array_agg(DISTINCT u_department_id) AS new_u_department_ids,
        array_agg(DISTINCT u_group_id) AS new_u_group_ids,
        array_agg(DISTINCT u_position_id) AS new_u_position_ids,
        array_agg(DISTINCT auid) AS new_auid_ids
        FROM {permissionInfo.TableName}
        WHERE auth_end >= now() and {permissionInfo.FieldName}={businessId}
        GROUP BY {permissionInfo.FieldName}
        )");

            if (list.Count > 0)
            {
                // Because the update left-joins the CTE to a one-row dummy, it still runs when the
                // CTE is empty, and then sets every array column to null.
                sb.AppendLine($@"
            update  {groupPermissionInfo.TableName} set auth_company_ids=a.new_u_company_ids,auth_dept_ids=a.new_u_department_ids,
            auth_group_ids=a.new_u_group_ids,auth_position_ids=a.new_u_position_ids,auth_auid_ids=a.new_auid_ids,updated_time=now()
             from (select 1) b left join a on true where {groupPermissionInfo.FieldName}=@businessId;");
                // Every id after the first one returned is deleted before the update runs, so one
                // live group row remains for the business id.
                if (list.Count > 1)
                {
                    await freeSql.Ado.ExecuteNonQueryAsync($" delete from {groupPermissionInfo.TableName} where id in ({string.Join(',', list.Skip(1))});");
                }
                // businessId is bound here as the named parameter @businessId, while the CTE text
                // above has it written in directly.
                await freeSql.Ado.ExecuteNonQueryAsync(sb.ToString(), new { businessId });
            }
            else
            {
                // The insert selects from the CTE, so nothing is inserted when no active
                // permission rows exist.
                sb.AppendLine($@" insert into {groupPermissionInfo.TableName}  ({groupPermissionInfo.FieldName},auth_company_ids,auth_dept_ids,auth_group_ids,auth_position_ids,auth_auid_ids,
is_delete,created_by,created_time,updated_time)
 SELECT new_rel_id,new_u_company_ids,new_u_department_ids,new_u_group_ids,new_u_position_ids,new_auid_ids,'f',{uesrId},now(),now() from  a ");
                await freeSql.Ado.ExecuteNonQueryAsync(sb.ToString());
            }

        }
    }
}
