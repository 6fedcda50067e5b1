/*
 * Holds an order row with quantity, gross unit value, row discount, net row value and VAT, plus
 * its discounts by cause; PaymentDTO pairs a payment type code with an amount for
 * OrderDTO.OrderPayments.
 */
using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class OrderDetailDTO
    {
        public int RowNumber { get; set; }
        public string RowType { get; set; }
        /// <summary>
        /// Nullable here, unlike ReceiptRow.StyleId, which is a plain int.
        /// </summary>
        public int? StyleId { get; set; }
        public string StyleCode { get; set; }
        public string Barcode { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public Decimal Quantity { get; set; }
        public Decimal GrossUnitValueVatIncluded { get; set; }
        public Decimal RowDiscountValue { get; set; }
        public Decimal NetRowValueVatIncluded { get; set; }
        public string VatCode { get; set; }
        public Decimal VatRate { get; set; }
        public Decimal VatValue { get; set; }
        public string Notes { get; set; }
        public bool HasGiftCard { get; set; }
        /// <summary>
        /// Not created here, so it is null until a discount list is assigned.
        /// </summary>
        public List<OrderDetailDiscountsDTO> OrderDetailDiscounts { get; set; }
    }

    public class OrderDetailDiscountsDTO
    {
        public string DiscountCauseCode { get; set; }
        public decimal DiscountValue { get; set; }
    }

    public class PaymentDTO
    {
        public string PaymentTypeCode { get; set; }
        public decimal Amount { get; set; }
    }
}
