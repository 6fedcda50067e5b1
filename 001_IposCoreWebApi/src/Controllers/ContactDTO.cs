#nullable disable
using DevExpress.Xpo;
using DordeTor.Models;
using IposCoreXPO.HQR;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace IposCoreWebApi.Controllers
{
    /// <summary>
    /// Maps between the Contacts entity and the API shape. IsLegalPerson decides which name and
    /// personal fields are read and written.
    /// </summary>
    public class ContactDTO
    {
        /// <summary>
        /// Only the constructor from Contacts sets this. UpdateModel never reads it, so a value
        /// sent by a client cannot change which record is written.
        /// </summary>
        public Guid? ContactId { get; private set; }

        /// <summary>
        /// Email Of the user. Maximum 500 characters.
        /// </summary>
        [Required]
        [StringLength(500)]
        public string Email { get; set; }

        public bool IsLegalPerson { get; set; }

        /// <summary>
        /// The company's name may contain any type of characters, including Unicode and must be between 1 and 400 characters long.
        /// This is mandatory and only considered if the IsLegalPerson is true.
        /// </summary>
        [StringLength(400)]
        public String CompanyName { get; set; }

        /// <summary>
        /// Firstname of the user, must be between 1 and 400 characters long. Maximum 400 characters. 
        /// This is mandatory and only considered if the IsLegalPerson is false.
        /// </summary>
        [StringLength(400)]
        public String FirstName { get; set; }

        /// <summary>
        /// The Lastname may contain any type of characters, including Unicode and must be between 1 and 400 characters long. 
        /// Maximum 400 characters. This is mandatory and only considered if the IsLegalPerson is false.
        /// </summary>
        [StringLength(400)]
        public String LastName { get; set; }

        /// <summary>
        /// The IVA code (partita IVA). Maximum 50 characters.
        /// </summary>
        [StringLength(50)]
        public string VatCode { get; set; }

        /// <summary>
        /// The tax code (codice fiscale).
        /// </summary>
        [StringLength(50)]
        public string FiscalCode { get; set; }

        /// <summary>
        /// The street name (e.g: Main Street or Via Dante). Maximum 500 characters.
        /// </summary>
        [StringLength(500)]
        public string StreetName { get; set; }

        /// <summary> 
        ///  The street number of the address. Maximum 50 characters.
        /// </summary> 
        [StringLength(50)]
        public string StreetNumber { get; set; }

        /// <summary>  
        ///  The apartment number of the address (e.g: A80 o 525). Maximum 50 characters.
        ///  This value is only valid if it is not NULL, not empty and different than the code "NN".
        /// (The value "NN" corresponds to indeterminate value, "n/a" or empty).
        /// </summary>
        [StringLength(50)]
        public string ApartmentNumber { get; set; }

        /// <summary> 
        ///  The postal code of the city where the address is located. Maximum 50 characters.
        /// </summary> 
        [StringLength(50)]
        public string PostalCode { get; set; }

        /// <summary>
        ///  The city name of the city where the address is located. Maximum 400 characters.
        /// </summary> 
        [StringLength(400)]
        public string City { get; set; }

        /// <summary>
        ///  The 2 chars code indicating the abbreviated name of the province of the city. Example: RM.
        /// </summary>
        [StringLength(2)]
        public string RegionCode { get; set; }

        /// <summary> 
        ///  Code to Identify the Country where the address is located. This methods uses the ISO 3166-1 (alpha-2) the field. For instance for Italy transmit the value IT.
        /// </summary> 
        [StringLength(3)]
        public string CountryCodeISO2 { get; set; }

        /// <summary> 
        ///  Table field to store the customer's land-line phone number for the address 
        /// </summary>
        [StringLength(500)]
        public string Phone { get; set; }

        /// <summary>
        ///  Table field to store the customer's mobile number for the address
        /// </summary>
        [StringLength(500)]
        public string Mobile { get; set; }

        /// <summary>
        ///  Table field to store the customer's Fax  number for the address
        /// </summary>
        [StringLength(500)]
        public string Fax { get; set; }

        /// <summary>
        /// BirthDate Must Be a Reasonable Date in the Past could be null otherwise assume that it is not valid! This is mandatory and only considered if the IsLegalPerson is false.
        /// </summary>
        public DateTime? BirthDate { get; set; }

        /// <summary>
        /// Text for the city of birth for natural persons. For example : "Roma". This is mandatory and only considered if the IsLegalPerson is false.
        /// Maximum 100 characters.
        /// </summary>
        [StringLength(100)]
        public string BirthCity { get; set; }

        /// <summary>
        /// Indicates the gender of the client/contact. Maximum 1 character, allowed values: "M"=male, "F"=female, "U"=unknown. This is mandatory and only considered if the IsLegalPerson is false.
        /// </summary>
        [StringLength(1)]
        public string Gender { get; set; }

        /// <summary>
        /// Codice Destinatario. Maximum 256.
        /// </summary>
        [StringLength(256)]
        public string EIDestinationCode { get; set; }

        /// <summary>
        ///  Serial Numeric Internal code to the table contact, this id represent the customer number, and it is unique for each one of them.
        /// </summary>
        public int? CustomerNumber { get; set; }

        /// <summary>
        ///  The store where the customer has been created.
        /// </summary>
        public int? CreateStoreId { get; set; }

        /// <summary>
        ///  The store where the customer is preferred. e.g. check the discount only there.
        /// </summary>
        public int? PreferredStoreId { get; set; }

        /// <summary>
        /// Contact facebook username id/account. Maximum 50 characters.
        /// </summary>
        [StringLength(50)]
        public string FacebookId { get; set; }

        /// <summary>
        /// Contact twitter username id/account. Maximum 50 characters.
        /// </summary>
        [StringLength(50)]
        public string TwitterId { get; set; }

        /// <summary>
        /// Additional customer's information. Maximum 1000 characters.
        /// </summary>
        [StringLength(1000)]
        public string Notes { get; set; }

        /// <summary>
        /// Permission to contact the Customer to receive information about discounted offers and services. 
        /// </summary>
        public bool? AuthMarketingNotifications { get; set; }

        /// <summary>
        /// Permission to carry out profiling on the basis of the calculated purchases.
        /// </summary>
        public bool? AuthMarketingAnalysis { get; set; }

        /// <summary>
        ///  Permission to use for promotional purposes aggregate information such as age, sex, place of residence, level of education.
        /// </summary>
        public bool? AuthSensitiveData { get; set; }

        /// <summary>
        /// Permission to use for promotional purposes information on the types of goods purchased.
        /// </summary>
        public bool? AuthThirdPartiesAnalysis { get; set; }

        /// <summary>
        /// Time when the the record was created.
        /// </summary>
        public DateTime? CreateTime { get; set; }

        /// <summary>
        /// Time when the record was last updated.
        /// </summary>
        public DateTime? LastUpdateTime { get; set; }

        /// <summary>
        /// The last purchase date done by the customer/contact.
        /// </summary>
        public DateTime? LastPurchaseDate { get; set; }

        /// <summary>
        /// Readonly info.
        /// </summary>
        public string FidelityCardBarcode { get; set; }

        /// <summary>
        /// Email starts as "" rather than null. [Required] rejects empty strings by default, so a
        /// body without an email still fails validation.
        /// </summary>
        public ContactDTO()
        {
            this.Email = "";
        }

        /// <summary>
        /// Person-only fields (FirstName, LastName, BirthDate, BirthCity, Gender) come out null for
        /// legal persons. CompanyName and VatCode come out null for natural persons.
        /// </summary>
        public ContactDTO(Contacts model)
        {
            this.ContactId = model.ContactId;
            this.CustomerNumber = model.NumericId;
            this.Email = model.Email;
            this.IsLegalPerson = model.IsLegalPerson;
            // A company name has no column of its own and is stored in FirstName.
            this.CompanyName = this.IsLegalPerson ? model.FirstName : null;
            this.FirstName = !this.IsLegalPerson ? model.FirstName : null;
            this.LastName = !this.IsLegalPerson ? model.LastName : null;
            this.FiscalCode = model.FiscalCode;
            this.StreetName = model.StreetName;
            this.StreetNumber = model.StreetNumber;
            this.ApartmentNumber = model.ApartmentNumber;
            this.PostalCode = model.PostalCode;
            this.City = model.City;
            this.RegionCode = model.RegionCode;
            this.CountryCodeISO2 = model.CountryId?.CodeISO2;
            this.Phone = model.Tel;
            this.Mobile = model.Mobile;
            this.Fax = model.Fax;
            // VatCode is hidden for natural persons here, but UpdateModel writes it whatever
            // IsLegalPerson is.
            this.VatCode = this.IsLegalPerson ? model.VatCode : null;
            this.BirthDate = this.IsLegalPerson ? null : model.BirthDate;
            this.BirthCity = !this.IsLegalPerson ? model.BirthCity : null;
            this.Gender = !this.IsLegalPerson ? model.Gender : null;
            this.EIDestinationCode = model.EIDestinationCode;
            this.CreateStoreId = model.CreateStoreId?.StoreId;
            this.FacebookId = model.FacebookId;
            this.TwitterId = model.TwitterId;
            this.Notes = model.Notes;
            this.AuthMarketingNotifications = model.AuthMarketingNotifications;
            this.AuthMarketingAnalysis = model.AuthMarketingAnalysis;
            this.AuthSensitiveData = model.AuthSensitiveData;
            this.AuthThirdPartiesAnalysis = model.AuthThirdPartiesAnalysis;
            this.CreateTime = model.CreateTime;
            this.LastUpdateTime = model.LastUpdateTime;
            // The preferred store is kept as text in OlapUserId. It is exposed only when it parses
            // as an int and matches an existing Stores key; otherwise PreferredStoreId stays null.
            // This costs one extra lookup per contact.
            int olapUserId;
            if (int.TryParse(model.OlapUserId, out olapUserId) && model.Session.GetObjectByKey<Stores>(olapUserId) != null)
                this.PreferredStoreId = olapUserId;

            // Only the first card in collection order is exposed, even when a contact has several.
            if (model.FidelityCardsCollection.Count > 0)
            {
                this.FidelityCardBarcode = model.FidelityCardsCollection[0].CardBarcode;
            }
        }

        /// <summary>
        /// All lookups and their checks run before any field is assigned, so a bad country or store
        /// code throws with dbContact still unchanged. ContactId, CustomerNumber, CreateTime,
        /// LastUpdateTime, LastPurchaseDate and FidelityCardBarcode from the client are never
        /// written back.
        /// </summary>
        public Contacts UpdateModel(UnitOfWork uow, Contacts dbContact)
        {
            Countries country = uow.Query<Countries>().FirstOrDefault(x => x.CodeISO2 == this.CountryCodeISO2);
            // A null code is accepted. Only a non-null code with no matching country throws.
            if (this.CountryCodeISO2 != null && country == null)
                throw new Exception("The Country does not exist");
            Stores createStore = uow.Query<Stores>().FirstOrDefault(x => x.StoreId == this.CreateStoreId);
            // The same rule applies to stores: a null id is allowed, an unknown id throws.
            if (this.CreateStoreId.HasValue && createStore == null)
                throw new Exception("The Store does not exist (CreateStoreId)");
            Stores preferredStore = uow.Query<Stores>().FirstOrDefault(x => x.StoreId == this.PreferredStoreId);
            if (this.PreferredStoreId.HasValue && preferredStore == null)
                throw new Exception("The Store does not exist (PreferredStoreId)");

            // Sets 0 only when no number exists yet, so an existing customer number is never
            // overwritten.
            dbContact.NumericId ??= 0;
            dbContact.IsLegalPerson = this.IsLegalPerson;
            // For a legal person LastName is left as it was, not cleared.
            if (this.IsLegalPerson)
            {
                dbContact.FirstName = this.CompanyName;
            }
            else
            {
                dbContact.FirstName = this.FirstName;
                dbContact.LastName = this.LastName;
            }
            dbContact.FiscalCode = this.FiscalCode;
            dbContact.StreetName = this.StreetName;
            dbContact.StreetNumber = this.StreetNumber;
            dbContact.ApartmentNumber = this.ApartmentNumber;
            dbContact.PostalCode = this.PostalCode;
            dbContact.City = this.City;
            dbContact.RegionCode = this.RegionCode;
            // A null or unmatched country code leaves the lookup result, which is assigned as is.
            dbContact.CountryId = country;
            dbContact.Tel = this.Phone;
            dbContact.Mobile = this.Mobile;
            dbContact.Fax = this.Fax;
            dbContact.Email = this.Email;
            dbContact.VatCode = this.VatCode;
            dbContact.BirthDate = this.BirthDate;
            dbContact.BirthCity = this.BirthCity;
            dbContact.Gender = this.Gender;
            dbContact.EIDestinationCode = this.EIDestinationCode;
            dbContact.CreateStoreId = createStore;
            // The preferred store is written back as its StoreId in text, matching how the
            // constructor parses it. No preferred store clears the field.
            dbContact.OlapUserId = preferredStore != null ? preferredStore.StoreId.ToString() : null;
            dbContact.FacebookId = this.FacebookId;
            dbContact.TwitterId = this.TwitterId;
            dbContact.Notes = this.Notes;
            dbContact.AuthMarketingNotifications = this.AuthMarketingNotifications;
            dbContact.AuthMarketingAnalysis = this.AuthMarketingAnalysis;
            dbContact.AuthSensitiveData = this.AuthSensitiveData;
            dbContact.AuthThirdPartiesAnalysis = this.AuthThirdPartiesAnalysis;

            return dbContact;
        }

        /// <summary>
        /// Builds a new contact in the given UnitOfWork with a fresh Guid and local-time
        /// CreateTime, then applies the same mapping. If a lookup in UpdateModel throws, the new
        /// object stays in the UnitOfWork.
        /// </summary>
        public Contacts CreateModel(UnitOfWork uow)
        {
            Contacts dbContact = new Contacts(uow);
            dbContact.ContactId = Guid.NewGuid();
            dbContact.CreateTime = DateTime.Now;
            UpdateModel(uow, dbContact);
            return dbContact;
        }
    }
}
