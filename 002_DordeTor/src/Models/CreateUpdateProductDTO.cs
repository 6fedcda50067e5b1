using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    /// <summary>
    /// A product to create or update, matched on ExternalId. Each *ExternalId names the code of
    /// the HQR record to link; null or empty leaves the link as it is.
    /// </summary>
    public class CreateUpdateProductDTO
    {
        public string ExternalId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public DateTime? CreateTime { get; set; }
        public bool IsPriceChangeRequired { get; set; }
        /// <summary>
        /// Purchase price for the ACQ price list; null leaves it unchanged.
        /// </summary>
        public decimal? ACQPrice { get; set; }
        public string SupplierProductCodeExternalId { get; set; }
        public string CompositionExternalId { get; set; }
        public string SubfamilyExternalId { get; set; }
        public string VatExternalId { get; set; }
        public string SizeClassExternalId { get; set; }
        public string SeasonExternalId { get; set; }
        public string ProducerLineExternalId { get; set; }
        public string UnitOfMeasureExternalId { get; set; }
        public string ProductTypeExternalId { get; set; }
        public string ProductGroupExternalId { get; set; }
        public string ProductAttribute1ExternalId { get; set; }
        public string ProductAttribute2ExternalId { get; set; }
        public string ProductAttribute3ExternalId { get; set; }
        public string ProductAttribute4ExternalId { get; set; }
        public string ProductAttribute5ExternalId { get; set; }
        public string ProductAttribute6ExternalId { get; set; }
        public string ProductAttribute7ExternalId { get; set; }
        public string ProductAttribute8ExternalId { get; set; }
        public string ProductAttribute9ExternalId { get; set; }
        /// <summary>
        /// Barcodes of the single default style, used only when Styles is null or empty.
        /// </summary>
        public IList<StyleBarcode> Barcodes { get; set; }
        public IList<Style> Styles { get; set; }
    }
}
