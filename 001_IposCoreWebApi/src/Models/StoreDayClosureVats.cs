namespace IposCoreWebApi.Models
{
    /// <summary>
    /// StoreDayClosure Vat
    /// </summary>
    public class StoreDayClosureVats
    {
        /// <summary>
        /// Receipt/Invoice = 'R'/'F'
        /// </summary>
        public char DocumentType { get; set; }

        /// <summary>
        /// Vat Id
        /// </summary>
        public int VatId { get; set; }

        /// <summary>
        /// Vat Code
        /// </summary>
        public string? VatCode { get; set; }

        /// <summary>
        /// Rate (decimal)
        /// </summary>
        public float VatRate { get; set; }

        /// <summary>
        /// Value
        /// </summary>
        public decimal VatValue { get; set; }

        /// <summary>
        /// Value Vat Excluded
        /// </summary>
        public decimal ValueVatExcluded { get; set; }

        /// <summary>
        /// Value Vat Included
        /// </summary>
        public decimal ValueVatIncluded { get; set; }
    }
}
