using Microsoft.OpenApi.Validations;
using System;
using System.Collections.Generic;

namespace IposCoreWebApi.Models
{
    /// <summary>
    /// Receipt Row
    /// </summary>
    public class ReceiptRow
    {
        /// <summary>
        /// Receipt Row unique identifier
        /// </summary>
        public Guid ReceiptRowId { get; set; }

        /// <summary>
        /// Row Identifier
        /// </summary>
        public int RowIndex { get; set; }

        /// <summary>
        /// Barcode
        /// </summary>
        public string? Barcode { get; set; }

        /// <summary>
        /// Quantity
        /// </summary>
        public decimal Quantity { get; set; }

        /// <summary>
        /// Product Identifier
        /// </summary>
        public string? ProductId { get; set; }
        /// <summary>
        /// Product Code
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// Style Identifier
        /// </summary>
        public int StyleId { get; set; }
        /// <summary>
        /// Style Code
        /// </summary>
        public string? StyleCode { get; set; }

        /// <summary>
        /// Gross Unit Value Vat Included
        /// </summary>
        public decimal GrossUnitValueVatIncluded { get; set; }

        /// <summary>
        /// Row Discount Value
        /// </summary>
        public decimal RowDiscountValue { get; set; }

        /// <summary>
        /// Row Value
        /// </summary>
        public decimal NetRowValueVatIncluded { get; set; }

        /// <summary>
        /// Vat Code
        /// </summary>
        public string? VatCode { get; set; }

        /// <summary>
        /// Vat Rate (decimal)
        /// </summary>
        public float VatRate { get; set; }

        /// <summary>
        /// Net unit value Vat excluded
        /// </summary>
        public decimal NetUnitValueVatExcluded { get; set; }

        /// <summary>
        /// Notes
        /// </summary>
        public string? Notes { get; set; }


        /// <summary>
        /// Receipt Row Discounts
        /// </summary>
        public IList<ReceiptDiscountRow> Discounts { get; set; }

        /// <summary>
        /// Product Family Code
        /// </summary>
        public string? ProductFamilyCode { get; set; }
        /// <summary>
        /// Product Subfamily Code
        /// </summary>
        public string? ProductSubfamilyCode { get; set; }

        /// <summary>
        /// A discount applied to a single row, listed in Discounts above. It is nested, so outside
        /// this class it is named ReceiptRow.ReceiptDiscountRow. Unlike the receipt-level
        /// ReceiptDiscount, DiscountPercentage is nullable here, so a row discount may carry only a
        /// value. It also has no cause id, fidelity points or voucher code. Rows hold VatRate as
        /// float while ReceiptVat holds it as decimal, so take care when matching row rates to VAT
        /// lines.
        /// </summary>
        public class ReceiptDiscountRow
        {
            /// <summary>
            /// Receipt Discount unique identifier
            /// </summary>
            public Guid ReceiptDiscountRowId { get; set; }
            /// <summary>
            /// Discount Cause Code
            /// </summary>
            public string? DiscountCauseCode { get; set; }
            /// <summary>
            /// Discount Value
            /// </summary>
            public decimal DiscountValue { get; set; }
            /// <summary>
            /// Discount Percentage
            /// </summary>
            public decimal? DiscountPercentage { get; set; }
        }
    }
}
