using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    /// <summary>
    /// A delivery document from a warehouse to a store, with its rows. Stores, cause and carrier
    /// are given by code.
    /// </summary>
    public class DeliveryDocument
    {
        public string ExternalId { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime CreateTime { get; set; }
        public string SourceStoreCode { get; set; }
        public string DestinationStoreCode { get; set; }
        public string CauseExternalId { get; set; }
        public string CarrierExternalId { get; set; }
        public int PackageCount { get; set; }
        /// <summary>
        /// A fraction: 0.05 is 5%.
        /// </summary>
        public decimal Discount { get; set; }
        public decimal TotalDocumentQuantity { get; set; }
        public string Notes { get; set; }
        public List<DeliveryDocumentDetail> DeliveryDocumentDetails { get; set; }
    }
}
