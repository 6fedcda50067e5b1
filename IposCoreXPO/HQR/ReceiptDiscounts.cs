/*
 * A discount applied to a receipt, as a value and a percentage with an optional voucher code
 * string. ReceiptId links it to Receipts.ReceiptDiscountsCollection.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class ReceiptDiscounts : XPLiteObject
    {
        public ReceiptDiscounts(Session session) : base(session) { }

        [Key(true)]
        public Guid ReceiptDiscountId { get; set; }
        [Association("Receipts-ReceiptDiscounts")]
        public Receipts ReceiptId { get; set; }
        public decimal DiscountValue { get; set; }
        public decimal DiscountPercentage { get; set; }
        public string VoucherCode { get; set; }
    }
}
