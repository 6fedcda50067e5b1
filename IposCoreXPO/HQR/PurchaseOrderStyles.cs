/*
 * A row pairing a Styles object with a decimal quantity; its Guid key is generated for new rows.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class PurchaseOrderStyles : XPLiteObject
    {
        public PurchaseOrderStyles(Session session) : base(session) { }

        [Key(true)]
        public Guid PurchaseOrderStyleGuid { get; set; }
        public Styles StyleId { get; set; }
        public decimal Quantity { get; set; }
    }
}
