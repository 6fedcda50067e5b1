/*
 * A promotion header with its type, effect category, first-step value, an optional contact cluster
 * and triggering voucher generator, and a validity period. Its product lines, per-store settings
 * and vouchers are child rows reached through three associations; each association name must equal
 * the one on the child's reference property.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Promotions : XPLiteObject
    {
        public Promotions(Session session) : base(session) { }

        [Key(true)]
        public int PromotionId { get; set; }
        public Guid PromotionGuid { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public PromotionTypes PromotionTypeId { get; set; }
        public string EffectCategory { get; set; }
        public decimal? EffectValueStep1 { get; set; }
        /// <summary>
        /// A plain nullable int, not a reference object like the other ...Id properties here.
        /// </summary>
        public int? CardTypeId { get; set; }
        public ContactClusters ContactClusterId { get; set; }
        public VoucherGenerators TriggerVoucherGeneratorId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime LastUpdateTime { get; set; }
        [Association("Promotions-PromotionDetails")]
        public XPCollection<PromotionDetails> PromotionDetailsCollection => GetCollection<PromotionDetails>(nameof(PromotionDetailsCollection));
        [Association("Promotions-PromotionStores")]
        public XPCollection<PromotionStores> PromotionStoresCollection => GetCollection<PromotionStores>(nameof(PromotionStoresCollection));
        [Association("Promotions-Vouchers")]
        public XPCollection<Vouchers> VouchersCollection => GetCollection<Vouchers>(nameof(VouchersCollection));
    }
}
