namespace FreeSql;

/// <summary>
/// Links one user to one position, so a user holding several positions needs one instance each.
/// </summary>
public class UserPositionDataPermission
{
    #region Properties

    /// <summary>
    /// 用户ID
    /// </summary>
    public long Auid { get; set; }
    
    /// <summary>
    /// 职位ID
    /// </summary>
    public int PositionId { get; set; }
    #endregion
}
