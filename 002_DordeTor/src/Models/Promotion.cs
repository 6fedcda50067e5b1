using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    /// <summary>
    /// A promotion with its product prices and the stores it applies to.
    /// </summary>
    public class Promotion
    {
        public Guid InternalId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public List<PromotionDetail> PromotionDetails { get; set; }
        public List<PromotionStore> PromotionStores { get; set; }
    }

    /// <summary>
    /// One product of a promotion: list price, promotional price and the discount in percent.
    /// </summary>
    public class PromotionDetail
    {
        public Guid InternalId { get; set; }
        public int RowNumber { get; set; }
        public string ProductCode { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountedPrice { get; set; }
        public decimal DiscountPercentage { get; set; }
    }
}
