/*
 * Persistent order header with a generated Guid key. It holds number, external code and barcode,
 * order type, creating and delivery stores, contact, alternative address, user, currency and
 * payment type, nullable totals, POS permission flags, states, tracking, notes and lifecycle
 * times. Its lines and actions come through two named associations.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Orders : XPLiteObject
    {
        public Orders(Session session) : base(session) { }

        [Key(true)]
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public string ExternalCode { get; set; }
        public string Barcode { get; set; }
        public OrderTypes OrderTypeId { get; set; }
        /// <summary>
        /// CreateStoreId and DeliveryStoreId both reference Stores, giving two separate foreign
        /// keys to that table.
        /// </summary>
        public Stores CreateStoreId { get; set; }
        public Stores DeliveryStoreId { get; set; }
        public Contacts CreateContactId { get; set; }
        public AlternativeAddresses AlternativeAddressId { get; set; }
        public SecuritySystemUser CreateUserId { get; set; }
        public Currencies CurrencyId { get; set; }
        public PaymentTypes PaymentTypeId { get; set; }
        /// <summary>
        /// The three totals are nullable, and nothing in this class computes them from the order
        /// lines.
        /// </summary>
        public decimal? GrossValueVatIncluded { get; set; }
        public decimal? DiscountValue { get; set; }
        public decimal? NetValueVatIncluded { get; set; }
        /// <summary>
        /// These POS permission flags are nullable bools, so null stays distinct from false.
        /// </summary>
        public bool? PosAllowAddProducts { get; set; }
        public bool? PosAllowModifyContact { get; set; }
        public bool? PosAllowApplyPromotions { get; set; }
        public bool? PosAllowChangePrices { get; set; }
        public int ReceivedState { get; set; }
        /// <summary>
        /// OrderSaleState has only Accounted, equal to 0, so a new order reads Accounted until set
        /// otherwise.
        /// </summary>
        public OrderSaleState SaleState { get; set; }
        /// <summary>
        /// LastActionIndex is a plain int; nothing in this class keeps it in step with the
        /// ActionIndex values of actions or lines.
        /// </summary>
        public int LastActionIndex { get; set; }
        public string TrackingNumber { get; set; }
        public string Notes { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? ReceivedTime { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ModifyTime { get; set; }
        /// <summary>
        /// Lists the OrderDetails rows whose OrderId references this order.
        /// </summary>
        [Association("Orders-OrderDetails")]
        public XPCollection<OrderDetails> OrderDetailsCollection => GetCollection<OrderDetails>(nameof(OrderDetailsCollection));
        /// <summary>
        /// Lists the OrderActions rows whose OrderId references this order.
        /// </summary>
        [Association("Orders-OrderActions")]
        public XPCollection<OrderActions> OrderActionsCollection => GetCollection<OrderActions>(nameof(OrderActionsCollection));
    }
}
