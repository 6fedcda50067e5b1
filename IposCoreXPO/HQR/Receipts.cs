/*
 * A sales receipt header with a generated Guid key. It records the store, cash register and day,
 * the receipt and fiscal numbers, type and sign, and the amounts. It also holds loyalty points,
 * the cashier, invoice data and fiscal printer details. Movements, payments, discounts and
 * invoices are child rows reached through four associations, matched by name to the child classes'
 * reference properties.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Receipts : XPLiteObject
    {
        public Receipts(Session session) : base(session) { }

        [Key(true)]
        public Guid ReceiptId { get; set; }
        public Stores StoreId { get; set; }
        /// <summary>
        /// A byte, so cash register numbers range from 0 to 255.
        /// </summary>
        public byte CashRegister { get; set; }
        public DateTime Day { get; set; }
        /// <summary>
        /// A short, so receipt numbers above 32767 do not fit, while ReceiptFiscalNumber is an int.
        /// </summary>
        public short ReceiptNumber { get; set; }
        public int ReceiptFiscalNumber { get; set; }
        public char ReceiptType { get; set; }
        public int TransactionSign { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal? DiscountValue { get; set; }
        public Contacts ContactId { get; set; }
        /// <summary>
        /// FidelityCardId and OrderId are raw Guid values, not references, so no related object is
        /// loaded with them.
        /// </summary>
        public Guid? FidelityCardId { get; set; }
        public int? GainedPoints { get; set; }
        public int? UsedPoints { get; set; }
        public SecuritySystemUser CashierUserId { get; set; }
        public Guid? OrderId { get; set; }
        public Contacts InvoiceContactId { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public string FiscalPrinterSN { get; set; }
        public int? ZReportNumber { get; set; }
        public string BoardingPass { get; set; }
        public string Metadata { get; set; }
        public string Notes { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? ReceivedTime { get; set; }
        [Association("Receipts-Movements")]
        public XPCollection<Movements> MovementsCollection => GetCollection<Movements>(nameof(MovementsCollection));
        [Association("Receipts-ReceiptPayments")]
        public XPCollection<ReceiptPayments> ReceiptPaymentsCollection => GetCollection<ReceiptPayments>(nameof(ReceiptPaymentsCollection));
        [Association("Receipts-ReceiptDiscounts")]
        public XPCollection<ReceiptDiscounts> ReceiptDiscountsCollection => GetCollection<ReceiptDiscounts>(nameof(ReceiptDiscountsCollection));
        [Association("Receipts-Invoices")]
        public XPCollection<Invoices> InvoicesCollection => GetCollection<Invoices>(nameof(InvoicesCollection));
    }
}
