/*
 * Carries a contact between partners and HQR: identity, personal and fiscal data, address, consent
 * flags and an optional fidelity card. All of these are settable properties, with nullable types
 * where a value may be absent.
 */
using System;

namespace DordeTor.Models
{
    /// <summary>
    /// A contact as exchanged with partners. ExternalId is the partner's key; CustomerId is the
    /// HQR ContactId once saved.
    /// </summary>
    public class Customer
    {
        /// <summary>
        /// Guid? so that an unsaved contact carries null rather than Guid.Empty.
        /// </summary>
        public Guid? CustomerId { get; set; }
        public string ExternalId { get; set; }
        public int? CustomerNumber { get; set; }
        public DateTime? CreateTime { get; set; }
        public DateTime? ModifyTime { get; set; }
        public bool IsLegalPerson { get; set; }
        public string LegalPersonName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Not nullable: an unset gender takes the enum's default value.
        /// </summary>
        public Gender Gender { get; set; }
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
        public string CountryCodeISO { get; set; }
        /// <summary>
        /// Plain bool, so a contact built without it counts as not UE.
        /// </summary>
        public bool IsUE { get; set; }
        public string LandlinePhoneNumber { get; set; }
        public string MobilePhoneNumber { get; set; }
        public string Email { get; set; }
        public string Notes { get; set; }
        public string StoreCode { get; set; }
        public string PublicAdministrationCode { get; set; }
        public DateTime? PublicAdministrationActivationDate { get; set; }
        public string EInvoiceCertifiedEmail { get; set; }
        public string EInvoiceDestinationCode { get; set; }
        /// <summary>
        /// Consent flags are bool?, so null keeps "not stated" apart from a refusal (false).
        /// </summary>
        public bool? AuthMarketingNotifications { get; set; }
        public bool? AuthMarketingAnalysis { get; set; }
        public bool? AuthSensitiveData { get; set; }
        public bool? AuthThirdPartiesAnalysis { get; set; }
        public DateTime? AuthSignTime { get; set; }
        /// <summary>
        /// There are three fixed slots for children's birthdays; a fourth child has no field.
        /// </summary>
        public DateTime? BirthdayChild1 { get; set; }
        public DateTime? BirthdayChild2 { get; set; }
        public DateTime? BirthdayChild3 { get; set; }
        /// <summary>
        /// May stay null for a contact without a card.
        /// </summary>
        public FidelityCard FidelityCard { get; set; }
    }
}
