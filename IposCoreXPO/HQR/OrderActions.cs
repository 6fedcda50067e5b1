/*
 * Persistent action on an order, numbered by ActionIndex and ActionIndexRowNumber. It records a
 * type, an integer state, the creation time and user, an optional amount, a voucher value and a
 * payment type code.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class OrderActions : XPLiteObject
    {
        public OrderActions(Session session) : base(session) { }

        [Key(true)]
        public Guid OrderActionId { get; set; }
        /// <summary>
        /// Child side of Orders-OrderActions, which fills the order's OrderActionsCollection.
        /// </summary>
        [Association("Orders-OrderActions")]
        public Orders OrderId { get; set; }
        public int ActionIndex { get; set; }
        public int ActionIndexRowNumber { get; set; }
        public string ActionType { get; set; }
        public int ActionState { get; set; }
        public DateTime CreateTime { get; set; }
        public SecuritySystemUser CreateUserId { get; set; }
        /// <summary>
        /// Amount is nullable, while VoucherValue always holds a decimal, defaulting to 0.
        /// </summary>
        public decimal? Amount { get; set; }
        public decimal VoucherValue { get; set; }
        public string PaymentTypeCode { get; set; }
    }
}
