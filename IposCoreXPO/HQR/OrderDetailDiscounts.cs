/*
 * Persistent discount on an order line, with a type string, a value and a discount cause.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class OrderDetailDiscounts : XPLiteObject
    {
        public OrderDetailDiscounts(Session session) : base(session) { }

        [Key(true)]
        public Guid OrderDiscountId { get; set; }
        /// <summary>
        /// Child side of OrderDetails-OrderDetailDiscounts; the line's discount collection loads
        /// from this reference.
        /// </summary>
        [Association("OrderDetails-OrderDetailDiscounts")]
        public OrderDetails OrderDetailId { get; set; }
        public string DiscountType { get; set; }
        public decimal DiscountValue { get; set; }
        public DiscountCauses DiscountCauseId { get; set; }
    }
}
