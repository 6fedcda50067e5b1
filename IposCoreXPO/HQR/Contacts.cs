/*
 * Persistent contact record for XPO, keyed by a generated Guid. It holds identity, tax, address,
 * phone and social fields, consent flags, child birth dates and audit times. Country, country VAT
 * row and creating store are object references stored as foreign keys. Fidelity cards link back
 * through a named association whose collection side is declared here.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Contacts : XPLiteObject
    {
        public Contacts(Session session) : base(session) { }

        [Key(true)]
        public Guid ContactId { get; set; }
        public string ExternalCode { get; set; }
        /// <summary>
        /// NumericId is nullable and separate from the Guid key; nothing in this class keeps it
        /// unique.
        /// </summary>
        public int? NumericId { get; set; }
        public bool IsLegalPerson { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Gender { get; set; }
        public string VatCode { get; set; }
        public string FiscalCode { get; set; }
        public DateTime? BirthDate { get; set; }
        public string BirthCity { get; set; }
        public string StreetName { get; set; }
        public string StreetNumber { get; set; }
        public string ApartmentNumber { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        /// <summary>
        /// CountryId, CountryVatId and CreateStoreId hold objects that must come from this
        /// contact's session.
        /// </summary>
        public Countries CountryId { get; set; }
        public CountryVats CountryVatId { get; set; }
        public string Tel { get; set; }
        public string Mobile { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string Notes { get; set; }
        public Stores CreateStoreId { get; set; }
        public string OlapUserId { get; set; }
        public string FacebookId { get; set; }
        public string TwitterId { get; set; }
        /// <summary>
        /// These flags and the Auth consent flags below are nullable bools, so null stays distinct
        /// from an explicit false.
        /// </summary>
        public bool? RestrictedTrafficZone { get; set; }
        public bool? Lift { get; set; }
        public string PublicAdministrationCode { get; set; }
        public DateTime? PublicAdministrationActivationDate { get; set; }
        public string EIDestinationCode { get; set; }
        public bool? AuthMarketingNotifications { get; set; }
        public bool? AuthMarketingAnalysis { get; set; }
        public bool? AuthSensitiveData { get; set; }
        public bool? AuthThirdPartiesAnalysis { get; set; }
        public DateTime? PrivacySignTime { get; set; }
        public DateTime? BirthDateChild1 { get; set; }
        public DateTime? BirthDateChild2 { get; set; }
        public DateTime? BirthDateChild3 { get; set; }
        public DateTime? LastPurchaseDate { get; set; }
        /// <summary>
        /// CreateTime is a non-nullable DateTime, while LastUpdateTime may be null.
        /// </summary>
        public DateTime CreateTime { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        /// <summary>
        /// Collection side of Contacts-FidelityCards, listing the cards whose ContactId references
        /// this contact.
        /// </summary>
        [Association("Contacts-FidelityCards")]
        public XPCollection<FidelityCards> FidelityCardsCollection => GetCollection<FidelityCards>(nameof(FidelityCardsCollection));
    }
}
