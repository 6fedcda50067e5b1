/*
 * Models a receipt issued at a store cash register: header totals, fiscal printer data and invoice
 * links, then four lists holding its payments, receipt-level discounts, sold rows and VAT
 * breakdown. Each row can carry its own discounts in the nested ReceiptDiscountRow type.
 * StoreDayClosure gathers receipts for a register's day closure.
 */
using DordeTor.Interfaces;
using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class Receipt
    {
        public  Guid ReceiptId { get; set; }
        public int StoreId { get; set; }
        public string StoreCode { get; set; }
        public int CashRegister { get; set; }
        public DateTime CreateTime { get; set; }
        public int ReceiptNumber { get; set; }
        public decimal AmountVatIncluded { get; set; }
        /// <summary>
        /// Nullable while AmountVatIncluded is not, so a receipt with no discount set holds null
        /// here.
        /// </summary>
        public decimal? DiscountValue { get; set; }
        public int? TransactionSign { get; set; }
        public Guid? ContactId { get; set; }
        public Guid? InvoiceId { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public Guid? InvoiceContactId { get; set; }
        public char ReceiptType { get; set; }
        public string Notes { get; set; }
        public int? FiscalPrinterReceiptNumber { get; set; }
        public int? FiscalPrinterZReportNumber { get; set; }
        public string FiscalPrinterSerialNumber { get; set; }
        /// <summary>
        /// None of the four lists is created here, so each is null until assigned.
        /// </summary>
        public IList<ReceiptPayment> Payments { get; set; }
        public IList<ReceiptDiscount> Discounts { get; set; }
        public IList<ReceiptRow> Rows { get; set; }
        public IList<ReceiptVat> Vats { get; set; }

    }
    public class ReceiptDiscount
    {
        public Guid ReceiptDiscountId { get; set; }
        public int DiscountCauseId { get; set; }
        public string DiscountCauseCode { get; set; }
        public decimal DiscountValue { get; set; }
        /// <summary>
        /// Both the value and the percentage are held, with no check here that they agree.
        /// </summary>
        public decimal DiscountPercentage { get; set; }
        public int FidelityPointsUsed { get; set; }
        public string VoucherCode { get; set; }
    }

    public class ReceiptPayment
    {
        public Guid ReceiptPaymentId { get; set; }
        public int PaymentTypeId { get; set; }
        public string PaymentTypeCode { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// A voucher code is held on payments as well as on ReceiptDiscount, so a voucher can
        /// appear in either list.
        /// </summary>
        public string VoucherCode { get; set; }
    }

    public class ReceiptRow
    {
        public Guid ReceiptRowId { get; set; }
        public int RowIndex { get; set; }
        public string Barcode { get; set; }
        public decimal Quantity { get; set; }
        public string ProductId { get; set; }
        public string ProductCode { get; set; }
        public int StyleId { get; set; }
        public string StyleCode { get; set; }
        public decimal GrossUnitValueVatIncluded { get; set; }
        public decimal RowDiscountValue { get; set; }
        public decimal NetRowValueVatIncluded { get; set; }
        public string VatCode { get; set; }
        /// <summary>
        /// A float, while ReceiptVat.VatRate is a decimal, so comparing or summing the two needs a
        /// conversion.
        /// </summary>
        public float VatRate { get; set; }
        public decimal NetUnitValueVatExcluded { get; set; }
        public string Notes { get; set; }
        public IList<ReceiptDiscountRow> Discounts { get; set; }
        public string ProductFamilyCode { get; set; }
        public string ProductSubfamilyCode { get; set; }

        /// <summary>
        /// Nested inside ReceiptRow, so outside code names it ReceiptRow.ReceiptDiscountRow; unlike
        /// ReceiptDiscount, its percentage is nullable.
        /// </summary>
        public class ReceiptDiscountRow
        {
            public Guid ReceiptDiscountRowId { get; set; }
            public string DiscountCauseCode { get; set; }
            public decimal DiscountValue { get; set; }
            public decimal? DiscountPercentage { get; set; }
        }
    }

    /// <summary>
    /// One VAT line of the receipt, giving for a VAT code and rate the tax value and the net value
    /// with and without VAT.
    /// </summary>
    public class ReceiptVat
    {
        public Guid InternalId { get; set; }
        public int RowNumber { get; set; }
        public string VatCode { get; set; }
        public decimal VatRate { get; set; }
        public decimal VatValue { get; set; }
        public decimal NetValueVatIncluded { get; set; }
        public decimal NetValueVatExcluded { get; set; }
    }
}
