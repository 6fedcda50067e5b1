/*
 * Holds the available quantity of a barcode and lot at a store, with its last modify time.
 */
using System;

namespace DordeTor.Models
{
    public class Stock
    {
        public string StoreCode { get; set; }
        public int AvailableQuantity { get; set; }
        public string Barcode { get; set; }
        public string LotCode { get; set; }
        public DateTime ModifyTime { get; set; }
    }
}
