/*
 * Shapes a fidelity card as a Fidelity__c record for an upsert, linked to its contact through
 * BELTELOR_ContactId__c.
 */
using System;

namespace DordeTor.Bridavio_Salesforce.Models
{
    public class FidelityAttributes
    {
        /// <summary>
        /// Read-only, so every instance names Fidelity__c as its type.
        /// </summary>
        public string type { get; } = "Fidelity__c";
    }

    /// <summary>
    /// A contact's fidelity card as Fidelity__c, keyed by BELTELOR_FidelityCardId__c.
    /// </summary>
    public class FidelityRecord
    {
        public FidelityAttributes attributes { get; set; }
        public string BELTELOR_ContactId__c { get; set; }
        public string BELTELOR_FidelityCardId__c { get; set; }
        public string BELTELOR_CardBarcode__c { get; set; }
        public bool BELTELOR_IsEnabled__c { get; set; }
        public int BELTELOR_ActivationStoreId__c { get; set; }
        public DateTime BELTELOR_ActivationTime__c { get; set; }
        /// <summary>
        /// Nullable, so a card with no known balance sends null rather than 0.
        /// </summary>
        public int? BELTELOR_PointsBalance__c { get; set; }
        public DateTime BELTELOR_PointsBalanceUpdateTime__c { get; set; }
    }
}
