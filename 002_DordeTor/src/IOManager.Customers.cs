/*
 * Maps customers between the API model and the XPO entities Contacts, FidelityCards and
 * ContactClusters, all through the class's shared unitOfWork. SaveCustomerInDb checks the input
 * and resolves the store, country and card type. It then finds or creates a contact, copies over
 * the fields that have values, attaches or reuses a fidelity card and commits once. GetCustomers
 * and the lookup methods read the entities back in the other direction, and
 * SaveContactClustersInDb upserts clusters and their contact links. Small helpers validate email
 * addresses and trim or truncate strings.
 */
using System;
using System.Collections.Generic;
using System.Data;


using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;

using Microsoft.Extensions.Configuration;

using DordeTor.Models;
using IposCoreXPO;
using IposCoreXPO.HQR;
using System.Net.Mail;
using System.Linq;

namespace DordeTor
{
    public partial class IOManager
    {
        /// <summary>
        /// Upserts one contact from the API model and returns the same Customer instance. On return
        /// its CustomerId is set and, when a card was requested, so is FidelityCard.CardBarcode.
        /// Every explicit throw for bad input comes before any new Contacts or FidelityCards object
        /// is created in unitOfWork.
        /// </summary>
        public Customer SaveCustomerInDb(Customer apiCustomer)
        {
            LogHelper.LogInfo($"Starting saving contact {apiCustomer.ExternalId} in db");

            // The store with key 1 becomes the creation store of a new contact when the request
            // has no StoreCode.
            Stores firstStore = unitOfWork.GetObjectByKey<Stores>(1);
            // The country whose CodeISO2 is 'IT' is the default country for a new contact when
            // CountryCodeISO is empty.
            Countries italy = unitOfWork.FindObject<Countries>(CriteriaOperator.Parse("CodeISO2='IT'"));
            // Both collections load every row, and the Where calls at 43, 53 and 57 filter them in
            // memory with ordinary case-sensitive string equality.
            XPCollection<Stores> stores = new XPCollection<Stores>(unitOfWork);
            XPCollection<Countries> countries = new XPCollection<Countries>(unitOfWork);

            try
            {
                if (!string.IsNullOrEmpty(apiCustomer.EInvoiceCertifiedEmail) && !IsValidEmailAddress(apiCustomer.EInvoiceCertifiedEmail))
                {
                    LogHelper.LogInfo($"Invalid format of Electronic Invoice Certified Email: {apiCustomer.EInvoiceCertifiedEmail} ");
                    apiCustomer.EInvoiceCertifiedEmail = null;
                }

                Stores createStore = null;
                if (!string.IsNullOrEmpty(apiCustomer.StoreCode))
                {
                    // A StoreCode that matches no store is reported through RaiseEntityNotExists.
                    createStore = stores.Where(x => x.Code == apiCustomer.StoreCode).FirstOrDefault();
                    if (createStore == null)
                        RaiseEntityNotExists("Customer.StoreCode", apiCustomer.StoreCode);
                }

                Countries country = null;
                if (!string.IsNullOrEmpty(apiCustomer.CountryCodeISO))
                {
                    // The length of the code picks the column: a 2-character value like "IT" is
                    // matched against CodeISO2, and a 3-character value against CodeISO3. Any
                    // other length, such as 1 or 4 characters, throws.
                    if (apiCustomer.CountryCodeISO.Length == 2)
                    {
                        country = countries.Where(x => x.CodeISO2 == apiCustomer.CountryCodeISO).FirstOrDefault();
                    }
                    else if (apiCustomer.CountryCodeISO.Length == 3)
                    {
                        country = countries.Where(x => x.CodeISO3 == apiCustomer.CountryCodeISO).FirstOrDefault();
                    }
                    else
                    {
                        throw new Exception($"Customer.CountryCodeISO must be in ISO 3166 format (alpha-3 or alpha-2). Value={apiCustomer.CountryCodeISO}, ExternalId={apiCustomer.ExternalId}");
                    }
                    if (country == null)
                        RaiseEntityNotExists("Customer.CountryCodeISO", apiCustomer.CountryCodeISO);
                }

                // A legal person needs only LegalPersonName, while an individual needs both
                // FirstName and LastName.
                if (apiCustomer.IsLegalPerson)
                {
                    if (string.IsNullOrEmpty(apiCustomer.LegalPersonName))
                        throw new Exception("LegalEntityName is mandatory for legal persons");
                }
                else
                {
                    if (string.IsNullOrEmpty(apiCustomer.FirstName) || string.IsNullOrEmpty(apiCustomer.LastName))
                        throw new Exception("FirstName and LastName are mandatory for individual persons");
                }

                FidelityCardTypes fidelityCardType = null;
                Stores activationStore = null;
                if (apiCustomer.FidelityCard != null)
                {
                    // The card type is looked up by primary key, and ActivationStoreCode is
                    // matched against Stores.Code.
                    fidelityCardType = unitOfWork.GetObjectByKey<FidelityCardTypes>(apiCustomer.FidelityCard.FidelityCardTypeId);
                    if (fidelityCardType == null)
                        RaiseEntityNotExists("FidelityCard.FidelityCardTypeId", $"The FidelityCardType '{apiCustomer.FidelityCard.FidelityCardTypeId}' does not exist ");

                    activationStore = unitOfWork.FindObject<Stores>(CriteriaOperator.Parse("Code=?", apiCustomer.FidelityCard.ActivationStoreCode));
                    // If no store matches the activation code, the card is activated in
                    // defaultStore.
                    activationStore = activationStore ?? defaultStore;
                }

                Contacts contact = null;

                Guid contactId = Guid.Empty;
                // Only the first key present is used, in the order CustomerId, ExternalId, Email.
                // A CustomerId that matches nothing therefore creates a new contact, even if its
                // ExternalId is already stored on another one.
                if (apiCustomer.CustomerId != null)
                {
                    contactId = apiCustomer.CustomerId.Value;
                    contact = unitOfWork.GetObjectByKey<Contacts>(contactId);
                }
                else if (!string.IsNullOrEmpty(apiCustomer.ExternalId))
                {
                    contact = unitOfWork.FindObject<Contacts>(CriteriaOperator.Parse("ExternalCode=?", apiCustomer.ExternalId));
                }
                else if (!string.IsNullOrEmpty(apiCustomer.Email))
                {
                    contact = unitOfWork.FindObject<Contacts>(CriteriaOperator.Parse("Email=?", apiCustomer.Email));
                }
                else
                {
                    throw new Exception("The specified Key Field is invalid");
                }

                if (contact == null)
                {
                    // The duplicate fiscal-code check runs only for new contacts, and only when
                    // the country code is missing (treated as "IT") or starts with "IT". For
                    // example "ITA" is checked and "FR" is not. A match must also have the same
                    // IsLegalPerson, so one fiscal code can exist once as a legal person and once
                    // as an individual.
                    if (!string.IsNullOrEmpty(apiCustomer.FiscalCode) && (apiCustomer.CountryCodeISO ?? "IT").StartsWith("IT"))
                    {
                        Contacts anotherContact = unitOfWork.FindObject<Contacts>(CriteriaOperator.Parse("FiscalCode=? and IsLegalPerson = ?", apiCustomer.FiscalCode, apiCustomer.IsLegalPerson));
                        if (anotherContact != null)
                            throw new Exception($"Error creating new contact, The Fiscal Code {apiCustomer.FiscalCode} already exists in IPOS for the fidelityCard {anotherContact.ContactId} {anotherContact.FirstName} {anotherContact.LastName}");
                    }

                    contact = new Contacts(unitOfWork);
                    // CreateTime, ContactId and the defaults below are set only on creation, so an
                    // update never changes them here.
                    contact.CreateTime = apiCustomer.CreateTime ?? DateTime.Now;
                    if (contactId != Guid.Empty) contact.ContactId = contactId;
                    contact.CreateStoreId = createStore ?? firstStore;
                    contact.CountryId = country ?? italy;
                }

                // Common properties
                contact.ExternalCode = apiCustomer.ExternalId;
                // ExternalCode and NumericId are overwritten on every save, even with null. Most
                // fields further down change only when the input has a value.
                contact.NumericId = apiCustomer.CustomerNumber;

                contact.IsLegalPerson = apiCustomer.IsLegalPerson;
                // A legal person's name is stored in FirstName with an empty LastName.
                // GetCustomers reverses this mapping.
                if (apiCustomer.IsLegalPerson)
                {
                    contact.FirstName = apiCustomer.LegalPersonName;
                    contact.LastName = "";
                    contact.VatCode = apiCustomer.VatCode;
                }
                else
                {
                    contact.FirstName = apiCustomer.FirstName;
                    contact.LastName = apiCustomer.LastName;
                    // BirthDate and BirthCity are kept unchanged when the input omits them.
                    if (apiCustomer.BirthDate != null)
                    {
                        contact.BirthDate = apiCustomer.BirthDate;
                    }
                    if (!string.IsNullOrEmpty(apiCustomer.BirthCity))
                    {
                        contact.BirthCity = apiCustomer.BirthCity;
                    }

                    // Any Gender other than Male or Female leaves the stored code untouched, so an
                    // update cannot clear it.
                    switch (apiCustomer.Gender)
                    {
                        case Gender.Male: contact.Gender = "M"; break;
                        case Gender.Female: contact.Gender = "F"; break;
                        default: break;
                    }
                }
                // From here on a field is copied only when the input value is non-empty. An
                // omitted field keeps its stored value, and an empty string cannot clear one.
                if (!string.IsNullOrEmpty(apiCustomer.FiscalCode))
                {
                    contact.FiscalCode = apiCustomer.FiscalCode;
                }
                if (!string.IsNullOrEmpty(apiCustomer.StreetName))
                {
                    contact.StreetName = apiCustomer.StreetName;
                }
                if (!string.IsNullOrEmpty(apiCustomer.StreetNumber))
                {
                    contact.StreetNumber = apiCustomer.StreetNumber;
                }
                if (!string.IsNullOrEmpty(apiCustomer.ApartmentNumber))
                {
                    contact.ApartmentNumber = apiCustomer.ApartmentNumber;
                }
                if (!string.IsNullOrEmpty(apiCustomer.PostalCode))
                {
                    contact.PostalCode = apiCustomer.PostalCode;
                }
                if (!string.IsNullOrEmpty(apiCustomer.City))
                {
                    contact.City = apiCustomer.City;
                }
                if (!string.IsNullOrEmpty(apiCustomer.RegionCode))
                {
                    contact.RegionCode = apiCustomer.RegionCode;
                }
                if (country != null)
                {
                    contact.CountryId = country;
                }
                if (!string.IsNullOrEmpty(apiCustomer.LandlinePhoneNumber))
                {
                    contact.Tel = apiCustomer.LandlinePhoneNumber;
                }
                if (!string.IsNullOrEmpty(apiCustomer.MobilePhoneNumber))
                {
                    contact.Mobile = apiCustomer.MobilePhoneNumber;
                }
                if (!string.IsNullOrEmpty(apiCustomer.Email))
                {
                    contact.Email = apiCustomer.Email;
                }
                if (!string.IsNullOrEmpty(apiCustomer.Notes))
                {
                    contact.Notes = apiCustomer.Notes;
                }

                // An existing contact's creation store is replaced only when a valid StoreCode was
                // given.
                if (createStore != null)
                {
                    contact.CreateStoreId = createStore;
                }

                // One column holds either the certified email or the destination code, and the
                // email wins when both are present. GetCustomers splits them again by whether the
                // stored value contains '@'.
                string electronicInvoiceDestination = apiCustomer.EInvoiceCertifiedEmail ?? apiCustomer.EInvoiceDestinationCode;
                if (!string.IsNullOrEmpty(electronicInvoiceDestination))
                {
                    contact.EIDestinationCode = electronicInvoiceDestination;
                }

                // The consent flags are nullable, and null means leave the stored consent as it
                // is.
                if (apiCustomer.AuthMarketingNotifications.HasValue)
                {
                    contact.AuthMarketingNotifications = apiCustomer.AuthMarketingNotifications;
                }
                if (apiCustomer.AuthMarketingAnalysis.HasValue)
                {
                    contact.AuthMarketingAnalysis = apiCustomer.AuthMarketingAnalysis;
                }
                if (apiCustomer.AuthSensitiveData.HasValue)
                {
                    contact.AuthSensitiveData = apiCustomer.AuthSensitiveData;
                }
                if (apiCustomer.AuthThirdPartiesAnalysis.HasValue)
                {
                    contact.AuthThirdPartiesAnalysis = apiCustomer.AuthThirdPartiesAnalysis;
                }

                if (!string.IsNullOrEmpty(apiCustomer.PublicAdministrationCode))
                {
                    contact.PublicAdministrationCode = apiCustomer.PublicAdministrationCode;
                }
                if (apiCustomer.PublicAdministrationActivationDate != null)
                {
                    contact.PublicAdministrationActivationDate = apiCustomer.PublicAdministrationActivationDate;
                }
                if (apiCustomer.AuthSignTime != null)
                {
                    contact.PrivacySignTime = apiCustomer.AuthSignTime;
                }
                if (apiCustomer.FidelityCard != null)
                {
                    FidelityCards fidelityCard;

                    // A card is created only for a contact that has none. Otherwise the first
                    // existing card is used, and the incoming barcode, type and activation store
                    // are ignored.
                    if (contact.FidelityCardsCollection.Count == 0)
                    {
                        // Without a barcode a new one is generated from the card type's prefix.
                        if (apiCustomer.FidelityCard.CardBarcode == null)
                        {
                            fidelityCard = CreateVirtualFidelityCard(unitOfWork, contact, fidelityCardType, activationStore, apiCustomer.FidelityCard.ActivationTime);
                        }
                        else
                        {
                            // A given barcode must not already belong to a different contact.
                            // Comparing against contact also covers a contact that is not yet
                            // saved.
                            FidelityCards anotherFidelityCards = unitOfWork.FindObject<FidelityCards>(CriteriaOperator.Parse("CardBarcode = ? AND ContactId <> ?", apiCustomer.FidelityCard.CardBarcode, contact));
                            if (anotherFidelityCards != null)
                            {
                                throw new Exception($"The CardBarcode {apiCustomer.FidelityCard.CardBarcode} is already assinged to a different customer, with ContactId {contact.ContactId}");
                            }
                            fidelityCard = new FidelityCards(unitOfWork)
                            {
                                ContactId = contact,
                                CardBarcode = apiCustomer.FidelityCard.CardBarcode,
                                ActivationStoreId = activationStore,
                                ActivationTime = apiCustomer.FidelityCard.ActivationTime,
                                FidelityCardTypeId = fidelityCardType,
                                IsEnabled = true
                            };
                        }
                    }
                    else
                    {
                        fidelityCard = contact.FidelityCardsCollection[0];
                    }

                    // The chosen barcode is written back so the caller sees the generated or
                    // existing value.
                    apiCustomer.FidelityCard.CardBarcode = fidelityCard.CardBarcode;
                }

                if (apiCustomer.BirthdayChild1 != null)
                    contact.BirthDateChild1 = apiCustomer.BirthdayChild1;
                if (apiCustomer.BirthdayChild2 != null)
                    contact.BirthDateChild2 = apiCustomer.BirthdayChild2;
                if (apiCustomer.BirthdayChild3 != null)
                    contact.BirthDateChild3 = apiCustomer.BirthdayChild3;

                // This single commit saves the contact and any new card together. The barcode
                // counter was already committed separately inside CreateVirtualFidelityCard.
                unitOfWork.CommitChanges();

                LogHelper.LogInfo("Contact saved.");

                // The key is read after the commit and returned to the caller in the same object
                // it passed in.
                apiCustomer.CustomerId = contact.ContactId;
                return apiCustomer;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a card with a freshly generated EAN-13 barcode. The barcode comes from a separate
        /// data layer on ConnectionString inside its own explicit transaction. The card itself is
        /// created in the caller's uow and is saved only when the caller commits, so the consumed
        /// counter stays committed even if that later commit fails.
        /// </summary>
        private FidelityCards CreateVirtualFidelityCard(UnitOfWork uow, Contacts contact, FidelityCardTypes fidelityCardType, Stores activationStore, DateTime activationTime)
        {

            using UnitOfWork localUow = new UnitOfWork(ProgressivesHelper.CreateSimpleDataLayer(out IDisposable[] disposablesInCreateSimpleDataLayer, ConnectionString));
            try
            {
                // The generation runs inside this explicit transaction. The rollback at 327 undoes
                // it if generation or card construction throws.
                localUow.ExplicitBeginTransaction();
                // The counter is keyed by the "FidelityCards" name together with the card type's
                // Prefix.
                string barcode = ProgressivesHelper.GenerateNewCardBarcodeEAN13(localUow, "FidelityCards", fidelityCardType.Prefix);

                FidelityCards result = new FidelityCards(uow)
                {
                    ContactId = contact,
                    CardBarcode = barcode,
                    ActivationStoreId = activationStore,
                    ActivationTime = activationTime,
                    FidelityCardTypeId = fidelityCardType,
                    IsEnabled = true
                };

                localUow.ExplicitCommitTransaction();
                return result;
            }
            catch
            {
                // The transaction is rolled back before the exception is rethrown unchanged.
                localUow.ExplicitRollbackTransaction();
                throw;
            }
            finally
            {
                // These disposables are released on both success and failure. This happens before
                // the using declaration disposes localUow at the end of the method.
                if (disposablesInCreateSimpleDataLayer != null)
                {
                    foreach (IDisposable disposable in disposablesInCreateSimpleDataLayer)
                    {
                        disposable.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Upserts each cluster by Code and each of its details by the pair of contact and cluster.
        /// Everything is committed once at the end. An exception part-way through means this method
        /// commits nothing, and the objects already changed stay pending in unitOfWork.
        /// </summary>
        public void SaveContactClustersInDb(IList<ContactClusters> apiContactClusters)
        {
            // All clusters and all details are loaded and then searched in memory by the loops
            // below.
            XPCollection<ContactClusters> contactClusters = new XPCollection<ContactClusters>(unitOfWork);
            XPCollection<ContactClusterDetails> contactClusterDetails = new XPCollection<ContactClusterDetails>(unitOfWork);

            foreach (ContactClusters apiContactCluster in apiContactClusters)
            {
                // An empty Code throws, because Code is the match key for the upsert.
                if (string.IsNullOrEmpty(apiContactCluster.Code))
                    throw new Exception("Cluster Code is mandatory");

                ContactClusters contactCluster = contactClusters.Where(x => x.Code == apiContactCluster.Code).FirstOrDefault();

                if (contactCluster == null)
                {
                    contactCluster = new ContactClusters(unitOfWork);
                    contactCluster.Code = apiContactCluster.Code;
                }
                contactCluster.Name = apiContactCluster.Name;
                // The cluster's Notes column receives the API ExternalId.
                contactCluster.Notes = apiContactCluster.ExternalId;
                contactCluster.IsActive = apiContactCluster.IsActive;

                foreach (ContactClusterDetails apiContactClusterDetail in apiContactCluster.ContactClusterDetails)
                {
                    // Each detail must refer to an existing contact, and an unknown ContactId
                    // aborts the whole batch.
                    Contacts contact = unitOfWork.GetObjectByKey<Contacts>(apiContactClusterDetail.ContactId);
                    if (contact == null)
                        throw new Exception($"ContactId: '{apiContactClusterDetail.ContactId}' not found in IPOS!");

                    // An existing detail is reused only when both its contact and its cluster
                    // match, so the same contact can sit in several clusters.
                    ContactClusterDetails contactClusterDetail = contactClusterDetails.Where(x => x.ContactId.ContactId == contact.ContactId && x.ContactClusterId == contactCluster).FirstOrDefault();

                    if (contactClusterDetail == null)
                    {
                        contactClusterDetail = new ContactClusterDetails(unitOfWork);
                        contactClusterDetail.ContactId = contact;
                    }
                    contactClusterDetail.ContactExternalCode = apiContactClusterDetail.ContactExternalCode;
                    contactClusterDetail.IsEnabled = apiContactClusterDetail.IsEnabled;
                    contactClusterDetail.LastUpdateTime = apiContactClusterDetail.LastUpdateTime;

                    // Adding a detail to the association collection attaches a newly created
                    // detail to this cluster.
                    contactCluster.ContactClusterDetailsCollection.Add(contactClusterDetail);
                }
            }

            unitOfWork.CommitChanges();
        }

        public int GetFidelityCardPoints(string cardBarcode)
        {
            FidelityCards fidelityCard = unitOfWork.FindObject<FidelityCards>(CriteriaOperator.Parse("CardBarcode = ?", cardBarcode));
            if (fidelityCard == null)
                RaiseEntityNotExists("FidelityCard", cardBarcode);

            SprocParameter spFidelityCardId = new SprocParameter
            {
                Direction = SprocParameterDirection.Input,
                ParameterName = "@FidelityCardId",
                Value = fidelityCard.ContactId.ContactId,
                DbType = DBColumnType.Guid
            };

            return (int)unitOfWork.ExecuteSproc("FidelityCardGetPoints", spFidelityCardId).ResultSet[0].Rows[0].Values[0];
        }

        /// <summary>
        /// When contactId is given, only that contact is returned and fromDate and storeCode are
        /// ignored. Otherwise contacts updated strictly after fromDate are returned, optionally
        /// limited to those created in the store with storeCode.
        /// </summary>
        public virtual IList<Customer> GetCustomers(DateTime? fromDate = null, string storeCode = null, Guid? contactId = null)
        {
            IList<Customer> customers = new List<Customer>();
            IQueryable<Contacts> query;

            if (contactId != null)
            {
                query = unitOfWork.Query<Contacts>().Where(x => x.ContactId == contactId);
            }
            else
            {
                query = new XPQuery<Contacts>(unitOfWork).Where(x => x.LastUpdateTime > fromDate);

                if (storeCode != null)
                {
                    query = query.Where(x => x.CreateStoreId.Code == storeCode);
                }
            }
            foreach (Contacts c in query)
            {
                // FidelityCard is always non-null and carries the first card's barcode, or null
                // when the contact has no card. StoreCode is read through CreateStoreId. A
                // BirthDate before the year 1900 is returned as null, so 31 Dec 1899 comes back
                // empty. EIDestinationCode goes to EInvoiceCertifiedEmail if it contains '@' and
                // to EInvoiceDestinationCode otherwise.
                Customer customer = new Customer
                {
                    CustomerId = c.ContactId,
                    ExternalId = c.ExternalCode,
                    CreateTime = c.CreateTime,
                    ModifyTime = c.LastUpdateTime,
                    CustomerNumber = c.NumericId,

                    IsLegalPerson = c.IsLegalPerson,
                    LegalPersonName = c.IsLegalPerson ? c.FirstName : null,
                    FirstName = c.IsLegalPerson ? null : c.FirstName,
                    LastName = c.IsLegalPerson ? null : c.LastName,
                    VatCode = c.VatCode,
                    FiscalCode = c.FiscalCode,
                    BirthDate = c.BirthDate != null && c.BirthDate.Value.Year >= 1900 ? c.BirthDate : null,
                    BirthCity = c.BirthCity,

                    StreetName = c.StreetName,
                    StreetNumber = c.StreetNumber,
                    ApartmentNumber = c.ApartmentNumber,
                    PostalCode = c.PostalCode,
                    City = c.City,
                    RegionCode = c.RegionCode,

                    LandlinePhoneNumber = c.Tel,
                    MobilePhoneNumber = c.Mobile,
                    Email = c.Email,

                    Notes = c.Notes,

                    StoreCode = c.CreateStoreId.Code,

                    PublicAdministrationCode = c.PublicAdministrationCode,
                    PublicAdministrationActivationDate = c.PublicAdministrationActivationDate,
                    EInvoiceCertifiedEmail = c.EIDestinationCode != null && c.EIDestinationCode.Contains("@") ? c.EIDestinationCode : null,
                    EInvoiceDestinationCode = c.EIDestinationCode != null && !c.EIDestinationCode.Contains("@") ? c.EIDestinationCode : null,

                    AuthMarketingNotifications = c.AuthMarketingNotifications,
                    AuthMarketingAnalysis = c.AuthMarketingAnalysis,
                    AuthSensitiveData = c.AuthSensitiveData,
                    AuthThirdPartiesAnalysis = c.AuthThirdPartiesAnalysis,
                    AuthSignTime = c.PrivacySignTime,
                    FidelityCard = new FidelityCard { CardBarcode = c.FidelityCardsCollection.FirstOrDefault()?.CardBarcode },
                };

                // The country is always returned as its alpha-2 code, even if it was saved with an
                // alpha-3 one.
                if (c.CountryId != null)
                {
                    customer.CountryCodeISO = c.CountryId.CodeISO2;
                    customer.IsUE = c.CountryId.IsUE;
                }

                // Only the codes "M" and "F" map to a gender, and anything else, including null,
                // becomes Undefined.
                if (c.Gender == "M")
                {
                    customer.Gender = Gender.Male;
                }
                else if (c.Gender == "F")
                {
                    customer.Gender = Gender.Female;
                }
                else
                {
                    customer.Gender = Gender.Undefined;
                }

                customers.Add(customer);
            }

            return customers;
        }

        public Contacts GetContactByEmail(string email)
        {
            // Exact match on Email. It returns the first contact found, or null when none match.
            return unitOfWork.FindObject<Contacts>(CriteriaOperator.Parse("Email= ?", email));
        }

        public Contacts GetContactByFidelityCardBarcode(string fidelityCardBarcode)
        {
            // Returns the first contact that owns a card with this barcode, or null.
            return unitOfWork.Query<Contacts>().FirstOrDefault(x => x.FidelityCardsCollection.Any(card => card.CardBarcode == fidelityCardBarcode));
        }

        public List<FidelityCards> GetFidelityCards(DateTime contactsUpdatedAfter)
        {


            // Selects cards by the owning contact's LastUpdateTime, strictly after the given time.
            // Changes to a card alone do not bring it into the result.
            return unitOfWork.Query<FidelityCards>()
                .Where(fc => fc.ContactId.LastUpdateTime > contactsUpdatedAfter).ToList();
        }

        protected bool IsValidEmailAddress(string email)
        {
            // email must not be null, because Trim would throw here. SaveCustomerInDb checks for
            // null and empty before calling.
            string trimmedEmail = email.Trim();

            // A trailing '.' or '_' after trimming is rejected without parsing.
            if (trimmedEmail.EndsWith(".") || trimmedEmail.EndsWith("_"))
                return false;
            try
            {
                MailAddress address = new MailAddress(email);
                // Parsing uses the untrimmed input, but the parsed Address must equal the trimmed
                // input. Input with a display name and angle brackets parses, yet its Address is
                // only the bracketed part, so it fails. Any parse exception also yields false.
                return address.Address == trimmedEmail;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trims before measuring. For example "  abcdef " with maxLength 4 trims to "abcdef" and
        /// returns "abcd". Null returns null, and a negative maxLength makes Substring throw.
        /// </summary>
        protected string Left(string value, int maxLength)
        {
            if (value == null)
                return null;

            value = value.Trim();

            if (value.Length <= maxLength)
                return value;
            else
                return value.Substring(0, maxLength);
        }

        protected string ValueOrDefault(string value, string defaultValue, int maxLength)
        {
            // Null or empty selects defaultValue, and the default is trimmed and truncated too. A
            // value of only spaces is not empty, so ("   ", "N/A", 10) returns "" instead of the
            // default.
            string result = !string.IsNullOrEmpty(value) ? value : defaultValue;
            return Left(result, maxLength);
        }
    }
}
