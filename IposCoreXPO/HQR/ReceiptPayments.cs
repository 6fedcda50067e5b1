/*
 * One payment on a receipt: a POS payment type, an amount and an optional voucher code. It is
 * listed in Receipts.ReceiptPaymentsCollection through ReceiptId.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class ReceiptPayments : XPLiteObject
    {
        public ReceiptPayments(Session session) : base(session) { }

        [Key(true)]
        public Guid ReceiptPaymentId { get; set; }
        [Association("Receipts-ReceiptPayments")]
        public Receipts ReceiptId { get; set; }
        public PosPaymentTypes PosPaymentTypeId { get; set; }
        public decimal Amount { get; set; }
        public string VoucherCode { get; set; }
    }
}
