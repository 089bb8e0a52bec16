/*
 * Carries one granted user for a business record: the ids and names of the user's group,
 * department, company and position, plus the creation time.
 */
using System;

namespace RALVAVEX.DTO.ApiResponse
{
    /// <summary>
    /// 业务数据授权用户信息
    /// </summary>
    public class UserDataPermissionInfoResponse
    {
        public long BusinessId { get; set; }
        public long Uid { get; set; }
        public long GroupId { get; set; }
        public long DeptId { get; set; }
        public long CompanyId { get; set; }
        public long PositionId { get; set; }
        /// <summary>
        /// Nullable, unlike the other ids, so a missing category stays null instead of becoming 0.
        /// </summary>
        public long? PositionCategory { get; set; }
        public string GroupName { get; set; }
        public string DeptName { get; set; }
        public string CompanyName { get; set; }
        public string UserNameCn { get; set; }
        public string UserNameEn { get; set; }
        public DateTime CreateTime { get; set; }
    }
}
