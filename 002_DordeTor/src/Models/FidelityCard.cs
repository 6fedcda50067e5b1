/*
 * Holds a loyalty card: the contact it belongs to, its type, its barcode, whether it is enabled,
 * and the store and time of activation.
 */
using System;


namespace DordeTor.Models
{
    public class FidelityCard
    {
        public string ContactId { get; set; }
        public int FidelityCardTypeId { get; set; }
        public string CardBarcode { get; set; }
        public bool IsEnabled { get; set; }
        public string ActivationStoreCode { get; set; }
        public int ActivationStoreId { get; set; }
        public DateTime ActivationTime { get; set; }
    }
}
