/*
 * Persistent stock or sale movement row with a generated Guid key. It identifies store, cash
 * register, year and number, and records cause, style, barcode, quantity, currency, unit and row
 * values, VAT and related parties. It can hang from a receipt, a delivery line, an entrance line
 * or an inventory, each through its own association, and it owns its discounts.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Movements : XPLiteObject
    {
        public Movements(Session session) : base(session) { }

        [Key(true)]
        public Guid MovementId { get; set; }
        public Stores StoreId { get; set; }
        /// <summary>
        /// CashRegister is a byte, so register numbers range from 0 to 255.
        /// </summary>
        public byte CashRegister { get; set; }
        public short Year { get; set; }
        public int MovementNumber { get; set; }
        public DateTime MovementTime { get; set; }
        public DateTime SystemTime { get; set; }
        public Causes CauseId { get; set; }
        public char CSO { get; set; }
        public Styles StyleId { get; set; }
        public string Barcode { get; set; }
        public decimal Quantity { get; set; }
        public Currencies CurrencyId { get; set; }
        public decimal GrossUnitValueVatIncluded { get; set; }
        public decimal NetUnitValueVatIncluded { get; set; }
        public decimal NetUnitValueVatExcluded { get; set; }
        public decimal NetUnitCostVatExcluded { get; set; }
        public decimal NetRowValueVatIncluded { get; set; }
        public decimal RowDiscountValue { get; set; }
        public Vats VatId { get; set; }
        /// <summary>
        /// VatRate is a float here, while OrderDetails.VatRate is a decimal; moving a value between
        /// them needs an explicit cast.
        /// </summary>
        public float VatRate { get; set; }
        public Contacts RelatedClientId { get; set; }
        public FidelityCards FidelityCardId { get; set; }
        public SecuritySystemUser CashierUserId { get; set; }
        /// <summary>
        /// The four association references below are independent; nothing in this class limits how
        /// many of them are set on one movement.
        /// </summary>
        [Association("Receipts-Movements")]
        public Receipts ReceiptId { get; set; }
        public int ReceiptNumber { get; set; }
        public int ReceiptRowIndex { get; set; }
        [Association("DeliveryDocumentDetails-Movements")]
        public DeliveryDocumentDetails DeliveryDocumentDetailsId { get; set; }
        /// <summary>
        /// A plain nullable Guid with no association, kept separate from the
        /// EntranceGoodsOrderDetailId reference below.
        /// </summary>
        public Guid? EntranceGoodsDeliveryDetailId { get; set; }
        [Association("EntranceGoodsOrderDetails-Movements")]
        public EntranceGoodsOrderDetails EntranceGoodsOrderDetailId { get; set; }
        [Association("Inventories-Movements")]
        public Inventories InventoryId { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Lists the MovementDiscounts rows whose MovementId references this movement.
        /// </summary>
        [Association("Movements-MovementDiscounts")]
        public XPCollection<MovementDiscounts> MovementDiscountsCollection => GetCollection<MovementDiscounts>(nameof(MovementDiscountsCollection));
    }
}
