/*
 * Links an order table to its data-permission table, and that table to a per-order group table,
 * only through attributes: Order names OrderPermission, OrderPermission names
 * OrderPermissionGroup, and both permission classes flag OrderId as the column holding the order's
 * Id.
 */
using FreeSql.DataAnnotations;
using RALVAVEX.FreesqlContext;

namespace Example
{
    /// <summary>
    /// 业务表：订单，数据权限记录在 dar_order
    /// </summary>
    [Table(Name = "biz_order")]
    [DataPermissionMapping(typeof(OrderPermission))]
    public class Order : BaseEntity
    {
        [Column(Name = "order_no")]
        public string OrderNo { get; set; }

        /// <summary>
        /// int8 is PostgreSQL's 64-bit integer type, which matches the long property.
        /// </summary>
        [Column(Name = "warehouse_id", DbType = "int8")]
        public long WarehouseId { get; set; }

        [Column(Name = "port_code", DbType = "varchar")]
        public string PortCode { get; set; }
    }

    /// <summary>
    /// 订单数据权限表，按订单汇总到 dar_order_group
    /// </summary>
    [Table(Name = "public.dar_order")]
    [DataPermissionGroupMapping(typeof(OrderPermissionGroup))]
    public class OrderPermission : DataPermissionBaseEntity
    {
        /// <summary>
        /// IsForeignKey marks this as the column that points back at the business row, here the
        /// biz_order id.
        /// </summary>
        [Column(Name = "order_id")]
        [DataPermissionMappingField(IsForeignKey = true)]
        public long OrderId { get; set; }
    }

    [Table(Name = "public.dar_order_group")]
    public class OrderPermissionGroup
    {
        [Column(Name = "order_id")]
        [DataPermissionMappingField(IsForeignKey = true)]
        public long OrderId { get; set; }
    }
}
