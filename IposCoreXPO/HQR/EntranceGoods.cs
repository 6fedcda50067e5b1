/*
 * Persistent goods-entrance header for a store, optionally tied to a delivery document. It holds
 * document number and date, an entrance number, and create, certify and receive times. Its order
 * lines come through the EntranceGoods-EntranceGoodsOrderDetails association.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class EntranceGoods : XPLiteObject
    {
        public EntranceGoods(Session session) : base(session) { }

        [Key(true)]
        public Guid EntranceGoodsId { get; set; }
        public Stores StoreId { get; set; }
        /// <summary>
        /// Reference to a delivery document; it can be left null.
        /// </summary>
        public DeliveryDocuments DeliveryDocumentId { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public string EntranceNumber { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        /// <summary>
        /// Lists the EntranceGoodsOrderDetails rows whose EntranceGoodsId references this entrance.
        /// </summary>
        [Association("EntranceGoods-EntranceGoodsOrderDetails")]
        public XPCollection<EntranceGoodsOrderDetails> EntranceGoodsOrderDetailsCollection => GetCollection<EntranceGoodsOrderDetails>(nameof(EntranceGoodsOrderDetailsCollection));
    }
}
