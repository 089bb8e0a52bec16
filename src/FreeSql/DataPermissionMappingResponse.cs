namespace FreeSql;


/// <summary>
/// One mapping row per rule: the source table alias and column are filtered against the linked
/// table's column, optionally through a group table. All string members are non-nullable but start
/// as null until assigned.
/// </summary>
internal class DataPermissionMappingResponse : ICloneable
{
    #region Properties

    /// <summary>
    /// 权限编码
    /// </summary>
    public string PermissionCode { get; set; } = default!;

    /// <summary>
    /// 原始表别名
    /// </summary>
    public string OriginTableAlias { get; set; } = default!;

    /// <summary>
    /// 原字段
    /// </summary>
    public string OriginField { get; set; } = default!;
    
    /// <summary>
    /// 原始字段数据库类型
    /// </summary>
    public string OriginFieldDBType { get; set; } = default!;

    /// <summary>
    /// 目的关联表名
    /// </summary>
    public string DestTableName { get; set; } = default!;

    /// <summary>
    /// 目的表字段
    /// </summary>
    public string DestFieldName { get; set; } = default!;

    /// <summary>
    /// 目的分组表名
    /// </summary>
    public string DestGroupTableName { get; set; } = default!;

    /// <summary>
    /// 目的分组表字段
    /// </summary>
    public string DestGroupFieldName { get; set; } = default!;

    /// <summary>
    /// 数据权限类型
    /// </summary>
    public DataPermissionTypeEnum PermissionType { get; set; }
    #endregion

    public object Clone()
    {
        // Shallow copy: every member is a string or enum, so the clone shares no mutable state
        // with the source.
        return MemberwiseClone();
    }
}
