/*
 * Holds one product's price at one store and when it last changed.
 */
using System;

namespace DordeTor.Models
{
    public class PriceOut
    {
        public string StoreCode { get; set; }
        public string ProductCode { get; set; }
        public decimal Price { get; set; }
        public DateTime ModifyTime { get; set; }
    }
}
