/*
 * Holds an internal id together with a store's id and code.
 */
using System;

namespace DordeTor.Models
{
    public class PromotionStore
    {
        public Guid InternalId { get; set; }
        public int StoreId { get; set; }
        public string StoreCode { get; set; }
    }

}
