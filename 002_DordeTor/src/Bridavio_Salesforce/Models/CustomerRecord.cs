/*
 * Shapes a contact as a Salesforce person Account for a collection upsert. CustomerAttributes
 * fixes the sObject type, and CustomerRecord carries the field values under their API names. Dates
 * other than birth and last purchase are DateTime values, and nullable types mark the fields that
 * may be left empty.
 */
using System;

namespace DordeTor.Bridavio_Salesforce.Models
{
    public class CustomerAttributes
    {
        /// <summary>
        /// Get-only with an initializer, so every instance reports Account and no caller can change
        /// the target object.
        /// </summary>
        public string type { get; } = "Account";
    }

    /// <summary>
    /// A contact as a person Account, keyed by BELTELOR_ContactId__c. Dates of birth and of last
    /// purchase are sent as yyyy-MM-dd text.
    /// </summary>
    public class CustomerRecord
    {
        public CustomerAttributes attributes { get; set; }
        public string BELTELOR_ContactId__c { get; set; }
        /// <summary>
        /// Nullable, unlike the string key above, so a contact with no numeric id stays null rather
        /// than 0.
        /// </summary>
        public int? BELTELOR_NumericId__c { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PersonMobilePhone { get; set; }
        public string PersonBirthdate { get; set; }
        public string BELTELOR_BirthCity__c { get; set; }
        public string PersonEmail { get; set; }
        public string BELTELOR_VatCode__c { get; set; }
        public string BELTELOR_FiscalCode__c { get; set; }
        public string ShippingStreet { get; set; }
        public string BELTELOR_ApartmentNumber__c { get; set; }
        public string ShippingPostalCode { get; set; }
        public string ShippingCity { get; set; }
        public string ShippingState { get; set; }
        public string ShippingCountry { get; set; }
        public bool? BELTELOR_RestrictedTrafficZone__c { get; set; }
        public bool? BELTELOR_Lift__c { get; set; }
        /// <summary>
        /// Not nullable: a record built without setting it holds DateTime.MinValue rather than an
        /// empty value.
        /// </summary>
        public DateTime BELTELOR_RegisteredDate__c { get; set; }
        public DateTime BELTELOR_CreateTime__c { get; set; }
        public string BELTELOR_FacebookId__c { get; set; }
        public string BELTELOR_TwitterId__c { get; set; }
        public string BELTELOR_Notes__c { get; set; }
        public string BELTELOR_Gender__c { get; set; }
        public int? BELTELOR_CreateStoreId__c { get; set; }
        public string BELTELOR_Preferedstoreid__c { get; set; }
        public string BELTELOR_LastPurchaseDate__c { get; set; }
        public string BELTELOR_CountryVatId__c { get; set; }
        /// <summary>
        /// Plain bool, so a missing value reads as false, while the consent flags below keep null
        /// apart from false.
        /// </summary>
        public bool BELTELOR_IsLegalPerson__c { get; set; }
        public bool? BELTELOR_AuthMarketingNotifications__c { get; set; }
        public bool? BELTELOR_AuthMarketingAnalysis__c { get; set; }
        public bool? BELTELOR_AuthSensitiveData__c { get; set; }
        public bool? BELTELOR_AuthThirdPartiesAnalysis__c { get; set; }
        public string BELTELOR_PEC__c { get; set; }
        public string BELTELOR_EIDestinationCode__c { get; set; }
    }
}
