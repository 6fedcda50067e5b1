namespace IposCoreWebApi.Models
{
    /// <summary>
    /// Money Movements (Cash Cards, ...)
    /// </summary>
    public class MoneyMovements
    {
        /// <summary>
        /// Money Movement unique identifier
        /// </summary>
        public Guid MoneyMovementId { get; set; }

        /// <summary>
        /// Money Movement creation date/time
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// Money Movement Cause
        /// </summary>
        public string CauseCode { get; set; }

        /// <summary>
        /// Payment Type Code
        /// </summary>
        public string? PaymentTypeCode { get; set; }

        /// <summary>
        /// Amount
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Notes
        /// </summary>
        public string? Notes { get; set; }

    }
}
