/*
 * Persistent discount applied to one movement, with cause, promotion, discount value and an
 * optional percentage.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class MovementDiscounts : XPLiteObject
    {
        public MovementDiscounts(Session session) : base(session) { }

        [Key(true)]
        public Guid MovementDiscountId { get; set; }
        /// <summary>
        /// Child side of Movements-MovementDiscounts, which fills the movement's
        /// MovementDiscountsCollection.
        /// </summary>
        [Association("Movements-MovementDiscounts")]
        public Movements MovementId { get; set; }
        public DiscountCauses DiscountCauseId { get; set; }
        public Promotions PromotionId { get; set; }
        public decimal DiscountValue { get; set; }
        /// <summary>
        /// DiscountPercentage is nullable while DiscountValue is required.
        /// </summary>
        public decimal? DiscountPercentage { get; set; }
    }
}
