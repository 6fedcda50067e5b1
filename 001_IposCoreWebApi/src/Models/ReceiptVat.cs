using System;

namespace IposCoreWebApi.Models
{
    /// <summary>
    /// Receipt Vat
    /// </summary>
    public class ReceiptVat
    {
        /// <summary>
        /// Receipt Vat unique identifier
        /// </summary>
        public Guid InternalId { get; set; }

        /// <summary>
        /// Row number
        /// </summary>
        public int RowNumber { get; set; }

        /// <summary>
        /// Vat Code
        /// </summary>
        public string? VatCode { get; set; }

        /// <summary>
        /// Vat Rate (decimal)
        /// </summary>
        public decimal VatRate { get; set; }

        /// <summary>
        /// Vat Value
        /// </summary>
        public decimal VatValue { get; set; }

        /// <summary>
        /// Net Value Vat Included
        /// </summary>
        public decimal NetValueVatIncluded { get; set; }

        /// <summary>
        /// Net Value Vat Excluded
        /// </summary>
        public decimal NetValueVatExcluded { get; set; }
    }
}
