/*
 * Holds an order's delivery destination as plain settable data: a contact, an optional store code,
 * and a street address split into its parts down to region and country codes.
 */
using System;

namespace DordeTor.Models
{
    /// <summary>
    /// Where an order is delivered. DeliveryAddressId is the HQR alternative address, if any.
    /// </summary>
    public class DeliveryAddressDTO
    {
        /// <summary>
        /// A plain Guid rather than a nullable one, so this member always holds a value and cannot
        /// itself mark that no alternative address exists.
        /// </summary>
        public Guid DeliveryAddressId { get; set; }
        public string ExternalId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string DeliveryStoreCode { get; set; }
        public string StreetName { get; set; }
        public string StreetNumber { get; set; }
        public string ApartmentNumber { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        public string CountryCode { get; set; }
    }
}
