/*
 * Sets a promotion for one store, with its own StartDate–EndDate span and IsEnabled flag. It is
 * listed in Promotions.PromotionStoresCollection through PromotionId.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class PromotionStores : XPLiteObject
    {
        public PromotionStores(Session session) : base(session) { }

        [Key(true)]
        public Guid PromotionStoreGuid { get; set; }
        [Association("Promotions-PromotionStores")]
        public Promotions PromotionId { get; set; }
        public Stores StoreId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsEnabled { get; set; }
    }
}
