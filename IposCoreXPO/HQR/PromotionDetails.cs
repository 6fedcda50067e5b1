/*
 * One product line of a promotion: row number, product, price, discount and discount value.
 * PromotionId links it to Promotions.PromotionDetailsCollection, and the Guid key is generated for
 * new rows.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class PromotionDetails : XPLiteObject
    {
        public PromotionDetails(Session session) : base(session) { }

        [Key(true)]
        public Guid PromotionDetailGuid { get; set; }
        [Association("Promotions-PromotionDetails")]
        public Promotions PromotionId { get; set; }
        public int RowNumber { get; set; }
        public Products ProductId { get; set; }
        public decimal Price { get; set; }
        public decimal Discount { get; set; }
        public decimal DiscountValue { get; set; }
    }
}
