/*
 * Records one stock movement of a product at a store: quantity, cause, VAT rate, gross and net
 * unit prices, unit discount, date, number and notes.
 */
using System;

namespace DordeTor.Models
{
    public class Movement
    {
        public Guid InternalId { get; set; }
        public DateTime ReceivedTime { get; set; }
        public int StoreId { get; set; }
        public string StoreCode { get; set; }
        public int CauseId { get; set; }
        public string CauseExternalCode { get; set; }
        /// <summary>
        /// Held as decimal here, whereas ReceiptRow and StoreDayClosureVats hold VatRate as float.
        /// </summary>
        public decimal VatRate { get; set; }
        public string ProductCode { get; set; }
        public decimal Quantity { get; set; }
        public decimal GrossUnitPriceVatIncluded { get; set; }
        public decimal NetUnitPriceVatIncluded { get; set; }
        public decimal NetUnitPriceVatExcluded { get; set; }
        public decimal UnitDiscountValue { get; set; }
        public DateTime MovementDate { get; set; }
        public int MovementNumber { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Stays null unless a linked return product InternalId is set.
        /// </summary>
        public Guid? ReturnProductInternalId { get; set; }
    }

}
