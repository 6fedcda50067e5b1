/*
 * Maps an extra address of a contact in HQR as an XPO persistent object, linked to the contact and
 * a country.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class AlternativeAddresses : XPLiteObject
    {
        public AlternativeAddresses(Session session) : base(session) { }

        /// <summary>
        /// Key(true) on a Guid key lets XPO generate the id for a new address.
        /// </summary>
        [Key(true)]
        public Guid AlternativeAddressId { get; set; }
        public string Code { get; set; }
        public Contacts ContactId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string StreetName { get; set; }
        public string StreetNumber { get; set; }
        public string ApartmentNumber { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        public Countries CountryId { get; set; }
        public string Tel { get; set; }
    }
}
