namespace DordeTor.Models
{
    /// <summary>
    /// Values of OrderDTO.SaleState set by DordeTor itself.
    /// </summary>
    public static class SaleState
    {
        /// <summary>
        /// The order's fulfillments have been written as sale receipts.
        /// </summary>
        public const int Fulfilled = 1;
    }
}
