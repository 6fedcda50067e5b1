/*
 * Describes a store as exchanged with partners: its company, address, opening period and warehouse
 * flag, as plain settable properties.
 */
using System;

namespace DordeTor.Models
{
    /// <summary>
    /// A store with its company, address and opening period. A null CloseDate means open.
    /// </summary>
    public class Store
    {
        public string Code { get; set; }
        /// <summary>
        /// Code and ExternalId are kept apart, so a store can hold a partner key beside its own
        /// code.
        /// </summary>
        public string ExternalId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// Spelled CompanyExteralId; any code or mapping that names it must use that spelling.
        /// </summary>
        public string CompanyExteralId { get; set; }
        public string FiscalCode { get; set; }
        public string VatCode { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string CountryCode { get; set; }
        public string RegionCode { get; set; }
        public string City { get; set; }
        public string Address { get; set; }
        public string StreetNumber { get; set; }
        public string ApartmentNumber { get; set; }
        public string PostalCode { get; set; }
        /// <summary>
        /// Nullable, unlike StoreRecord's BELTELOR_OpenDate__c, so a store with no known opening
        /// stays null here.
        /// </summary>
        public DateTime? OpenDate { get; set; }
        public DateTime? CloseDate { get; set; }
        public string BusinessHours { get; set; }
        public bool IsWarehouse { get; set; }
        public string Notes { get; set; }
    }
}
