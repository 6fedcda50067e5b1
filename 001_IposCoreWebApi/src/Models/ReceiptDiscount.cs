using System;

namespace IposCoreWebApi.Models
{
    /// <summary>
    /// Receipt Discount
    /// </summary>
    public class ReceiptDiscount
    {
        /// <summary>
        /// Receipt Discount unique identifier
        /// </summary>
        public Guid ReceiptDiscoutId { get; set; }

        /// <summary>
        /// Discount Cause Id
        /// </summary>
        public int DiscountCauseId { get; set; }

        /// <summary>
        /// Discount Cause Code
        /// </summary>
        public string? DiscountCauseCode { get; set; }

        /// <summary>
        /// Discount Value
        /// </summary>
        public decimal DiscountValue { get; set; }

        /// <summary>
        /// Discount Percentage
        /// </summary>
        public decimal DiscountPercentage { get; set; }

        /// <summary>
        /// Fidelity points used (when DiscountCause IPOS-301)
        /// </summary>
        public int FidelityPointsUsed { get; set; }

        /// <summary>
        /// Voucher code used
        /// </summary>
        public string? VoucherCode { get; set; }

    }
}
