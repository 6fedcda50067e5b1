/*
 * Counts visitors entering and leaving a store at one date and time, with each count held as a
 * 16-bit integer.
 */
using System;

namespace DordeTor.Models
{
    public class StoreVisitorTimeSlot
    {
        public int? StoreId { get; set; }
        public string StoreCode { get; set; }
        public DateTime VisitorDate { get; set; }
        public Int16 CountIn { get; set; }
        public Int16 CountOut { get; set; }
    }

}
