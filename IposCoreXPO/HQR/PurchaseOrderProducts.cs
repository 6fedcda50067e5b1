using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// One product line of a purchase order. XPO generates the int key on save.
    /// </summary>
    public class PurchaseOrderProducts : XPLiteObject
    {
        public PurchaseOrderProducts(Session session) : base(session) { }

        [Key(true)]
        public int PurchaseOrderProductId { get; set; }
        /// <summary>
        /// This association name must match the one on
        /// PurchaseOrders.PurchaseOrderProductsCollection.
        /// </summary>
        [Association("PurchaseOrders-PurchaseOrderProducts")]
        public PurchaseOrders PurchaseOrderId { get; set; }
        public Products ProductId { get; set; }
        public decimal Quantity { get; set; }
    }
}
