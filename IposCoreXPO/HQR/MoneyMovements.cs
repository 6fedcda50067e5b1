/*
 * Persistent money movement within a store day close, with create time, accounting cause, POS
 * payment type, amount and notes.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class MoneyMovements : XPLiteObject
    {
        public MoneyMovements(Session session) : base(session) { }

        [Key(true)]
        public Guid MoneyMovementId { get; set; }
        /// <summary>
        /// Child side of StoreDayCloses-MoneyMovements; the day close's collection loads rows
        /// through this reference.
        /// </summary>
        [Association("StoreDayCloses-MoneyMovements")]
        public StoreDayCloses StoreDayCloseId { get; set; }
        public DateTime CreateTime { get; set; }
        public CauseAccountantKeys CauseAccountantKeyId { get; set; }
        public PosPaymentTypes PosPaymentTypeId { get; set; }
        public decimal Amount { get; set; }
        public string Notes { get; set; }
    }
}
