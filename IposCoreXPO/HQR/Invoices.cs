/*
 * Persistent invoice with a generated Guid key, linked to one receipt through the
 * Receipts-Invoices association.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Invoices : XPLiteObject
    {
        public Invoices(Session session) : base(session) { }

        [Key(true)]
        public Guid InvoiceId { get; set; }
        [Association("Receipts-Invoices")]
        public Receipts ReceiptId { get; set; }
    }
}
