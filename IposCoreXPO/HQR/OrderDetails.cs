/*
 * Persistent order line with a generated Guid key. It holds row number and type strings, product
 * identity, ordered and delivered quantities, gross, discount and net values, VAT reference, rate
 * and value, a sale state, action numbering and notes. It belongs to one order and owns its
 * discount rows through named associations.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class OrderDetails : XPLiteObject
    {
        public OrderDetails(Session session) : base(session) { }

        [Key(true)]
        public Guid OrderDetailId { get; set; }
        /// <summary>
        /// Child side of Orders-OrderDetails, which fills the order's OrderDetailsCollection.
        /// </summary>
        [Association("Orders-OrderDetails")]
        public Orders OrderId { get; set; }
        public int OrderDetailRowNumber { get; set; }
        public string RowType { get; set; }
        public string PrintType { get; set; }
        public string OperationType { get; set; }
        public Styles StyleId { get; set; }
        public string Barcode { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string UnitOfMeasureName { get; set; }
        /// <summary>
        /// OrderedQuantity and DeliveredQuantity are separate decimals; nothing here checks one
        /// against the other.
        /// </summary>
        public decimal OrderedQuantity { get; set; }
        public decimal DeliveredQuantity { get; set; }
        public decimal GrossUnitValueVatIncluded { get; set; }
        public decimal DiscountValue { get; set; }
        public decimal NetRowValueVatIncluded { get; set; }
        public Vats VatId { get; set; }
        public decimal VatRate { get; set; }
        public decimal VatValue { get; set; }
        /// <summary>
        /// DetailSaleState has only Invoiced, equal to 0, so a new line reads Invoiced until set
        /// otherwise.
        /// </summary>
        public DetailSaleState SaleState { get; set; }
        public int ActionIndex { get; set; }
        public int ActionIndexRowNumber { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Lists the OrderDetailDiscounts rows whose OrderDetailId references this line.
        /// </summary>
        [Association("OrderDetails-OrderDetailDiscounts")]
        public XPCollection<OrderDetailDiscounts> OrderDetailDiscountsCollection => GetCollection<OrderDetailDiscounts>(nameof(OrderDetailDiscountsCollection));
    }
}
