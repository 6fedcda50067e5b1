/*
 * One movement of a voucher's value at a store cash register, with its movement number and time
 * and the optional receipt id, day and number. VoucherCode holds the Vouchers object itself and
 * links the row to Vouchers.VoucherMovementsCollection.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class VoucherMovements : XPLiteObject
    {
        public VoucherMovements(Session session) : base(session) { }

        [Key(true)]
        public Guid VoucherMovementId { get; set; }
        [Association("Vouchers-VoucherMovements")]
        public Vouchers VoucherCode { get; set; }
        public Stores StoreId { get; set; }
        public byte CashRegister { get; set; }
        public int MovementNumber { get; set; }
        public DateTime MovementTime { get; set; }
        public Guid? ReceiptId { get; set; }
        public DateTime ReceiptDay { get; set; }
        public int ReceiptNumber { get; set; }
        public decimal Value { get; set; }
    }
}
