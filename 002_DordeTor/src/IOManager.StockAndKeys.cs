/*
 * Reads stock quantities, changed products and style/barcode links through the XPO unit of work,
 * translates keys in both directions through the ExportData mapping table, and writes incoming
 * customers into Contacts. Stock lookups either resolve a barcode to its style and sum
 * current-year movement aggregates per store, or run raw SQL against StyleStockView and attach one
 * barcode per style. Key lookups throw when no mapping row exists, and the Try variants wrap them
 * to return false instead. Customer saving uses its own Session. For each customer it validates
 * the input, finds or creates the contact by GUID or external code, and copies fields onto it,
 * stopping the run at the first error.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DordeTor.Models;
using IposCoreXPO.HQR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DordeTor
{
    public partial class IOManager
    {
        /// <summary>
        /// Returns one Stock per store for the barcode's style in the current calendar year, or an
        /// empty list when the barcode is unknown; a null storeCode means every store with
        /// aggregates.
        /// </summary>
        public List<Models.Stock> GetStockbyBarcode(string barcode, string storeCode)
        {
            List<Models.Stock> stocks = new List<Models.Stock>();

            XPQuery<MovementAggregates> movementAggregates = unitOfWork.Query<MovementAggregates>();

            List<MovementAggregates> list;

            StyleBarcodes styleBarcode = unitOfWork.FindObject<StyleBarcodes>(CriteriaOperator.Parse("Barcode=?", barcode));
            // An unknown barcode yields an empty list rather than an exception.
            if (styleBarcode == null) return stocks;

            if (storeCode == null)
            {
                // Grouping by store and taking the first row gives one representative aggregate
                // per store; its ModifyTime becomes the stock's ModifyTime, while the quantity is
                // computed separately below.
                list = movementAggregates.Where(x => x.StyleId.StyleId == styleBarcode.StyleId.StyleId && x.Year == DateTime.Now.Year)
                    .GroupBy(item => item.StoreId)
                    .Select(group => group.First()).ToList();
            }
            else
            {
                // With a store code, only aggregates of stores with that code enter the grouping.
                list = movementAggregates.Where(x => x.StyleId.StyleId == styleBarcode.StyleId.StyleId && x.StoreId.Code == storeCode && x.Year == DateTime.Now.Year)
                    .GroupBy(item => item.StoreId)
                    .Select(group => group.First()).ToList();
            }

            foreach (MovementAggregates item in list)
            {
                Models.Stock stock = new Models.Stock
                {
                    StoreCode = item.StoreId.Code,
                    Barcode = styleBarcode.Barcode,
                    ModifyTime = item.ModifyTime,
                };

                if (storeCode == null)
                {
                    // Available quantity is the sum of Quantity times the cause group's
                    // AvailableStockSign over all current-year rows for this style and store; for
                    // example, rows of 10 with sign 1 and 3 with sign -1 give 7.
                    stock.AvailableQuantity = movementAggregates.Where(x => x.StyleId.StyleId == styleBarcode.StyleId.StyleId && x.StoreId.Code == item.StoreId.Code && x.Year == DateTime.Now.Year).Sum(x => x.Quantity * x.CauseGroupId.AvailableStockSign);
                }
                else
                {
                    // In this branch every listed item already has storeCode, so filtering by
                    // storeCode matches filtering by item.StoreId.Code.
                    stock.AvailableQuantity = movementAggregates.Where(x => x.StyleId.StyleId == styleBarcode.StyleId.StyleId && x.StoreId.Code == storeCode && x.Year == DateTime.Now.Year).Sum(x => x.Quantity * x.CauseGroupId.AvailableStockSign);

                }
                stocks.Add(stock);
            }


            return stocks;
        }

        /// <summary>
        /// Returns current-year rows from StyleStockView whose ModifyTime lies between fromDate and
        /// toDate, both ends included as SQL BETWEEN does, optionally limited to one store code.
        /// </summary>
        public List<Models.Stock> GetStockByModifyTime(DateTime fromDate, DateTime toDate, string? storeCode)
        {
            List<Models.Stock> stocks = new List<Models.Stock>();

            // @p0, @p1 and @p2 bind in order to storeCode, fromDate and toDate in the call below;
            // a null @p0 makes the store condition true for every row.
            string sqlQuery = @"select 
	                SSV.StyleId, 
                    S.StoreId,
	                S.Code, 
	                SSV.AvailableStockQuantity,
                    SSV.ModifyTime
                from StyleStockView SSV
                    join stores S
                on S.StoreId = SSV.StoreId
                WHERE 
                    SSV.Year = YEAR(GETDATE())
	                AND  ((S.Code = @p0 AND @p0 is not null) OR @p0 is null)
	                AND SSV.ModifyTime  between @p1 and @p2";

            // Each result row becomes a StyleStock; AvailableStockQuantity is cast to int,
            // dropping any fractional part.
            foreach (StyleStock item in unitOfWork.GetObjectsFromQuery<StyleStock>(sqlQuery, storeCode, fromDate, toDate))
            {
                Models.Stock stock = new Models.Stock
                {
                    AvailableQuantity = (int) item.AvailableStockQuantity,
                    StoreCode = item.StoreCode,
                    ModifyTime = item.ModifyTime
                };

                // One extra query runs per row; when a style has several barcodes only the first
                // returned is used, and with none the Barcode stays unset.
                StyleBarcodes? barcode = unitOfWork.Query<StyleBarcodes>()
                    .Where(x => x.StyleId.StyleId == item.StyleId)
                    .FirstOrDefault();

                if (barcode != null)
                {
                    stock.Barcode = barcode.Barcode;
                }

                stocks.Add(stock);
            }
                


            return stocks;
        }

        /// <summary>
        /// Loads asynchronously the products changed strictly after modifiedAfter that are enabled
        /// for e-commerce.
        /// </summary>
        public async Task<List<Products>> GetModifiedProducts(DateTime modifiedAfter)
        {
            return await unitOfWork.Query<Products>()
                .Where(x => x.ModifyTime > modifiedAfter && x.IsEcommerceEnabled == true)
                .ToListAsync();
        }

        /// <summary>
        /// Returns null when no StyleBarcodes row has this barcode.
        /// </summary>
        public Styles? GetStyleFromBarcode(string barcode)
        {
            return unitOfWork.Query<StyleBarcodes>()
                .Where(x => x.Barcode == barcode)
                .FirstOrDefault()?.StyleId;
        }

        /// <summary>
        /// Returns the first barcode found for the style id, or null when the style has none; no
        /// ordering decides which of several barcodes comes back.
        /// </summary>
        public string? GetBarcodeFromStyle(int styleId)
        {
            return unitOfWork.Query<StyleBarcodes>()
                .Where(x => x.StyleId.StyleId == styleId)
                .FirstOrDefault()?.Barcode;
        }

        /// <summary>
        /// Matches ExportData on InternalKey and ExportType and converts ExportKey to T with
        /// Convert.ChangeType, so ExportKey "42" with T int gives 42. Throws when no row matches,
        /// and the conversion throws when the text does not fit T.
        /// </summary>
        public T GetExternalKey<T>(string internalKey, string exportType)
        {
            LogHelper.LogDebug($"Get export Key for internal key {internalKey} from table ExportData");
            var mapping = unitOfWork.Query<ExportData>()
                                .Where(x => x.InternalKey == internalKey)
                                .Where(x => x.ExportType == exportType)
                                .FirstOrDefault();

            if (mapping == null)
            {
                LogHelper.LogError($"No mapping found in ExportData for ExportType={exportType} and InternalKey={internalKey}");
                throw new Exception($"No mapping found in ExportData for ExportType={exportType} and InternalKey={internalKey}");
            }

            LogHelper.LogDebug($"{internalKey}  => {mapping.ExportKey}");

            return (T)Convert.ChangeType(mapping.ExportKey, typeof(T));
        }

        /// <summary>
        /// Any failure, a missing mapping or a failed conversion, yields false and default(T); a
        /// missing mapping is still logged as an error by GetExternalKey.
        /// </summary>
        public bool TryGetExternalKey<T>(string internalKey, string exportType, out T result)
        {
            try
            {
                result = GetExternalKey<T>(internalKey, exportType);
            }
            catch
            {
                result = default (T);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same contract as TryGetExternalKey, in the reverse direction through GetInternalKey.
        /// </summary>
        public bool TryGetInternalKey<T>(string externalKey, string exportType, out T result)
        {
            try
            {
                result = GetInternalKey<T>(externalKey, exportType);
            }
            catch
            {
                result = default(T);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirror of GetExternalKey: matches ExportKey and ExportType, converts InternalKey to T,
        /// and throws when no row matches.
        /// </summary>
        public T GetInternalKey<T>(string externalKey, string exportType)
        {
            LogHelper.LogDebug($"Get InternalKey for ExportKey {externalKey} from table ExportData");
            var mapping = unitOfWork.Query<ExportData>()
                                .Where(x => x.ExportKey == externalKey)
                                .Where(x => x.ExportType == exportType)
                                .FirstOrDefault();

            if (mapping == null)
            {
                LogHelper.LogError($"No mapping found in ExportData for ExportType={exportType} and ExportKey={externalKey}");
                throw new Exception($"No mapping found in ExportData for ExportType={exportType} and ExportKey={externalKey}");
            }

            LogHelper.LogDebug($"{externalKey}  => {mapping.InternalKey}");

            return (T)Convert.ChangeType(mapping.InternalKey, typeof(T));
        }

        /// <summary>
        /// The document number is matched against DocumentNumber, and only the first match for the
        /// export type is returned.
        /// </summary>
        public ExportData? GetExportDataByDocumentNumber(string documentNumber, string exportType)
        {
            return unitOfWork.Query<ExportData>()
                .Where(x => x.DocumentNumber == documentNumber)
                .Where(x => x.ExportType == exportType)
                .FirstOrDefault();
        }

        /// <summary>
        /// Creates or updates one Contacts row per customer on a new Session. Contacts are saved
        /// one by one as they are processed, so those handled before a failure stay saved.
        /// </summary>
        public virtual void SaveCustomersInDb(IList<Customer> apiCustomers)
        {
            LogHelper.LogInfo($"Starting saving {apiCustomers.Count} contacts in db");

            // The session is disposed when the method ends, including when an exception leaves it.
            using var session = new Session();
            // Set to true, so the first exception caught in the loop is rethrown and ends the run.
            bool stopOnFirstError = true;
            int errorcount = 0;

            // These are the fallbacks for customers without a usable store or country: the store
            // with key 1 and the country whose CodeISO2 is IT.
            Stores storeDefault = session.GetObjectByKey<Stores>(1);
            Countries countryDefault = session.FindObject<Countries>(CriteriaOperator.Parse("CodeISO2='IT'"));

            // Every store and country loaded on this session; they are searched in memory for each
            // customer.
            var stores = new XPCollection<Stores>(session);
            var countries = new XPCollection<Countries>(session);

            foreach (var apiCustomer in apiCustomers)
            {
                try
                {
                    if (!string.IsNullOrEmpty(apiCustomer.EInvoiceCertifiedEmail))
                    {
                        // An invalid certified email is cleared instead of failing the customer,
                        // so EIDestinationCode later falls back to EInvoiceDestinationCode.
                        if (!IsValidEmailAddress(apiCustomer.EInvoiceCertifiedEmail))
                        {
                            LogHelper.LogInfo($"Invalid format of Electronic Invoice Certified Email: {apiCustomer.EInvoiceCertifiedEmail} ");
                            apiCustomer.EInvoiceCertifiedEmail = null;
                        }
                    }

                    Stores? createStore = null;
                    if (!string.IsNullOrEmpty(apiCustomer.StoreCode))
                    {
                        createStore = stores
                                       .Where(x => x.Code == apiCustomer.StoreCode)
                                       .FirstOrDefault();

                        if (createStore == null)
                        {
                            // Called when the store code matches no store; if it returns without
                            // throwing, createStore stays null and the default store is used.
                            RaiseEntityNotExists("Customer.StoreCode", apiCustomer.StoreCode);
                        }
                    }

                    Countries? country = null;
                    if (!string.IsNullOrEmpty(apiCustomer.CountryCodeISO))
                    {
                        // Two-letter codes match CodeISO2 and three-letter codes match CodeISO3;
                        // any other length fails this customer.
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

                        if(country == null)
                        {
                            RaiseEntityNotExists("Customer.CountryCodeISO", apiCustomer.CountryCodeISO);
                        }
                      
                    }

                    //entity selection validations
                    if (apiCustomer.IsLegalPerson)
                    {
                        if (string.IsNullOrEmpty(apiCustomer.LegalPersonName))
                        {
                            throw new Exception("LegalEntityName is mandatory for legal persons");
                        }
                    }
                    else
                    {
                        // A natural person without a first or last name is skipped without any
                        // error: nothing is saved and errorcount is unchanged.
                        if (string.IsNullOrEmpty(apiCustomer.FirstName) || string.IsNullOrEmpty(apiCustomer.LastName))
                        {
                            continue;
                        }
                    }

                    Contacts theContact;

                    Guid contactGuid;
                    // An ExternalId that parses as a GUID is used as the contact's primary key;
                    // otherwise it is matched against ExternalCode, and contactGuid is left as
                    // Guid.Empty.
                    if (Guid.TryParse(apiCustomer.ExternalId, out contactGuid))
                    {
                        theContact = session.GetObjectByKey<Contacts>(contactGuid);
                    }
                    else
                    {
                        theContact = session.FindObject<Contacts>(CriteriaOperator.Parse("ExternalCode=?", apiCustomer.ExternalId));
                    }

                    if (theContact == null)
                    {
                        //Check for Codice Fiscale e Persona Fisica/Giuridica Only Italy
                        if (!string.IsNullOrEmpty(apiCustomer.FiscalCode) && (apiCustomer.CountryCodeISO ?? "IT").StartsWith("IT"))
                        {
                            // Runs only for new contacts with a fiscal code whose country code is
                            // missing or starts with IT; an existing contact with the same fiscal
                            // code and the same legal-person flag blocks creation.
                            Contacts? sameFiscalCode = session.FindObject<Contacts>(CriteriaOperator
                                .Parse(
                                    "FiscalCode=? and IsLegalPerson = ?",
                                    apiCustomer.FiscalCode,
                                    apiCustomer.IsLegalPerson)
                            );

                            if (sameFiscalCode != null)
                            {
                                throw new Exception($"Error creating new contact, The Fiscal Code {apiCustomer.FiscalCode} already exists in IPOS for the contact {sameFiscalCode.ContactId} {sameFiscalCode.FirstName} {sameFiscalCode.LastName}");
                            }
                        }
                        theContact = new Contacts(session);
                        theContact.CreateTime = apiCustomer.CreateTime ?? DateTime.Now;
                        // Guid.Empty means ExternalId was not a GUID, so the new contact keeps the
                        // ContactId it was created with.
                        if (contactGuid != Guid.Empty)
                        {
                            theContact.ContactId = contactGuid;
                        }
                    }

                    theContact.ExternalCode = apiCustomer.ExternalId;
                    theContact.NumericId = apiCustomer.CustomerNumber;
                    theContact.IsLegalPerson = apiCustomer.IsLegalPerson;
                    if (apiCustomer.IsLegalPerson)
                    {
                        // A legal person's name goes into FirstName, with LastName set to empty.
                        theContact.FirstName = apiCustomer.LegalPersonName;
                        theContact.LastName = "";
                    }
                    else
                    {
                        theContact.FirstName = apiCustomer.FirstName;
                        theContact.LastName = apiCustomer.LastName;
                    }

                    // Genders other than Male or Female leave any Gender already stored unchanged.
                    switch (apiCustomer.Gender)
                    {
                        case Gender.Male:
                            theContact.Gender = "M";
                            break;
                        case Gender.Female:
                            theContact.Gender = "F";
                            break;
                        default:
                            break;
                    }

                    theContact.VatCode = apiCustomer.VatCode;
                    theContact.FiscalCode = apiCustomer.FiscalCode;
                    theContact.BirthDate = apiCustomer.BirthDate;
                    theContact.BirthCity = apiCustomer.BirthCity;
                    theContact.StreetName = apiCustomer.StreetName;
                    theContact.StreetNumber = apiCustomer.StreetNumber;
                    theContact.ApartmentNumber = apiCustomer.ApartmentNumber;
                    theContact.PostalCode = apiCustomer.PostalCode;
                    theContact.City = apiCustomer.City;
                    theContact.RegionCode = apiCustomer.RegionCode;
                    // A missing or unmatched country or store falls back to the defaults loaded
                    // before the loop.
                    theContact.CountryId = country ?? countryDefault;
                    theContact.Tel = apiCustomer.LandlinePhoneNumber;
                    theContact.Mobile = apiCustomer.MobilePhoneNumber;
                    theContact.Email = apiCustomer.Email;
                    theContact.Notes = apiCustomer.Notes;
                    theContact.CreateStoreId = createStore ?? storeDefault;
                    theContact.PublicAdministrationCode = apiCustomer.PublicAdministrationCode;
                    theContact.PublicAdministrationActivationDate = apiCustomer.PublicAdministrationActivationDate;
                    // A certified email that is still set after validation takes precedence over
                    // the destination code.
                    theContact.EIDestinationCode = apiCustomer.EInvoiceCertifiedEmail ?? apiCustomer.EInvoiceDestinationCode;

                    // Consent flags are written only when provided, so a null keeps the stored
                    // value; PrivacySignTime below is copied even when null.
                    if (apiCustomer.AuthMarketingNotifications != null) theContact.AuthMarketingNotifications = apiCustomer.AuthMarketingNotifications;
                    if (apiCustomer.AuthMarketingAnalysis != null) theContact.AuthMarketingAnalysis = apiCustomer.AuthMarketingAnalysis;
                    if (apiCustomer.AuthSensitiveData != null) theContact.AuthSensitiveData = apiCustomer.AuthSensitiveData;
                    if (apiCustomer.AuthThirdPartiesAnalysis != null) theContact.AuthThirdPartiesAnalysis = apiCustomer.AuthThirdPartiesAnalysis;

                    theContact.PrivacySignTime = apiCustomer.AuthSignTime;

                    theContact.BirthDateChild1 = apiCustomer.BirthdayChild1;
                    theContact.BirthDateChild2 = apiCustomer.BirthdayChild2;
                    theContact.BirthDateChild3 = apiCustomer.BirthdayChild3;
                    // Each contact is saved on its own, which is why contacts processed before a
                    // failure remain saved.
                    theContact.Save();
                }
                catch (Exception ex)
                {
                    // With stopOnFirstError set, the first counted error is rethrown, so the final
                    // count is logged only when no error occurred.
                    errorcount++;
                    LogHelper.LogError($"Could not import Customer {apiCustomer.ExternalId} {apiCustomer.FirstName} {apiCustomer.LastName}", ex);
                    if (stopOnFirstError)
                    {
                        LogHelper.LogError("Stopped on first error, job canceled. Any contacts processed until now have been saved.", ex);
                        throw ex;
                    }
                }
            }

            // Reached only when no exception was rethrown; skipped customers are not part of the
            // count.
            LogHelper.LogInfo($"Finished saving contacts (Error Count {errorcount})");
        }
    }
}
