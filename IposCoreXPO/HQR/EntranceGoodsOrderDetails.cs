/*
 * Persistent entrance line with a generated Guid key. It belongs to one EntranceGoods row and
 * carries style, optional season, document and revealed quantities, order currency and a
 * purchase-order style reference. It lists its movements through a named association.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class EntranceGoodsOrderDetails : XPLiteObject
    {
        public EntranceGoodsOrderDetails(Session session) : base(session) { }

        [Key(true)]
        public Guid EntranceGoodsOrderDetailId { get; set; }
        [Association("EntranceGoods-EntranceGoodsOrderDetails")]
        public EntranceGoods EntranceGoodsId { get; set; }
        public int RowNumber { get; set; }
        public Styles StyleId { get; set; }
        public int? SeasonId { get; set; }
        /// <summary>
        /// DocumentQuantity and RevealedQuantity are stored separately; nothing here keeps them
        /// equal.
        /// </summary>
        public decimal DocumentQuantity { get; set; }
        public decimal RevealedQuantity { get; set; }
        public Currencies OrderCurrencyId { get; set; }
        public PurchaseOrderStyles PurchaseOrderStyleId { get; set; }
        /// <summary>
        /// Lists the Movements rows whose EntranceGoodsOrderDetailId points to this line.
        /// </summary>
        [Association("EntranceGoodsOrderDetails-Movements")]
        public XPCollection<Movements> MovementsCollection => GetCollection<Movements>(nameof(MovementsCollection));
    }
}
