/*
 * Shapes a product as a Product2 record for an upsert, linked to its family and subfamily by
 * numeric id. ProductAttributes fixes the type.
 */
using System;

namespace DordeTor.Bridavio_Salesforce.Models
{
    public class ProductAttributes
    {
        /// <summary>
        /// Read-only, so every instance sends Product2 as its type.
        /// </summary>
        public string type { get; } = "Product2";
    }

    /// <summary>
    /// A product as Product2, keyed by BELTELOR_ProductId__c; BELTELOR_StandardCost__c is the
    /// ACQ list price.
    /// </summary>
    public class ProductRecord
    {
        public ProductAttributes attributes { get; set; }
        public string BELTELOR_ProductId__c { get; set; }
        public string BELTELOR_ProdCode__c { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// These are plain int ids, so an unset family or subfamily goes out as 0, while the
        /// product's own key is text.
        /// </summary>
        public int BELTELOR_ProductFamilyId__c { get; set; }
        public int BELTELOR_ProductSubfamilyId__c { get; set; }
        public string BELTELOR_VatCode__c { get; set; }
        public int BELTELOR_WeightInGrams__c { get; set; }
        public int BELTELOR_VolumeInCm3__c { get; set; }
        public bool BELTELOR_IsNickelFree__c { get; set; }
        public DateTime? BELTELOR_DisableTime__c { get; set; }
        public string BELTELOR_Attribute6Name__c { get; set; }
        /// <summary>
        /// Nullable, so a product without an ACQ price sends null instead of 0.
        /// </summary>
        public decimal? BELTELOR_StandardCost__c { get; set; }
        public bool BELTELOR_MedicalDevice__c { get; set; }
        public bool BELTELOR_IsPosSaleEnabled__c { get; set; }
    }
}
