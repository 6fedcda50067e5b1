/*
 * Persistent quantity total per style, store, year and cause group, with a modify time.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class MovementAggregates : XPLiteObject
    {
        public MovementAggregates(Session session) : base(session) { }

        /// <summary>
        /// String key without auto-generation, so the caller must build and set a unique value
        /// before saving.
        /// </summary>
        [Key]
        public string MovementAggregateId { get; set; }
        public Styles StyleId { get; set; }
        public Stores StoreId { get; set; }
        public short Year { get; set; }
        public CauseGroups CauseGroupId { get; set; }
        /// <summary>
        /// Quantity is an int here, while Movements.Quantity is a decimal.
        /// </summary>
        public int Quantity { get; set; }
        public DateTime ModifyTime { get; set; }
    }
}
