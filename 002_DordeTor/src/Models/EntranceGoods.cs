/*
 * Describes a receipt of goods at a store: a header tied to a delivery document through
 * DeliveryDocumentId, with store, document and timing data, and a list of rows giving a barcode,
 * lot number and arrived quantity.
 */
using System;

using System.Collections.Generic;

namespace DordeTor.Models
{
    public class EntranceGoods
    {
        public Guid DeliveryDocumentId { get; set; }
        public string EntranceNumber { get; set; }
        public Guid EntranceGoodsId { get; set; }
        public int StoreId { get; set; }
        public string StoreCode { get; set; }
        public DateTime CertifyTime { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime ReceiveTime { get; set; }
        public DateTime DocumentDate { get; set; }
        /// <summary>
        /// Not created here, so it is null until a list is assigned.
        /// </summary>
        public List<EntranceGoodsOrderDetail> EntranceGoodsOrderDetails { get; set; }
    }

    public class EntranceGoodsOrderDetail
    {
        public Guid EntranceGoodsOrderDetailId { get; set; }
        public int RowIndex { get; set; }
        public string Barcode { get; set; }
        public string LotNumber { get; set; }
        public decimal ArrivedQuantity { get; set; }
    }
}
