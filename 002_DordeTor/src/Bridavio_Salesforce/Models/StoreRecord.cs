/*
 * Shapes a store as a Store__c record for an upsert. StoreAttributes fixes that type, and
 * StoreRecord carries the address, company and opening period under Salesforce field names.
 */
using System;

namespace DordeTor.Bridavio_Salesforce.Models
{
    public class StoreAttributes
    {
        /// <summary>
        /// Read-only, so every instance names Store__c.
        /// </summary>
        public string type { get; } = "Store__c";
    }

    /// <summary>
    /// A store as Store__c, keyed by BELTELOR_StoreId__c.
    /// </summary>
    public class StoreRecord
    {
        public StoreAttributes attributes { get; set; }
        public int BELTELOR_StoreId__c { get; set; }
        public string BELTELOR_Code__c { get; set; }
        public string Name { get; set; }
        public string BELTELOR_Description__c { get; set; }
        public int BELTELOR_CompanyId__c { get; set; }
        public bool BELTELOR_IsWarehouse__c { get; set; }
        /// <summary>
        /// Not nullable, so an unset open date goes out as DateTime.MinValue, while CloseDate below
        /// may be null.
        /// </summary>
        public DateTime BELTELOR_OpenDate__c { get; set; }
        public DateTime? BELTELOR_CloseDate__c { get; set; }
        public string BELTELOR_Notes__c { get; set; }
        public int BELTELOR_CashRegisterCount__c { get; set; }
        public string BELTELOR_Address__c { get; set; }
        public string BELTELOR_StreetNumber__c { get; set; }
        public string BELTELOR_PostalCode__c { get; set; }
        public string BELTELOR_City__c { get; set; }
        public string BELTELOR_RegionCode__c { get; set; }
        /// <summary>
        /// Nullable, so a store without a country id sends null rather than 0.
        /// </summary>
        public int? BELTELOR_CountryId__c { get; set; }
        public string BELTELOR_Tel__c { get; set; }
        public string BELTELOR_Email__c { get; set; }
        /// <summary>
        /// Latitude and longitude are nullable decimals, so a store without coordinates sends null
        /// for both.
        /// </summary>
        public decimal? BELTELOR_LocationLat__c { get; set; }
        public decimal? BELTELOR_LocationLong__c { get; set; }
    }
}
