/*
 * A voucher issued by a generator or a promotion at a store cash register. It has an optional
 * contact, a currency, a discount value and percentage, and creation data. It also records
 * activation, validity, expiry and disable times, and its value movements load through
 * VoucherMovementsCollection.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Vouchers : XPLiteObject
    {
        public Vouchers(Session session) : base(session) { }

        /// <summary>
        /// Not generated: the code must be set before saving, and it is the key that
        /// VoucherMovements.VoucherCode refers to.
        /// </summary>
        [Key]
        public string VoucherCode { get; set; }
        public int VoucherNumber { get; set; }
        public VoucherGenerators VoucherGeneratorId { get; set; }
        [Association("Promotions-Vouchers")]
        public Promotions PromotionId { get; set; }
        public Stores StoreId { get; set; }
        public byte CashRegister { get; set; }
        /// <summary>
        /// A raw Guid, not a Contacts reference as on Receipts.
        /// </summary>
        public Guid? ContactId { get; set; }
        public Currencies CurrencyId { get; set; }
        public decimal DiscountValue { get; set; }
        public decimal DiscountPercentage { get; set; }
        public DateTime CreateTime { get; set; }
        public SecuritySystemUser CreateUserId { get; set; }
        public DateTime? ActivationTime { get; set; }
        public DateTime? ValidityStartDate { get; set; }
        public DateTime? ExpireDate { get; set; }
        public DateTime? DisableTime { get; set; }
        [Association("Vouchers-VoucherMovements")]
        public XPCollection<VoucherMovements> VoucherMovementsCollection => GetCollection<VoucherMovements>(nameof(VoucherMovementsCollection));
    }
}
