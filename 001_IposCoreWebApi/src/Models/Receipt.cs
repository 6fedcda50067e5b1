using System;
using System.Collections.Generic;

namespace IposCoreWebApi.Models
{
    /// <summary>
    /// A receipt of a store day closure (GET api/StoreDayClosures)
    /// </summary>
    public class Receipt
    {

        /// <summary>
        /// Receipt unique identifier
        /// </summary>
        public Guid ReceiptId { get; set; }

        /// <summary>
        /// Store identifier
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Store 3P Code
        /// </summary>
        public string? StoreCode { get; set; }

        /// <summary>
        /// Cash Register
        /// </summary>
        public int CashRegister { get; set; }

        /// <summary>
        /// Receipt creation date/time
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// Receipt Number
        /// </summary>
        public int ReceiptNumber { get; set; }

        /// <summary>
        /// Amount Vat Included
        /// </summary>
        public decimal AmountVatIncluded { get; set; }

        /// <summary>
        /// Discount Value
        /// </summary>
        public decimal? DiscountValue { get; set; }

        /// <summary>
        /// Transaction Sign: 1 for Sales and -1 for Returns
        /// </summary>
        public int? TransactionSign { get; set; }

        /// <summary>
        /// Contact Identifier [Can be null]
        /// </summary>
        public Guid? ContactId { get; set; }

        /// <summary>
        /// Invoice Identifier
        /// </summary>
        public Guid? InvoiceId { get; set; }

        /// <summary>
        /// Invoice Number
        /// </summary>
        public string? InvoiceNumber { get; set; }

        /// <summary>
        /// Invoice Date
        /// </summary>
        public DateTime? InvoiceDate { get; set; }

        /// <summary>
        /// Invoice Contact Identifier
        /// </summary>
        public Guid? InvoiceContactId { get; set; }

        /// <summary>
        /// Receipt Type
        /// </summary>
        public char ReceiptType { get; set; }

        /// <summary>
        /// Notes
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// [POS.FISCALPRINTERRECEIPT.DOCUMENTNOFISCAL]
        /// </summary>
        public int? FiscalPrinterReceiptNumber { get; set; }
        /// <summary>
        /// [POS.FISCALPRINTERRECEIPT.FPZREPORTNO]
        /// </summary>
        public int? FiscalPrinterZReportNumber { get; set; }
        /// <summary>
        /// [POS.FISCALPRINTERRECEIPT.FPSERIALNO]
        /// </summary>
        public string? FiscalPrinterSerialNumber { get; set; }

        /// <summary>
        /// Receipt Payments
        /// </summary>
        public IList<ReceiptPayment> Payments { get; set; }

        /// <summary>
        /// Receipt Discounts
        /// </summary>
        public IList<ReceiptDiscount> Discounts { get; set; }

        /// <summary>
        /// Receipt Rows
        /// </summary>
        public IList<ReceiptRow> Rows { get; set; }

        /// <summary>
        /// Receipt Vats
        /// </summary>
        public IList<ReceiptVat> Vats { get; set; }

    }
}
