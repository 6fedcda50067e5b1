using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Purchase order header. XPO generates the int key.
    /// </summary>
    public class PurchaseOrders : XPLiteObject
    {
        public PurchaseOrders(Session session) : base(session) { }

        [Key(true)]
        public int PurchaseOrderId { get; set; }
        /// <summary>
        /// PurchaseOrderGuid is not the key, so XPO does not generate it. Callers must assign it.
        /// </summary>
        public Guid PurchaseOrderGuid { get; set; }
        public Companies SupplierId { get; set; }
        public DateTime? DeliveryStartDate { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime ModifyTime { get; set; }
        /// <summary>
        /// This association name must match the one on PurchaseOrderProducts.PurchaseOrderId.
        /// </summary>
        [Association("PurchaseOrders-PurchaseOrderProducts")]
        public XPCollection<PurchaseOrderProducts> PurchaseOrderProductsCollection => GetCollection<PurchaseOrderProducts>(nameof(PurchaseOrderProductsCollection));
    }
}
