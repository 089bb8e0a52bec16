/*
 * Plain data holders for an admin user, a company and a warehouse; none of them has behaviour.
 */
namespace RALVAVEX.DTO.Models.ServiceModel
{
    /// <summary>
    /// 后台用户
    /// </summary>
    public class AdminUserServiceModel
    {
        public long Uid { get; set; }
        public string UserName { get; set; }
        public string NameCN { get; set; }
        public string NameEN { get; set; }
        /// <summary>
        /// Nullable, so a user without an EmpId gives null rather than 0.
        /// </summary>
        public long? EmpId { get; set; }
    }

    /// <summary>
    /// 公司信息
    /// </summary>
    public class CompanyInfoServiceModel
    {
        public long CompanyId { get; set; }
        public string NameCN { get; set; }
        public string NameCNFS { get; set; }
        public string NameENFS { get; set; }
        public string NameEN { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// 仓库信息
    /// </summary>
    public class RALVAVEXWarehouseServiceModel
    {
        public long WarehouseId { get; set; }
        public string WarehouseCode { get; set; }
        public string WarehouseName { get; set; }
        public string WarehouseCountryCode { get; set; }
        public string FullAddress { get; set; }
        /// <summary>
        /// Nullable, so an unknown warehouse type stays null instead of reading as 0.
        /// </summary>
        public int? WarehouseType { get; set; }
    }
}
