using System;

namespace IposCoreWebApi.Models
{
    /// <summary>
    /// Receipt Payment
    /// </summary>
    public class ReceiptPayment
    {
        /// <summary>
        /// Receipt Payment unique identifier
        /// </summary>
        public Guid ReceiptPaymentId { get; set; }

        /// <summary>
        /// Payment Type Id
        /// </summary>
        public int PaymentTypeId { get; set; }
        /// <summary>
        /// Payment Type Code
        /// </summary>
        public string? PaymentTypeCode { get; set; }

        /// <summary>
        /// Payment Amount
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Voucher code used
        /// </summary>
        public string? VoucherCode { get; set; }

    }
}
