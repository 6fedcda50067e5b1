/*
 * Holds criteria for selecting products: a date range plus producer line, subfamily and season
 * codes.
 */
using System;


namespace DordeTor.Models
{
    public class ProductsFilter
    {
        public DateTime FromDate { get; set;}
        public DateTime ToDate { get; set;}
        public string ProducerLineCode { get; set; }
        public string ProductSubfamilyCode { get; set; }
        public string SeasonCode { get; set; }
    }
}
