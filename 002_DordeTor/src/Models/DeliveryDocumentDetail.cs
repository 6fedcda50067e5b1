/*
 * Holds one row of a delivery document: product, size, color, barcode and season codes, unit,
 * quantity, net and gross unit values excluding VAT, and a shipment date.
 */
using DordeTor.Interfaces;
using System;

namespace DordeTor.Models
{
    public class DeliveryDocumentDetail
    {

        /// <summary>
        /// Gets a new Guid each time an instance is built, while InternalId stays Guid.Empty until
        /// set.
        /// </summary>
        public Guid ExternalId { get; set; } = Guid.NewGuid();
        public Guid InternalId { get; set; }
        public int? RowNumber { get; set; }
        public string ProductCode { get; set; }
        public string SizeCode { get; set; }
        public string ColorCode { get; set; }
        public string Barcode { get; set; }
        public string SeasonCode { get; set; }
        public string UnitOfMeasure { get; set; }
        public decimal? Quantity { get; set; }
        public decimal? NetUnitValueVatExcluded { get; set; }
        public decimal? GrossUnitValueVatExcluded { get; set; }
        public DateTime? ShipmentDate { get; set; }
    }
}
