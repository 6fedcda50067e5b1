/*
 * Moves data between a Shopify store, reached through ShopifySharp services, and the IPOS
 * database, reached through the inherited IOManager helpers. Run picks one operation by name and
 * blocks until it ends. Most operations read a per-entity timestamp, process what changed since,
 * and store the run's start time at the end, so a run that throws out of its loop keeps the old
 * timestamp and repeats its work next time. Shopify and IPOS ids are linked through key-map
 * entries: order rows and stock export resolve variants through the style map that MapStyles or
 * ExportProducts fill, and voucher sync reads its maps so no movement is sent or booked twice.
 */
using DevExpress.Xpo;
using DordeTor.Models;
using IposCoreXPO.HQR;
using Microsoft.Extensions.Configuration;
using NLog;
using ShopifySharp;
using ShopifySharp.Filters;
using ShopifySharp.Lists;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static DordeTor.IOManager;

namespace DordeTor
{
    /// <summary>
    /// Every method builds its own ShopifySharp services from the URL and access key read in the
    /// constructor; the only other state the methods share is the inherited unit of work,
    /// timestamps and key maps.
    /// </summary>
    public class ShopifyIOManager : IOManager
    {
        #region Shopify Variables

        /// <summary>
        /// All settings come from the configuration's connection strings section and are read once,
        /// when the manager is built.
        /// </summary>
        private readonly string shpapApiKey;
        private readonly string shpapURL;
        private readonly string shpapStoreCode;
        private readonly string shpapStoreId;
        private readonly string shpapFidelityCardTypeId;
        /// <summary>
        /// IPOS StyleId of the gift card article. Order rows whose variant maps to this style are
        /// flagged as gift cards, and MapStyles looks up this style's barcode to record its variant
        /// under GiftCard.
        /// </summary>
        private readonly int shpapGiftCard;
        /// <summary>
        /// Copied onto every imported order as its voucher generator.
        /// </summary>
        private readonly int shpapVoucherGeneratorId;
        private readonly int shpapVoucherGeneratorNumber;

        /// <summary>
        /// Keys of customer metafields in the custom namespace. UpdateCustomerMetaFields writes
        /// them and ConvertToCustomerDTO reads them back, so renaming a key cuts the link to
        /// metafields already stored under the old name.
        /// </summary>
        private const string META_fidelity_card = "fidelity_card";
        private const string META_loyaltyPoints = "loyalty_points";
        private const string META_loyalty_points_updated_at_time = "loyalty_points_updated_at_time";
        private const string META_birth_date_child1 = "birth_date_child1";
        private const string META_birth_date_child2 = "birth_date_child2";
        private const string META_birth_date_child3 = "birth_date_child3";
        private const string META_birthday = "birthday";
        private const string META_auth_marketing_analysis = "auth_marketing_analysis";
        /// <summary>
        /// The privacy sign time is stored under auth_updated_at_time. It is written and parsed in
        /// the MM/dd/yyyy HH:mm:ss format on both sides.
        /// </summary>
        private const string META_privacy_signed_time = "auth_updated_at_time";
        private const string META_auth_third_parties = "auth_third_parties";
        private const string META_auth_marketing_notifications_sms = "auth_marketing_notification_sms";
        private const string META_auth_marketing_notifications_email = "auth_marketing_notification_email";
        private const string META_store_code = "store_code";
        #endregion

        /// <summary>
        /// The source name passed to the base is ApiEntitySource.SHPAP, the same value the lookups
        /// below use to build key-map names such as SHPAP-Styles.
        /// </summary>
        public ShopifyIOManager(UnitOfWork unitOfWork, string connectionString) : base(connectionString, ApiEntitySource.SHPAP.ToString(), unitOfWork)
        {
            shpapApiKey = Program.Config.GetConnectionString("shpapApiKey");
            shpapURL = Program.Config.GetConnectionString("shpapURL");
            shpapStoreCode = Program.Config.GetConnectionString("shpapStoreCode");
            shpapStoreId = Program.Config.GetConnectionString("shpapStoreId");
            shpapFidelityCardTypeId = Program.Config.GetConnectionString("shpapFidelityCardTypeId");
            // Convert.ToInt32 turns a missing setting (null) into 0 and throws FormatException on
            // non-numeric text, so a bad value stops construction.
            shpapGiftCard = Convert.ToInt32(Program.Config.GetConnectionString("shpapGiftCard"));
            shpapVoucherGeneratorId = Convert.ToInt32(voucherGeneratorId);
            // The retry policy applies to every ShopifySharp service created afterwards, in this
            // class and elsewhere in the process. It retries requests the shop refuses with 429.
            ShopifyService.SetGlobalExecutionPolicy(new RetryExecutionPolicy(true));
        }

        /// <summary>
        /// Each case waits on its task, so a failure surfaces wrapped in an AggregateException. A
        /// null or unknown operation name reaches the default branch and throws.
        /// </summary>
        public void Run(string operationType)
        {
            switch (operationType)
            {
                case "IMPORT-CUSTOMERS":
                    ImportCustomers().Wait();
                    break;
                case "IMPORT-ALL":
                    // Customers are imported before orders, so the order run finds customers
                    // already saved; each order's customer is processed again anyway.
                    ImportCustomers().Wait();
                    ImportOrders().Wait();
                    break;
                case "EXPORT-CUSTOMERS":
                    ExportCustomers().Wait();
                    break;
                case "EXPORT-FIDELITYPOINTS":
                    ExportFidelityPoints().Wait();
                    break;
                case "MAP-STYLES":
                    MapStyles().Wait();
                    break;
                case "EXPORT-STOCK":
                    ExportStocks().Wait();
                    break;
                case "EXPORT-PRODUCTS":
                    ExportProducts().Wait();
                    break;
                case "MAP-PRODUCTS":
                    MapProducts().Wait();
                    break;
                // TEST-CONNECTION lists gift cards rather than calling TestConnection; a
                // ShopifyException there is printed to the console and not thrown.
                case "TEST-CONNECTION":
                    ListGiftCards().Wait();
                    break;
                case "SYNC-VOUCHERS":
                    SyncVouchers().Wait();
                    break;
                default:
                    throw new Exception("OperationType not set - call this program with the operation type argument. Example: DordeTor.exe IMPORT-CUSTOMERS");

            }
        }

        /// <summary>
        /// Lists the store's locations and logs each name. Any exception inside the try, including
        /// a null result, is caught and reported on the console, so the method does not throw.
        /// </summary>
        public async Task TestConnection()
        {
            try
            {


                var service = new LocationService(shpapURL, shpapApiKey);
                var products = await service.ListAsync();
                if (products != null && products.Items.Count() > 0)
                {
                    LogHelper.LogDebug("Connection ok ");
                }

                foreach (var product in products.Items)
                {


                    LogHelper.LogDebug(product.Name ?? "");


                }
            }
            catch (Exception)
            {
                Console.WriteLine("Error: connection not set, please check the URL and the access token ");
            }
        }

        /// <summary>
        /// Imports one order by id with the same steps as ImportOrders: the order is saved first,
        /// then its customer is saved and the customer's metafields are refreshed. No timestamp is
        /// read or written.
        /// </summary>
        public async Task ImportOrder(long shopifyOrderId)
        {
            OrderService orderService = new OrderService(shpapURL, shpapApiKey);

            LogHelper.LogDebug($"Download from Shopify order with the id {shopifyOrderId} ");
            Order sfOrder = await orderService.GetAsync(shopifyOrderId);
            OrderDTO iposOrder = ConvertToOrderDTO(sfOrder);
            SaveOrderInDb(iposOrder);
            await ProcessCustomer(sfOrder.Customer);
        }

        private async Task ImportOrders()
        {

            // Orders are selected by creation time from the stored timestamp, with any status.
            // Updates to older orders are not fetched by this query. The start time is stored once
            // every order is saved, so a failed order and orders created during the run are read
            // again by the next run.
            DateTime startOfImport = DateTime.Now;
            // The stored value is the start time that the previous complete run wrote.
            DateTime ts = GetTimestamp(IOManager.ApiEntity.Orders);
            IEnumerable<Order> sfOrders = await GetOrdersCreatedAfter(ts);

            foreach (Order sfOrder in sfOrders)
            {

                // ConvertToOrderDTO reads sfOrder.Customer without a null check, so an order
                // without a customer throws and the run ends before the timestamp is written.
                OrderDTO iposOrder = ConvertToOrderDTO(sfOrder);
                SaveOrderInDb(iposOrder);
                await ProcessCustomer(sfOrder.Customer);
            }
            SetTimestamp(ApiEntity.Orders, startOfImport);
        }

        /// <summary>
        /// Fetches one customer and passes it to ProcessCustomer; no timestamp is touched, so a
        /// later batch import sees the customer again if it was updated after the stored time.
        /// </summary>
        public async Task ImportCustomer(long shopifyCustomerId)
        {

            LogHelper.LogDebug($"Dowland from Shopify Customer with the id {shopifyCustomerId} ");
            ShopifySharp.Customer sfCustomer = await new CustomerService(shpapURL, shpapApiKey).GetAsync(shopifyCustomerId);
            LogHelper.LogInfo(" Customer with the email  " + sfCustomer.Email + " will be update/import in IPOS ");
            await ProcessCustomer(sfCustomer);
        }

        /// <summary>
        /// Main Import Method, for now only the customer are parsed
        /// </summary>
        private async Task ImportCustomers()
        {

            // Taken before the query, so a customer updated while the run is going is selected
            // again next run instead of being missed.
            DateTime startOfImport = DateTime.Now;

            DateTime ts = GetTimestamp(ApiEntity.CustomersIn);
            IEnumerable<ShopifySharp.Customer> sfCustomersList = await GetCustomersUpdatedAfter(ts);

            foreach (ShopifySharp.Customer sfCustomer in sfCustomersList)
            {
                await ProcessCustomer(sfCustomer);
            }
            // Reached only when every customer was processed; an exception from ProcessCustomer
            // leaves the timestamp as it was, and the whole set is read again next time.
            SetTimestamp(ApiEntity.CustomersIn, startOfImport);

        }

        private async Task<IEnumerable<ShopifySharp.Customer>> GetCustomersUpdatedAfter(DateTime ts)
        {
            CustomerService service = new CustomerService(shpapURL, shpapApiKey);
            // The query compares updated_at strictly (>) with the timestamp written as date, time
            // and local UTC offset (zzz, such as +01:00), so a customer updated exactly at the
            // stored second is not returned.
            var filter = new CustomerSearchListFilter() { Query = "updated_at:>'" + ts.ToString("yyyy-MM-ddTHH:mm:sszzz") + "'" };
            ListResult<ShopifySharp.Customer> result = await service.SearchAsync(filter);
            List<ShopifySharp.Customer> customers = result.Items.ToList();
            // Every page is read, then customers are handled oldest update first.
            while (result.HasNextPage)
            {
                result = await service.SearchAsync(result.GetNextPageFilter());
                customers.AddRange(result.Items);
            }
            return customers.OrderBy(x => x.UpdatedAt);
        }



        private async Task<IEnumerable<Order>> GetOrdersCreatedAfter(DateTime ts)
        {
            OrderService service = new OrderService(shpapURL, shpapApiKey);
            // CreatedAtMin selects by creation time; Status any also returns closed and cancelled
            // orders, which the API's default of open orders would leave out.
            var filter = new OrderListFilter { CreatedAtMin = ts, Status = "any" };

            ListResult<Order> result = (await service.ListAsync(filter));
            List<Order> orders = result.Items.ToList();
            while (result.HasNextPage)
            {
                result = await service.ListAsync(result.GetNextPageFilter());
                orders.AddRange(result.Items);
            }
            // Sorted by update time although selected by creation time, so orders are saved in the
            // order they were last changed.
            return orders.OrderBy(x => x.UpdatedAt);
        }
        private async Task ProcessCustomer(ShopifySharp.Customer sfCustomer)
        {
            // A customer without a first or last name is skipped entirely: nothing is saved in
            // IPOS and no metafield is written.
            if (sfCustomer.FirstName == null || sfCustomer.LastName == null) { return; }
            MetaFieldService metaFieldService = new MetaFieldService(shpapURL, shpapApiKey);
            // The metafields are read before conversion because the card barcode, birth dates,
            // consents and store code of the DTO all come from them.
            ListResult<MetaField> metafields = await metaFieldService.ListAsync(sfCustomer.Id.Value, "customers");
            Models.Customer iposCustomerDto = ConvertToCustomerDTO(sfCustomer, metafields);
            LogHelper.LogDebug("Customer has been converted in a DTO ");
            // SaveCustomerDto may clear the card barcode before saving; the DTO it returns, not
            // the converted one, decides which card the metafields show.
            iposCustomerDto = SaveCustomerDto(iposCustomerDto);
            LogHelper.LogInfo("Customer has been saved in Database ");

            long sfCustomerId = sfCustomer.Id.Value;

            // UpdateCustomerMetaFields lists the metafields again rather than reusing the list
            // above, then writes back the values IPOS holds for the card and for the contact found
            // by email.
            await UpdateCustomerMetaFields(iposCustomerDto.FidelityCard.CardBarcode, sfCustomerId, metaFieldService, sfCustomer.Email);
            LogHelper.LogInfo("Customer metafields  has been updated in Shopify  ..  ");
        }

        /// <summary>
        /// Keeps the shop's card barcode only when IPOS knows the card and its contact has no email
        /// or the same email, compared trimmed and case-insensitively; otherwise the barcode is
        /// cleared before saving. A card whose contact has no email first gets this customer's
        /// email committed.
        /// </summary>
        private Models.Customer SaveCustomerDto(Models.Customer customerDTO)
        {
            if (customerDTO.FidelityCard.CardBarcode != null)
            {
                Contacts existingContact = GetContactByFidelityCardBarcode(customerDTO.FidelityCard.CardBarcode);
                if (existingContact != null)  //se la carta è nella base dati ma non è associata alla stessa mail
                {
                    if (string.IsNullOrEmpty(existingContact.Email))
                    {
                        // The email is committed here, before SaveCustomerInDb stores the
                        // customer.
                        existingContact.Email = customerDTO.Email;
                        unitOfWork.CommitChanges();
                    }
                    else if (existingContact.Email.Trim().ToLower() != customerDTO.Email.Trim().ToLower())
                    {
                        // A card already held by a contact with another email is not attached to
                        // this customer. A null customer email makes the comparison above throw.
                        customerDTO.FidelityCard.CardBarcode = null;
                    }
                }
                else
                {
                    // A barcode IPOS does not hold is cleared too, so the saved customer carries
                    // no card that IPOS does not already have.
                    customerDTO.FidelityCard.CardBarcode = null;
                }
            }
            return SaveCustomerInDb(customerDTO);
        }

        /// <summary>
        /// Pushes IPOS values into the customer's metafields, writing each key only when no
        /// existing metafield has that key with the same value. A null cardBarcode skips the
        /// fidelity block and a null email skips the contact block; ExportFidelityPoints passes a
        /// null email to limit the call to card data.
        /// </summary>
        private async Task UpdateCustomerMetaFields(string cardBarcode, long customerId, MetaFieldService metaFieldService, string email)
        {
            ListResult<MetaField> metafields = await metaFieldService.ListAsync(customerId, "customers");

            #region FidelityCard
            if (cardBarcode != null)
            {
                //FidelityCard
                if (!metafields.Items.Where(mf => mf.Key == META_fidelity_card && mf.Value.ToString() == cardBarcode).Any())
                {
                    // Written when no fidelity_card metafield holds exactly this barcode, so an
                    // unchanged card causes no request.
                    await UpdateFidelityCardMetaField(cardBarcode, customerId, metaFieldService);
                    LogHelper.LogDebug($"CardBarcode '" + cardBarcode + "' update ");
                }

                //Points
                int pointsBalance = GetFidelityCardPoints(cardBarcode);
                // The stored points are unboxed as long and compared with the balance widened to
                // long; a stored 120 against a balance of 120 writes nothing, while 120 against 95
                // writes 95.
                if (!metafields.Items.Where(mf => mf.Key == META_loyaltyPoints && (long)mf.Value == pointsBalance).Any())
                {
                    await UpdateLoyaltyPointsMetaField(customerId, metaFieldService, pointsBalance);
                    LogHelper.LogDebug($"FidelityCard for '{cardBarcode}' update with '{pointsBalance}'");
                }


                //Points Timestamp
                MetaField pointsTimestamp = metafields.Items.FirstOrDefault(mf => mf.Key == META_loyalty_points_updated_at_time);
                if (pointsTimestamp != null)
                {
                    // Parsed with the invariant culture, the culture
                    // UpdateFidelityPointsUpdatedAtMetaField writes with; a stamp in another
                    // format makes DateTime.Parse throw and stops this update.
                    var time = DateTime.Parse((string)pointsTimestamp.Value, System.Globalization.CultureInfo.InvariantCulture);
                    // Stamped again when more than 5 minutes have passed in all.
                    if (pointsTimestamp == null || (DateTime.Now.Subtract(time).TotalMinutes > 5))
                    {
                        // Rewritten whether or not the points changed: a stamp 3 minutes old is
                        // kept, one 6 minutes old is replaced with the current time.
                        await UpdateFidelityPointsUpdatedAtMetaField(customerId, metaFieldService);
                    }
                }
                else
                {
                    // No stamp exists yet, so one is written with the current local time.
                    await UpdateFidelityPointsUpdatedAtMetaField(customerId, metaFieldService);
                    LogHelper.LogDebug($"FidelityCard for '{cardBarcode}' update at '{DateTime.Now}'");
                }


            }
            #endregion
            if (email != null)
            {
                // The contact is found by the customer's email; if no contact is returned, the
                // first property read below throws.
                Contacts contact = GetContactByEmail(email);
                #region Birthdays
                // Birth dates are compared and written as dd/MM/yyyy text, the format
                // GetMetafieldValueAsDate parses on import; day 5 of month 3 becomes 05/03
                // followed by the year.
                if (contact.BirthDate != null && (!metafields.Items.Where(mf => mf.Key == META_birthday && mf.Value.ToString() == (contact.BirthDate)?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)).Any()))
                {
                    await UpdateDateMetaFields(
                       contact.BirthDate?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                       customerId, metaFieldService, META_birthday);
                    LogHelper.LogDebug($"Birth date  '" + contact.BirthDate?.ToString() + "' update ");
                }

                // Each child's birth date follows the same rule under its own key, so one changed
                // date causes one write.
                if (contact.BirthDateChild1 != null && !metafields.Items.Where(mf => mf.Key == META_birth_date_child1 && mf.Value.ToString() == (contact.BirthDateChild1)?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)).Any())
                {
                    await UpdateDateMetaFields(
                       contact.BirthDateChild1?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                       customerId, metaFieldService, META_birth_date_child1);
                    LogHelper.LogDebug($"Birth date child 1 '" + contact.BirthDateChild1?.ToString() + "' update ");
                }


                if (contact.BirthDateChild2 != null && !metafields.Items.Where(mf => mf.Key == META_birth_date_child2 && mf.Value.ToString() == (contact.BirthDateChild2)?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)).Any())
                {
                    await UpdateDateMetaFields(contact.BirthDateChild2?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), customerId, metaFieldService, META_birth_date_child2);
                    LogHelper.LogDebug($"Birth date child 2 '" + contact.BirthDateChild2?.ToString() + "' update ");
                }


                if (contact.BirthDateChild3 != null && !metafields.Items.Where(mf => mf.Key == META_birth_date_child3 && mf.Value.ToString() == (contact.BirthDateChild3)?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)).Any())
                {
                    await UpdateDateMetaFields(contact.BirthDateChild3?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), customerId, metaFieldService, META_birth_date_child3);
                    LogHelper.LogDebug($"Birth date child 3 '" + contact.BirthDateChild3?.ToString() + "' update ");
                }


                #endregion

                #region Authorization

                // Consent values are written as their ToString text, which GetMetafieldValueAsBool
                // must parse with bool.TryParse on the next import; text it cannot parse reads
                // back as null.
                if (contact.AuthMarketingAnalysis != null && !metafields.Items.Where(mf => mf.Key == META_auth_marketing_analysis && mf.Value.ToString() == contact.AuthMarketingAnalysis.ToString()).Any())
                {
                    // UpdateDateMetaFields writes any string as a single-line text metafield, so
                    // it serves these non-date values as well.
                    await UpdateDateMetaFields(contact.AuthMarketingAnalysis.ToString(), customerId, metaFieldService, META_auth_marketing_analysis);
                    LogHelper.LogDebug($"Authorization for marketing analysis '" + contact.AuthMarketingAnalysis.ToString() + "' update ");
                }
                if (contact.AuthThirdPartiesAnalysis != null && !metafields.Items.Where(mf => mf.Key == META_auth_third_parties && mf.Value.ToString() == contact.AuthThirdPartiesAnalysis.ToString()).Any())
                {
                    await UpdateDateMetaFields(contact.AuthThirdPartiesAnalysis.ToString(), customerId, metaFieldService, META_auth_third_parties);
                    LogHelper.LogDebug($"Authorization for  third parties analysis '" + contact.AuthThirdPartiesAnalysis.ToString() + "' update ");
                }
                // The sign time uses MM/dd/yyyy HH:mm:ss, the exact format
                // GetMetafieldValueAsDateTime expects when it fills AuthSignTime on import.
                if (contact.PrivacySignTime != null && !metafields.Items.Where(mf => mf.Key == META_privacy_signed_time && mf.Value.ToString() == contact.PrivacySignTime?.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)).Any())
                {
                    await UpdateDateMetaFields(contact.PrivacySignTime?.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), customerId, metaFieldService, META_privacy_signed_time);
                    LogHelper.LogDebug($"Authorization for  third parties analysis '" + DateTime.Now.ToString() + "' update ");

                }

                // The store code metafield holds the Code of the store that created the contact,
                // the code that ConvertToCustomerDTO reads back as the customer's store.
                if (contact.CreateStoreId.Code != null && !metafields.Items.Where(mf => mf.Key == META_store_code && mf.Value.ToString() == contact.CreateStoreId.Code).Any())
                {
                    // contact.CreateStoreId is read without a null check, so a contact with no
                    // creating store throws at the condition above.
                    await UpdateStoreCodeMetafields(contact.CreateStoreId.Code, customerId, metaFieldService, META_store_code);
                    LogHelper.LogDebug($"StoreCode for the customer has been update to '" + DateTime.Now.ToString() + "' update ");
                }

                // The SMS and email notification metafields are both filled from
                // AuthMarketingNotifications, which ConvertToCustomerDTO reads them back into.
                if (contact.AuthMarketingNotifications != null && !metafields.Items.Where(mf => mf.Key == META_auth_marketing_notifications_sms && mf.Value.ToString() == contact.AuthMarketingNotifications.ToString()).Any())
                {
                    await UpdateStoreCodeMetafields(contact.AuthMarketingNotifications.ToString(), customerId, metaFieldService, META_auth_marketing_notifications_sms);
                    LogHelper.LogDebug($"StoreCode for the customer has been update to '" + DateTime.Now.ToString() + "' update ");
                }

                if (contact.AuthMarketingNotifications != null && !metafields.Items.Where(mf => mf.Key == META_auth_marketing_notifications_email && mf.Value.ToString() == contact.AuthMarketingNotifications.ToString()).Any())
                {
                    // The two notification keys are compared separately, so a shop-side change to
                    // only one of them is overwritten here with the IPOS value.
                    await UpdateStoreCodeMetafields(contact.AuthMarketingNotifications.ToString(), customerId, metaFieldService, META_auth_marketing_notifications_email);
                    LogHelper.LogDebug($"StoreCode for the customer has been update to '" + DateTime.Now.ToString() + "' update ");
                }

                #endregion

            }
        }

        /// <summary>
        /// Posts a single-line text metafield in the custom namespace for the customer. Callers
        /// first check that no metafield with this key already holds the value.
        /// </summary>
        private static async Task UpdateDateMetaFields(string date, long customerId, MetaFieldService metaFieldService, string key)
        {
            var newMetafield = new MetaField
            {
                Namespace = "custom",
                Key = key,
                Value = date,
                Type = "single_line_text_field"
            };
            await metaFieldService.CreateAsync(newMetafield, customerId, "customers");
        }

        /// <summary>
        /// Same request as UpdateDateMetaFields; used for the store code and the two notification
        /// flags.
        /// </summary>
        private static async Task UpdateStoreCodeMetafields(string storeCode, long customerId, MetaFieldService metaFieldService, string key)
        {
            var newMetafield = new MetaField
            {
                Namespace = "custom",
                Key = key,
                Value = storeCode,
                Type = "single_line_text_field"
            };
            await metaFieldService.CreateAsync(newMetafield, customerId, "customers");

        }

        /// <summary>
        /// Writes the barcode under the fidelity_card key that ConvertToCustomerDTO reads back as
        /// the card barcode.
        /// </summary>
        private static async Task UpdateFidelityCardMetaField(String cardBarcode, long customerId, MetaFieldService metaFieldService)
        {
            var newMetafield = new MetaField
            {
                Namespace = "custom",
                Key = META_fidelity_card,
                Value = cardBarcode,
                Type = "single_line_text_field"
            };
            await metaFieldService.CreateAsync(newMetafield, customerId, "customers");

        }
        /// <summary>
        /// Typed number_integer, unlike the text keys, so the shop keeps the balance as a number,
        /// which the long comparison in UpdateCustomerMetaFields relies on.
        /// </summary>
        private static async Task UpdateLoyaltyPointsMetaField(long customerId, MetaFieldService metaFieldService, int pointsBalance)
        {
            var newMetafield = new MetaField
            {
                Namespace = "custom",
                Key = META_loyaltyPoints,
                Value = pointsBalance,
                Type = "number_integer"
            };
            await metaFieldService.CreateAsync(newMetafield, customerId, "customers");
        }

        /// <summary>
        /// The value is the local time in invariant format (month/day/year hours:minutes:seconds),
        /// the form the five-minute check parses back.
        /// </summary>
        private static async Task UpdateFidelityPointsUpdatedAtMetaField(long customerId, MetaFieldService metaFieldService)
        {

            var newMetafield = new MetaField
            {
                Namespace = "custom",
                Key = META_loyalty_points_updated_at_time,
                Value = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture),
                UpdatedAt = DateTime.Now,
                Type = "single_line_text_field"
            };
            await metaFieldService.CreateAsync(newMetafield, customerId, "customers");
        }

        /// <summary>
        /// Builds the IPOS customer from the Shopify record and its metafields. Address fields come
        /// from the default address and stay null without one. The store code falls back to the
        /// configured shop store when the metafield is missing, and the fidelity card is built with
        /// that store and the configured card type.
        /// </summary>
        private Models.Customer ConvertToCustomerDTO(ShopifySharp.Customer sfCustomer, ListResult<MetaField> customerMetafields)
        {
            Models.Customer iposCustomerDto = new Models.Customer();
            iposCustomerDto.ExternalId = sfCustomer.Id.ToString();
            iposCustomerDto.FirstName = sfCustomer.FirstName;
            iposCustomerDto.LastName = sfCustomer.LastName;
            iposCustomerDto.StreetName = sfCustomer.DefaultAddress?.Address1;
            // Address2 is taken as the street number; ConvertToOrderDTO and ExportCustomers use
            // the same pairing, so both directions agree.
            iposCustomerDto.StreetNumber = sfCustomer.DefaultAddress?.Address2;
            iposCustomerDto.City = sfCustomer.DefaultAddress?.City;
            iposCustomerDto.PostalCode = sfCustomer.DefaultAddress?.Zip;
            iposCustomerDto.RegionCode = sfCustomer.DefaultAddress?.ProvinceCode;
            iposCustomerDto.CountryCodeISO = sfCustomer.DefaultAddress?.CountryCode;
            iposCustomerDto.Email = sfCustomer.Email;
            iposCustomerDto.MobilePhoneNumber = sfCustomer.Phone;
            // Sensitive-data consent is set to true for every imported customer, whatever the
            // metafields hold.
            iposCustomerDto.AuthSensitiveData = true;

            // True when either the email or SMS flag reads true; a missing or unparsable flag does
            // not count, so the result is false rather than null.
            if (GetMetafieldValueAsBool(META_auth_marketing_notifications_email, customerMetafields) == true ||
                GetMetafieldValueAsBool(META_auth_marketing_notifications_sms, customerMetafields) == true)
            {
                iposCustomerDto.AuthMarketingNotifications = true;
            }
            else { iposCustomerDto.AuthMarketingNotifications = false; }
            iposCustomerDto.AuthMarketingAnalysis = GetMetafieldValueAsBool(META_auth_marketing_analysis, customerMetafields);
            iposCustomerDto.AuthThirdPartiesAnalysis = GetMetafieldValueAsBool(META_auth_third_parties, customerMetafields);
            // A sign time in any format other than MM/dd/yyyy HH:mm:ss throws here and stops this
            // customer's import.
            iposCustomerDto.AuthSignTime = GetMetafieldValueAsDateTime(META_privacy_signed_time, customerMetafields);


            iposCustomerDto.IsLegalPerson = false;
            iposCustomerDto.Gender = Gender.Undefined;
            iposCustomerDto.Notes = sfCustomer.Note;

            // Both times are converted to local time; a null CreatedAt or UpdatedAt throws on
            // Value.
            iposCustomerDto.CreateTime = sfCustomer.CreatedAt.Value.LocalDateTime;
            iposCustomerDto.ModifyTime = sfCustomer.UpdatedAt.Value.LocalDateTime;

            //MetaFields
            iposCustomerDto.BirthDate = GetMetafieldValueAsDate(META_birthday, customerMetafields);
            // Each child date is parsed from dd/MM/yyyy and is null when its key is missing.
            iposCustomerDto.BirthdayChild1 = GetMetafieldValueAsDate(META_birth_date_child1, customerMetafields);
            iposCustomerDto.BirthdayChild2 = GetMetafieldValueAsDate(META_birth_date_child2, customerMetafields);
            iposCustomerDto.BirthdayChild3 = GetMetafieldValueAsDate(META_birth_date_child3, customerMetafields);
            string storeCode = GetMetafieldValueAsString(META_store_code, customerMetafields);
            // Without a store_code metafield the configured shpapStoreCode is used, and the same
            // code becomes the card's activation store.
            if (storeCode == null) { storeCode = shpapStoreCode; }
            iposCustomerDto.StoreCode = storeCode;

            // int.Parse throws on a missing or non-numeric card type setting. CardBarcode may be
            // null, which SaveCustomerDto treats as no card; ActivationTime is the moment of
            // conversion.
            iposCustomerDto.FidelityCard = new FidelityCard()
            {
                FidelityCardTypeId = int.Parse(shpapFidelityCardTypeId),
                CardBarcode = GetMetafieldValueAsString(META_fidelity_card, customerMetafields),
                IsEnabled = true,
                ActivationTime = DateTime.Now,
                ActivationStoreCode = storeCode
            };

            return iposCustomerDto;
        }

        /// <summary>
        /// ParseExact accepts only MM/dd/yyyy HH:mm:ss and throws on any other text; a missing key
        /// gives null.
        /// </summary>
        private DateTime? GetMetafieldValueAsDateTime(string key, ListResult<MetaField> customerMetafields)
        {
            MetaField mfDate = customerMetafields.Items.FirstOrDefault(mf => mf.Key == key);
            if (mfDate != null)
            {
                string dateTimeFormat = "MM/dd/yyyy HH:mm:ss";
                return DateTime.ParseExact(mfDate.Value.ToString(), dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
            }
            else { return null; }
        }
        /// <summary>
        /// Only dd/MM/yyyy is accepted, matching what UpdateCustomerMetaFields writes; any other
        /// text throws and a missing key gives null.
        /// </summary>
        private DateTime? GetMetafieldValueAsDate(string key, ListResult<MetaField> customerMetafields)
        {
            MetaField mfDate = customerMetafields.Items.FirstOrDefault(mf => mf.Key == key);
            if (mfDate != null)
            {
                string dateFormat = "dd/MM/yyyy";
                return DateTime.ParseExact(mfDate.Value.ToString(), dateFormat, System.Globalization.CultureInfo.InvariantCulture);
            }
            else { return null; }
        }
        /// <summary>
        /// Returns the first metafield with the key as text, or null when the key is absent or its
        /// value is null.
        /// </summary>
        private string GetMetafieldValueAsString(string key, ListResult<MetaField> customerMetafields)
        {
            MetaField metafield = customerMetafields.Items.FirstOrDefault(mf => mf.Key == key);
            if (metafield == null) { return null; }
            if (metafield.Value == null) { return null; }

            return metafield.Value.ToString();
        }

        /// <summary>
        /// Returns true or false for text bool.TryParse accepts, such as True or false in any case,
        /// and null when the key is missing or the text is anything else, such as yes or 1.
        /// </summary>
        private bool? GetMetafieldValueAsBool(string key, ListResult<MetaField> customerMetafields)
        {

            MetaField metafield = customerMetafields.Items.FirstOrDefault(mf => mf.Key == key);
            if (metafield == null)
            {
                return null;
            }
            bool auth;

            // A metafield whose Value is null makes ToString throw here.
            if (bool.TryParse(metafield.Value.ToString(), out auth))
            {
                return auth;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Maps a Shopify order to an IPOS order with its rows, fulfillments, refunds and one
        /// payment. Create and delivery store are the configured shop store, every Pos permission
        /// flag is off, and the Shopify id serves as both external id and barcode.
        /// </summary>
        private OrderDTO ConvertToOrderDTO(Order sfOrder)
        {
            OrderDTO orderDto = new OrderDTO();
            orderDto.ExternalId = sfOrder.Id.ToString();
            orderDto.Barcode = sfOrder.Id.ToString();
            orderDto.OrderNumber = sfOrder.OrderNumber.Value;
            orderDto.CreateTime = sfOrder.CreatedAt.Value.LocalDateTime;
            // sfOrder.Customer is read here and below without a null check, so an order with no
            // customer throws.
            orderDto.InvoiceContactExternalId = sfOrder.Customer.Id?.ToString();
            orderDto.CreateStoreCode = shpapStoreCode;
            orderDto.DeliveryStoreCode = shpapStoreCode;
            orderDto.OrderType = "ECM";
            orderDto.ActionType = "RVS";
            orderDto.CurrencyCode = sfOrder.Currency;

            orderDto.Notes = sfOrder.Note;
            // Gross is the sum of line prices before discounts, DiscountValue the current total
            // discount and net the current subtotal; an order with no refunds or edits and lines
            // of 100 with 10 off gives 100, 10 and 90.
            orderDto.GrossValueVatIncluded = sfOrder.TotalLineItemsPrice.GetValueOrDefault();
            orderDto.DiscountValue = sfOrder.CurrentTotalDiscounts.GetValueOrDefault();
            orderDto.NetValueVatIncluded = sfOrder.CurrentSubtotalPrice.GetValueOrDefault(); //unifica lo sconto a livello testata
            orderDto.PosAllowAddProducts = false;
            orderDto.PosAllowModifyContact = false;
            orderDto.PosAllowApplyPromotions = false;
            orderDto.PosAllowChangePrices = false;
            orderDto.PosAllowGenerateReservation = false;
            // Taken from the base class setting, the same for every order.
            orderDto.VouhcerGeneratorId = shpapVoucherGeneratorId;

            orderDto.InvoiceContactEmail = sfOrder.Customer.Email;
            // The DTO is newly created, so this branch runs for every order with a shipping address;
            // an order without one (picked up, or a gift card) gets no delivery address.
            if (orderDto.DeliveryAddress == null && sfOrder.ShippingAddress != null)
            {
                orderDto.DeliveryAddress = new DeliveryAddressDTO();
                orderDto.DeliveryAddress.Name = null;
                var adr = sfOrder.ShippingAddress;
                orderDto.DeliveryAddress.StreetName = adr.Address1;
                // SaveOrderInDb requires a street number and an email on a delivery address: Address2
                // is the street number, as in ConvertToCustomerDTO, and the email is the customer's.
                orderDto.DeliveryAddress.StreetNumber = adr.Address2;
                orderDto.DeliveryAddress.ApartmentNumber = null;
                orderDto.DeliveryAddress.PostalCode = adr.Zip;
                orderDto.DeliveryAddress.City = adr.City;
                orderDto.DeliveryAddress.RegionCode = adr.ProvinceCode;
                orderDto.DeliveryAddress.CountryCode = adr.CountryCode;
                orderDto.DeliveryAddress.DeliveryStoreCode = null;
                // Phone and email are the customer's, not those of the shipping address.
                orderDto.DeliveryAddress.Phone = sfOrder.Customer.Phone;
                orderDto.DeliveryAddress.Email = sfOrder.Customer.Email;
            }


            // Fulfillment and refund lines take the row number of their order line, which
            // SaveOrderInDb matches them to.
            orderDto.OrderDetails = GetOrderDetailsFromLineItems(sfOrder, sfOrder.LineItems);
            //fulfillments
            orderDto.FulfillmentsDto = sfOrder.Fulfillments.Select(f =>
            {
                // Fulfillment rows reuse the order's row numbers. CreatedAt keeps its clock time
                // with the offset dropped, while the order's time is converted to local time.
                return new FulfillmentDto()
                {
                    Id = f.Id.ToString(),
                    CreateTime = f.CreatedAt.Value.DateTime,
                    FulfillementOrderDetails = GetOrderDetailsFromLineItems(sfOrder, f.LineItems)
                };

            }).ToList();

            // Without refunds RefundsDto is left unset rather than given an empty list.
            if (sfOrder.Refunds != null)
            {
                List<RefundsDTO> refundsDTOs = new List<RefundsDTO>();
                foreach (var refund in sfOrder.Refunds)
                {
                    RefundsDTO refundsDto = new RefundsDTO();
                    refundsDto.Id = refund.Id.ToString();
                    refundsDto.CreateTime = refund.CreatedAt.Value.DateTime;
                    // Refund rows carry the refunded quantity and the row number of the refunded
                    // order line.
                    refundsDto.RefundOrderDetails = GetOrderDetailsFromRefunds(sfOrder, refund);

                    refundsDTOs.Add(refundsDto);

                }
                orderDto.RefundsDto = refundsDTOs;
            }
            // One payment of the current subtotal is recorded for every order, whatever payment
            // the order used, so it equals NetValueVatIncluded; a null subtotal throws on Value.
            orderDto.OrderPayments = new List<PaymentDTO>()
            {
                new PaymentDTO()
                {
                    Amount = sfOrder.CurrentSubtotalPrice.Value,
                    PaymentTypeCode = "DC1" //Bancomat
                }
            };

            return orderDto;
        }

        /// <summary>
        /// Converts line items into IPOS rows, both for the order itself and for a fulfillment. The
        /// row number always comes from the line's position in sfOrder.LineItems, so the same line
        /// gets the same row in both lists.
        /// </summary>
        public List<OrderDetailDTO> GetOrderDetailsFromLineItems(Order sfOrder, IEnumerable<LineItem> lineItems)
        {
            List<OrderDetailDTO> iposOrderDetailsDto = new List<OrderDetailDTO>();
            foreach (LineItem lineItem in lineItems)
            {
                OrderDetailDTO iposOrderDetailDto = new OrderDetailDTO();
                // The row number is the line's position in the order, starting at 1.
                iposOrderDetailDto.RowNumber = sfOrder.LineItems.ToList().FindIndex(x => x.Id == lineItem.Id) + 1;
                // A line that is not in the order's list gets row 0, because FindIndex returns -1.
                iposOrderDetailDto.Barcode = null;

                #region Manage GiftCard

                // The style is found in the SHPAP-Styles key map by the Shopify variant id, which
                // MapStyles and MapProduct fill.
                var styleId = GetInternalKey<int>(lineItem.VariantId.ToString(), ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.Styles.ToString());
                iposOrderDetailDto.StyleId = styleId;
                // A row is a gift card when its style equals the configured gift card style; other
                // rows keep HasGiftCard at its default.
                if (iposOrderDetailDto.StyleId == shpapGiftCard)
                {
                    iposOrderDetailDto.HasGiftCard = true;
                }

                #endregion
                iposOrderDetailDto.StyleCode = null;
                iposOrderDetailDto.ProductCode = null;
                iposOrderDetailDto.ProductName = lineItem.Name.ToString();
                iposOrderDetailDto.Quantity = lineItem.Quantity.Value;
                iposOrderDetailDto.GrossUnitValueVatIncluded = lineItem.Price.Value;
                // Only the first tax line is used, its rate and amount taken as they are; a line
                // with no tax gets zero rate and value.
                if (lineItem.TaxLines.Count() == 0)
                {
                    iposOrderDetailDto.VatCode = null;
                    iposOrderDetailDto.VatRate = decimal.Zero;
                    iposOrderDetailDto.VatValue = decimal.Zero;
                }
                else
                {
                    TaxLine tl = lineItem.TaxLines.First();

                    iposOrderDetailDto.VatCode = null;
                    iposOrderDetailDto.VatRate = tl.Rate.GetValueOrDefault();
                    iposOrderDetailDto.VatValue = tl.Price.GetValueOrDefault();
                }

                // Each discount allocation becomes one discount entry with the same cause code,
                // its amount converted with the invariant culture.
                iposOrderDetailDto.OrderDetailDiscounts = lineItem.DiscountAllocations
                    .Select(da => new OrderDetailDiscountsDTO { DiscountCauseCode = "-4", DiscountValue = Convert.ToDecimal(da.Amount, System.Globalization.CultureInfo.InvariantCulture) })
                    .ToList();

                iposOrderDetailDto.RowDiscountValue = iposOrderDetailDto.OrderDetailDiscounts.Sum(x => x.DiscountValue);
                // Price times quantity, rounded to 2 decimals, minus all allocations; 3 at 19.99
                // with 5.00 allocated gives 59.97 minus 5.00, or 54.97.
                iposOrderDetailDto.NetRowValueVatIncluded = Math.Round((decimal)(lineItem.Price.Value * lineItem.Quantity), 2) - iposOrderDetailDto.RowDiscountValue;
                // Every row carries the order's note.
                iposOrderDetailDto.Notes = sfOrder.Note;

                iposOrderDetailsDto.Add(iposOrderDetailDto);
            }
            return iposOrderDetailsDto;
        }

        private static VoucherDTO CreateVoucherDto(LineItem lineitem)
        {
            return new VoucherDTO
            {
                DiscountValue = lineitem.Price.Value,
                ValidityStartDate = DateTime.Now,
                CurrencyId = null,
                StoreId = "000",
                DiscountPercentage = decimal.Zero,
                VoucherGeneratorId = 2,
                CashRegister = 0
            };
        }

        /// <summary>
        /// Builds the rows of one refund from its refund line items, priced from the refunded order
        /// line but with the refunded quantity.
        /// </summary>
        public List<OrderDetailDTO> GetOrderDetailsFromRefunds(Order sfOrder, Refund refund)
        {
            List<OrderDetailDTO> iposOrderDetailsDto = new List<OrderDetailDTO>();
            foreach (RefundLineItem refundLineItem in refund.RefundLineItems)
            {
                OrderDetailDTO iposOrderDetailDto = new OrderDetailDTO();
                // Uses the same position rule as GetOrderDetailsFromLineItems, so a refund row
                // points at the row of the order line it refunds.
                iposOrderDetailDto.RowNumber = sfOrder.LineItems.ToList().FindIndex(x => x.Id == refundLineItem.LineItem.Id) + 1;
                iposOrderDetailDto.Barcode = null;

                var styleId = GetInternalKey<int>(refundLineItem.LineItem.VariantId.ToString(), ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.Styles.ToString());
                iposOrderDetailDto.StyleId = styleId;
                iposOrderDetailDto.StyleCode = null;
                iposOrderDetailDto.ProductCode = null;
                iposOrderDetailDto.Quantity = refundLineItem.Quantity.Value;
                iposOrderDetailDto.GrossUnitValueVatIncluded = refundLineItem.LineItem.Price.Value;
                if (refundLineItem.LineItem.TaxLines.Count() == 0)
                {
                    iposOrderDetailDto.VatCode = null;
                    iposOrderDetailDto.VatRate = decimal.Zero;
                    iposOrderDetailDto.VatValue = decimal.Zero;
                }
                else
                {
                    TaxLine tl = refundLineItem.LineItem.TaxLines.First();

                    iposOrderDetailDto.VatCode = null;
                    iposOrderDetailDto.VatRate = tl.Rate.GetValueOrDefault();
                    iposOrderDetailDto.VatValue = tl.Price.GetValueOrDefault();
                }

                iposOrderDetailDto.OrderDetailDiscounts = refundLineItem.LineItem.DiscountAllocations
                    .Select(da => new OrderDetailDiscountsDTO { DiscountCauseCode = "-4", DiscountValue = Convert.ToDecimal(da.Amount, System.Globalization.CultureInfo.InvariantCulture) })
                    .ToList();

                iposOrderDetailDto.RowDiscountValue = iposOrderDetailDto.OrderDetailDiscounts.Sum(x => x.DiscountValue);
                // The discount taken off is the whole allocation of the original line; refunding 1
                // of 3 at 20.00 with 6.00 allocated gives 20.00 minus 6.00, or 14.00.
                iposOrderDetailDto.NetRowValueVatIncluded = Math.Round(refundLineItem.LineItem.Price.Value * refundLineItem.Quantity.Value, 2) - iposOrderDetailDto.RowDiscountValue;
                iposOrderDetailDto.Notes = sfOrder.Note;

                iposOrderDetailsDto.Add(iposOrderDetailDto);
            }
            return iposOrderDetailsDto;
        }

        /// <summary>
        /// Pushes IPOS customers changed since the CustomersOut timestamp to Shopify, matched by
        /// exact email. Customers without an email or with no match are skipped, and every Shopify
        /// customer sharing the email is updated.
        /// </summary>
        private async Task ExportCustomers()
        {


            CustomerService customerService = new CustomerService(shpapURL, shpapApiKey);

            CustomerAddressService customerAddress = new CustomerAddressService(shpapURL, shpapApiKey);

            MetaFieldService metaFieldService = new MetaFieldService(shpapURL, shpapApiKey);

            DateTime ts = GetTimestamp(IOManager.ApiEntity.CustomersOut);
            DateTime startExportTime = DateTime.Now;
            IList<Models.Customer> customerList = GetCustomers(ts);
            // An empty change list returns before the timestamp is written, so the next run reads
            // from the same point.
            if (customerList.Count == 0) { return; }

            foreach (Models.Customer iposCustomer in customerList)
            {
                if (iposCustomer.Email != null)
                {
                    // The email goes into the search query between quotes, unchanged.
                    var query = new CustomerSearchListFilter { Query = "email:=='" + iposCustomer.Email + "'" };
                    IEnumerable<ShopifySharp.Customer> customerResult = (await customerService.SearchAsync(query)).Items;

                    if (customerResult.Count() != 0)
                    {
                        foreach (ShopifySharp.Customer sfCustomer in customerResult)
                        {
                            sfCustomer.FirstName = iposCustomer.FirstName;
                            sfCustomer.LastName = iposCustomer.LastName;
                            // Every address of the customer, not only the default, is overwritten
                            // with the IPOS address and marked default, with one update request
                            // each.
                            foreach (Address address in sfCustomer.Addresses)
                            {
                                address.Address1 = iposCustomer.StreetName;
                                address.Address2 = iposCustomer.StreetNumber;
                                address.CountryCode = iposCustomer.CountryCodeISO;
                                address.City = iposCustomer.City;
                                address.Zip = iposCustomer.PostalCode;
                                address.ProvinceCode = iposCustomer.RegionCode;
                                address.Default = true;
                                await customerAddress.UpdateAsync((long)sfCustomer.Id, (long)address.Id, address);
                            }
                            // SMS consent is set only when the customer already has an SMS consent
                            // object; email consent is set unconditionally and throws when that
                            // object is null.
                            if (sfCustomer.SmsMarketingConsent != null)
                            {
                                sfCustomer.SmsMarketingConsent.State = iposCustomer.AuthMarketingNotifications == true ? "subscribed" : "not_subscribed";
                            }
                            sfCustomer.EmailMarketingConsent.State = iposCustomer.AuthMarketingNotifications == true ? "subscribed" : "not_subscribed";
                            sfCustomer.Note = iposCustomer.Notes;
                            sfCustomer.UpdatedAt = iposCustomer.ModifyTime;
                            sfCustomer.Phone = iposCustomer.MobilePhoneNumber;
                            // The customer is saved before its metafields, which
                            // UpdateCustomerMetaFields then refreshes from IPOS by card barcode
                            // and email.
                            await customerService.UpdateAsync((long)sfCustomer.Id, sfCustomer);
                            // iposCustomer.FidelityCard is read without a null check; a customer
                            // without a card object throws and ends the export before the
                            // timestamp is written.
                            await UpdateCustomerMetaFields(iposCustomer.FidelityCard.CardBarcode, (long)sfCustomer.Id, metaFieldService, iposCustomer.Email);

                        }

                    }
                }

            }
            SetTimestamp(IOManager.ApiEntity.CustomersOut, startExportTime);

        }

        /// <summary>
        /// For cards changed since the FidelityPoints timestamp, refreshes the card, points and
        /// points-stamp metafields of the linked Shopify customer. Errors are logged per card and
        /// the loop goes on, so the timestamp is written even when some cards failed.
        /// </summary>
        private async Task ExportFidelityPoints()
        {
            DateTime ts = GetTimestamp(IOManager.ApiEntity.FidelityPoints);

            LogHelper.LogInfo($"Start exporting Fidelity Points from '{ts}' ");

            DateTime startOfImport = DateTime.Now;


            MetaFieldService metaFieldService = new MetaFieldService(shpapURL, shpapApiKey);
            List<FidelityCards> fcs = GetFidelityCards(ts);
            LogHelper.LogDebug($"Fidelity points to export '{fcs.Count}'");
            foreach (FidelityCards fc in fcs)
            {
                LogHelper.LogInfo($"Cardbarcode number to export '" + fc.CardBarcode + "' ");
                // The contact's ExternalCode is taken as a Shopify customer id when it has at
                // least 12 characters; a 13-digit code passes, while an 8-digit one is skipped
                // without a log entry.
                if (fc.ContactId.ExternalCode != null && fc.ContactId.ExternalCode.Length >= 12)
                {
                    long shopifyCustomerId;


                    if (!long.TryParse(fc.ContactId.ExternalCode, out shopifyCustomerId))
                    {
                        LogHelper.LogError($"The fidelity card {fc.ContactId} has an ExternalCode that is not numeric, it is not a shopify Customer Id and will be skipped");
                        continue;
                    }
                    try
                    {
                        // The email is null, so only the fidelity part of UpdateCustomerMetaFields
                        // runs.
                        await UpdateCustomerMetaFields(fc.CardBarcode, shopifyCustomerId, metaFieldService, null);
                        LogHelper.LogDebug($"Fidelity points updated for CardBarcode '" + fc.CardBarcode + "' ");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogError(ex);
                        if (ex.InnerException != null)
                        {
                            LogHelper.LogError(ex.InnerException.Message);
                        }
                    }
                }

            }
            SetTimestamp(IOManager.ApiEntity.FidelityPoints, startOfImport);
            LogHelper.LogInfo($"Finished exporting  FidelityPoints at {DateTime.Now}");
        }
        /// <summary>
        /// For each product variant, get the Style associated by the barcode
        /// </summary>
        /// <returns></returns>
        public async Task MapStyles()
        {
            // Pages through active products 250 at a time, asking only for the listed fields, and
            // maps each variant whose barcode matches a style barcode in IPOS.
            ProductService productService = new ProductService(shpapURL, shpapApiKey);

            // The Barcodes timestamp is only logged; every active product is processed on each
            // run.
            DateTime ts = GetTimestamp(IOManager.ApiEntity.Barcodes);
            LogHelper.LogInfo($"Start mapping styles from '{ts}' ");
            DateTime startOfImport = DateTime.Now;

            string fields = "variants,id,handle,title";
            //If we assume that our procut variants in shopify are UPC codes associated to the Ean128 barcodes we enter in IPOS,
            //we can simplify the mapping by search in the SQL for te barcode
            // We should select all product variants for each product and for each variant look into DB for it's barcode

            ListResult<Product> productResult = await productService.ListAsync(new ProductListFilter { Limit = 250, Fields = fields, Status = "Active" });
            // Each page is processed, then the next page is fetched while the processed page
            // reports one, so the last page is processed too.
            do
            {
                #region Rollout the items of the list elements
                foreach (Product p in productResult.Items)
                {
                    #region Rollout barcodes from the product variants
                    foreach (ProductVariant pv in p.Variants)
                    {




                        LogHelper.LogDebug($"Get the styleId from StyleBarcodes table for variant barcode : {pv.Barcode} with the product variant id : {pv.Id}");
                        // A variant whose barcode IPOS does not know maps nothing.
                        Styles style = GetStyleFromBarcode(pv.Barcode);

                        #region Maps Styles
                        // The gift card style's variant is recorded under GiftCard as well as
                        // under Styles.
                        if (style != null && pv.Barcode == GetBarcodeFromStyle(shpapGiftCard))
                        {
                            MapKeys(ApiEntity.GiftCard, style.StyleId.ToString(), pv.Id.ToString(), false);
                        }
                        if (style != null)
                        {
                            MapKeys(ApiEntity.Styles, style.StyleId.ToString(), pv.Id.ToString(), false);
                        }
                        #endregion


                    }
                    #endregion
                    #endregion

                }
                // The next-page filter repeats the field list so later pages return the same
                // reduced fields; a null result ends the loop after the last page has been
                // processed.
                productResult = productResult.HasNextPage ? await productService.ListAsync(productResult.GetNextPageFilter(fields: fields)) : null;
            } while (productResult != null);
            SetTimestamp(IOManager.ApiEntity.Barcodes, startOfImport);
            LogHelper.LogInfo($"Finished Key map between product variant id from Shopify and Style id from Ipos");


        }
        /// <summary>
        /// Maps each active Shopify product to an IPOS product through the barcode of its first
        /// variant, adding only products not yet in the SHPAP-Products export map.
        /// </summary>
        public async Task MapProducts()
        {
            ProductService productService = new ProductService(shpapURL, shpapApiKey);

            DateTime ts = GetTimestamp(IOManager.ApiEntity.Products);
            LogHelper.LogInfo($"Start exporting Stocks from '{ts}' ");
            DateTime startOfImport = DateTime.Now;

            string fields = "variants,id,handle,title";
            //If we assume that our procut variants in shopify are UPC codes associated to the Ean128 barcodes we enter in IPOS,
            //we can simplify the mapping by search in the SQL for te barcode
            // We should select all product variants for each product and for each variant look into DB for it's barcode
            ListResult<Product> productResult = await productService.ListAsync(new ProductListFilter { Limit = 250, Fields = fields, Status = "Active" });
            do
            {
                #region Rollout the items of the list elements
                foreach (Product p in productResult.Items)
                {
                    #region Rollout barcodes getting variant one and getting barcode from styleBarcodes table

                    // A product with no variants gives a null variant, and reading its barcode on
                    // the next line throws.
                    ProductVariant productVariant = p.Variants.FirstOrDefault();
                    string barcode = productVariant.Barcode;

                    // The IPOS product is the product of the style owning that barcode; an unknown
                    // barcode gives null.
                    string productId = GetStyleFromBarcode(barcode)?.ProductId.ProductId;

                    #region Maps products selecting variant 0 barcode 

                    // Products already present in the SHPAP-Products export map are left
                    // unchanged, so an existing mapping is never overwritten. A barcode unknown
                    // in IPOS maps nothing.
                    if (productId != null && unitOfWork.Query<ExportData>().Where(x => x.ExportType.ToString() == "SHPAP-Products" && x.InternalKey == productId).FirstOrDefault() == null)
                    {

                        MapKeys(ApiEntity.Products, productId, p.Id.ToString(), false);

                    }
                    #endregion
                    #endregion
                    #endregion

                }
                productResult = productResult.HasNextPage ? await productService.ListAsync(productResult.GetNextPageFilter(fields: fields)) : null;
            } while (productResult != null);
            SetTimestamp(IOManager.ApiEntity.Barcodes, startOfImport);
            LogHelper.LogInfo($"Finished Key map between product variant id from Shopify and Style id from Ipos");


        }

        public async Task ExportPhotos()
        {
            long productId = 8376231493950;
            ProductImageService productImageService = new ProductImageService(shpapURL, shpapApiKey);

            string directory = @"C:\Users\PC\Pictures\Saved Pictures";
            string[] files = Directory.GetFiles(directory, productId + ".jpeg");

            foreach (string file in files)
            {
                int i = 1;
                var newImage = new ProductImage()
                {
                    Position = i,
                    Src = "https://www.google.com/images/branding/googlelogo/2x/googlelogo_light_color_92x30dp.png"

                };

              
                try
                {
                    ProductImage productImage= await productImageService.CreateAsync(productId, newImage);
                    if (productImage != null)
                    {
                        Console.WriteLine($"Image uploaded for product {productId}, position {productImage.Position}");
                    }
                    else
                    {
                        Console.WriteLine($"Error uploading image for product {productId}");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error uploading image for product {productId}: {e.Message}");
                    continue;
                }
            }
            
        }

        /// <summary>
        /// Sets the Shopify available quantity, at the first location the store lists, for each
        /// IPOS style whose stock at the configured store changed since the Stocks timestamp.
        /// Styles without a Shopify variant are skipped; any other exception is logged and ends the
        /// whole run without a new timestamp.
        /// </summary>
        private async Task ExportStocks()
        {
            try
            {

                DateTime ts = GetTimestamp(IOManager.ApiEntity.Stocks);


                LogHelper.LogInfo($"Start exporting Stocks from '{ts}' ");

                DateTime startOfImport = DateTime.Now;

                // A non-numeric store id throws here, inside the try, so it is logged and nothing
                // is exported.
                int storeId = Convert.ToInt32(shpapStoreId);

                // The first location the API lists is used; a store without locations gives null,
                // and reading its Id below throws.
                ShopifySharp.Location location = await GetStockLocation();

                LogHelper.LogInfo($"Start exporting Stocks from locationId : {location.Id} ");

                //StyleStock is a simple class that contains Style StyleId and  AvailableStockQuantity from the many to many relation HQTStoreProductStocks
                List<StyleStock> styleList = await GetStyleStocks(storeId, ts);

                LogHelper.LogInfo($"Geting {styleList.Count} styles to export ");
                #region Rollout styles
                foreach (StyleStock style in styleList)//for each style with a quantity for this stock
                {
                    LogHelper.LogInfo($"Style From Ipos has StyleId {style.StyleId} and quantity {style.AvailableStockQuantity}");

                    #region  Maps with Shopify Variant
                    long variantId = 0;
                    try
                    {
                        // GetExternalKey throws when the style has no mapping; the catch below
                        // uses that throw to skip styles that were never sent to Shopify.
                        variantId = GetExternalKey<long>(style.StyleId.ToString(), ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.Styles.ToString());
                    }
                    catch (Exception)
                    {
                        //we asume non all existing Ipos Styles are exported to Shopify therefore skip keeps to map
                        LogHelper.LogDebug($"Skipping Style {style.StyleId} that does not exist in Shopify");
                        continue;
                    }

                    // GetVariant returns null when the fetch fails, and reading InventoryItemId
                    // then throws and ends the run.
                    ProductVariant variant = await GetVariant(variantId);
                    // Levels are restricted to this inventory item at this one location, and none
                    // at all makes GetInventoryLevels throw.
                    ListResult<InventoryLevel> inventoryLevels = await GetInventoryLevels(variant.InventoryItemId.Value, locationId: location.Id.Value);

                    foreach (InventoryLevel iv in inventoryLevels.Items)
                    {
                        // AvailableStockQuantity is cast to long, so a fractional quantity is cut
                        // toward zero.
                        await SetAvailableStock((long)style.AvailableStockQuantity, iv);
                        LogHelper.LogInfo($"Stock for the variant : {variant.Id} with the styleId :{style.StyleId}, was set to : {style.AvailableStockQuantity}");
                    }




                    #endregion
                }
                #endregion
                SetTimestamp(IOManager.ApiEntity.Stocks, startOfImport);
                LogHelper.LogInfo($"Finished exporting stocks");
            }
            catch (Exception e)
            {
                LogHelper.LogError(e);
            }
        }

        /// <summary>
        /// Logs and returns null instead of throwing when the variant cannot be fetched.
        /// </summary>
        private async Task<ProductVariant> GetVariant(long variantId)
        {
            try
            {
                LogHelper.LogDebug($"Get the variant from Shopify for the variantId  : {variantId}");

                ProductVariantService variantService = new ProductVariantService(shpapURL, shpapApiKey);
                return await variantService.GetAsync(variantId);
            }
            catch (Exception)
            {
                LogHelper.LogError($" Variant for VariantId : {variantId} not found in Shopify ");
                return null;
            }
        }

        /// <summary>
        /// Returns the levels when at least one exists and throws otherwise; ExportStocks does not
        /// catch this per style, so one missing level stops the stock export.
        /// </summary>
        private async Task<ListResult<InventoryLevel>> GetInventoryLevels(long inventoryItemId, long locationId)
        {
            InventoryLevelService service = new InventoryLevelService(shpapURL, shpapApiKey);
            LogHelper.LogDebug($"Get the invetoryLevel level from Shopify for the invetoryItemId  : {inventoryItemId}");

            List<long> inventoryItemIds = new List<long>() { inventoryItemId };
            List<long> locationIds = new List<long>() { locationId };

            var filter = new InventoryLevelListFilter()
            {
                InventoryItemIds = inventoryItemIds,
                LocationIds = locationIds


            };

            var result = await service.ListAsync(filter);


            if (result.Items.Any())
            { return result; }
            else throw new Exception($"No invetoryLevel level fin at this inventoryItemId{inventoryItemId} and this location {locationId} ");



        }

        /// <summary>
        /// Overwrites Available on the given level and sends it with SetAsync, which sets an
        /// absolute quantity: IPOS holding 7 sets 7 whatever Shopify held before.
        /// </summary>
        public async Task SetAvailableStock(long availableStockQuantity, InventoryLevel inventoryLevel)
        {
            InventoryLevelService service = new InventoryLevelService(shpapURL, shpapApiKey);
            inventoryLevel.Available = availableStockQuantity;

            await service.SetAsync(inventoryLevel);

        }

        private async Task<ShopifySharp.Location> GetStockLocation()
        {
            //we only have one "main" Location Id in Shopify
            // this can be replaced by a service that gets the location of the warehouse store. 
            // Configuration Environment can be to store the locationId or to store the name of the warehouse.
            LocationService locationService = new LocationService(shpapURL, shpapApiKey);
            var result = await locationService.ListAsync();
            return result.Items.FirstOrDefault();
        }

        /// <summary>
        /// Creates or updates a Shopify product for each IPOS product changed since the Products
        /// timestamp, then records the product and variant ids. A failing product is logged and
        /// skipped, and the timestamp is written anyway, so it is not retried until it changes
        /// again.
        /// </summary>
        private async Task ExportProducts()
        {

            #region mapping products

            DateTime ts = GetTimestamp(IOManager.ApiEntity.Products);

            DateTime startOfImport = DateTime.Now;

            #region Get data from DB
            List<Products> productList = await GetModifiedProducts(ts);
            #endregion
            LogHelper.LogInfo($"Get updated products after timestamp from db");
            ProductService productService = new ProductService(shpapURL, shpapApiKey);

            foreach (Products product in productList)  // list with products to insert or update
            {

                try
                {
                    Product sfProduct = await CreateOrUpdateShopifyProduct(product, productService);
                    // Mapping runs after the create or update returns, because it needs the ids
                    // Shopify assigned.
                    MapProduct(product, sfProduct);
                }
                catch (Exception ex)
                {
                    LogHelper.LogError("Error exporing products.", ex);
                }
            }


            SetTimestamp(ApiEntity.Products, startOfImport);


            #endregion


        }



        /// <summary>
        /// A product found in the SHPAP-Products map is fetched and updated; otherwise a new one is
        /// built and created. Title, description, status and options are overwritten each time, and
        /// each style becomes a variant, found through the SHPAP-Styles map or appended as new.
        /// </summary>
        private async Task<Product> CreateOrUpdateShopifyProduct(Products product, ProductService productService)
        {
            long shopifyVariantId;

            Product sfProduct = null;
            bool isNewProduct = false;
            long shopifyProductId;
            if (TryGetExternalKey<long>(product.ProductId, ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.Products.ToString(), out shopifyProductId))
            {
                sfProduct = await productService.GetAsync(shopifyProductId);

                // Only a null result throws here; other failures of GetAsync propagate as they
                // are.
                if (sfProduct == null)
                {
                    throw new Exception($"Cannot find ShopifyProductId for with Id={shopifyProductId}");
                }
            }
            else
            {
                isNewProduct = true;
                sfProduct = new Product();
            }




            sfProduct.Title = product.Name;
            sfProduct.Status = "active";
            // PublishedAt is set to now on every export, updates included.
            sfProduct.PublishedAt = DateTime.Now;
            sfProduct.BodyHtml = product.Description;
            // The options are replaced by Color and Size, which Option1 and Option2 of each
            // variant fill.
            sfProduct.Options = new List<ProductOption>()
                {
                    new ProductOption{Name = "Color"},
                    new ProductOption{Name = "Size"}
                };

            ProductVariant variant = null;

            foreach (var s in product.StylesCollection)
            {
                bool isNewVariant = false;
                if (TryGetExternalKey<long>(s.StyleId.ToString(), ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.Styles.ToString(), out shopifyVariantId))
                {
                    // On a new product Variants is null, so a style that is mapped while its
                    // product is not makes this lookup throw.
                    variant = sfProduct.Variants.FirstOrDefault(x => x.Id == shopifyVariantId); //deve cercare nella lista varianti quello associato 
                    if (variant == null)
                    {
                        isNewVariant = true;
                        // A mapped variant no longer present on the product is added as a new
                        // variant; MapProduct maps only unmapped styles, so the style keeps its
                        // old variant id.
                        variant = new ProductVariant();
                    }
                }
                else
                {
                    isNewVariant = true;
                    variant = new ProductVariant();
                }

                #region Barcodes
                variant.Title = product.Name;
                // The title is the product name plus colour name and size code, leaving out
                // placeholders: Shirt, Red, M gives Shirt Red M, and Shirt, -, - gives Shirt. An
                // empty colour is also left out, an empty size is not.
                if (s.ColorId.Name != "" && s.ColorId.Name != "-")
                {
                    variant.Title += " " + s.ColorId.Name;
                }
                if (s.SizeId.Code != "-")
                {
                    variant.Title += " " + s.SizeId.Code;
                }
                StyleBarcodes sb = s.StyleBarcodesCollection.FirstOrDefault(x => x.IsDefault); //take default variant, otherwise take first 
                if (sb == null)
                {
                    sb = s.StyleBarcodesCollection.FirstOrDefault();
                }

                if (sb != null)
                {

                    // Without any barcode the variant keeps its current barcode, or none when new.
                    variant.Barcode = sb.Barcode;
                }
                #endregion
                // MapProduct finds new variants by this SKU after saving, so the StyleId text must
                // be unique within the product.
                variant.SKU = s.StyleId.ToString();
                variant.Option1 = s.ColorId.Name;
                variant.Option2 = s.SizeId.Code;
                // Every variant gets the product's B2C price.
                variant.Price = product.B2CPrice;

                // Existing variants are changed in place inside the fetched list; a new one is
                // appended by rebuilding the list with it at the end.
                if (isNewVariant)
                {

                    List<ProductVariant> variants = new List<ProductVariant>();
                    if (sfProduct.Variants != null)
                    {
                        variants = sfProduct.Variants.ToList<ProductVariant>();
                        variants.Add(variant);
                    }

                    else
                    {
                        variants.Add(variant);
                    }

                    sfProduct.Variants = variants;

                }
            }
            if (isNewProduct)
            {
                sfProduct = await productService.CreateAsync(sfProduct);
            }
            else
            {

                // shopifyProductId holds the mapped id here, because this branch runs only when
                // TryGetExternalKey succeeded.
                sfProduct = await productService.UpdateAsync(shopifyProductId, sfProduct);

            }

            // The product returned by the API carries the ids the store assigned, which MapProduct
            // reads.
            return sfProduct;
        }

        /// <summary>
        /// Records the product id and each style's variant id unless already mapped. Variants are
        /// matched by SKU equal to the StyleId; a missing one throws, which ExportProducts logs as
        /// a failed product.
        /// </summary>
        private void MapProduct(Products product, Product shopifyProduct)
        {
            long shopifyProductId;
            if (!TryGetExternalKey<long>(product.ProductId, ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.Products.ToString(), out shopifyProductId))
            {
                MapKeys(ApiEntity.Products, product.ProductId, shopifyProduct.Id.ToString());
            }


            foreach (var style in product.StylesCollection)
            {
                long shopifyVariantId;

                if (!TryGetExternalKey<long>(style.StyleId.ToString(), ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.Styles.ToString(), out shopifyVariantId))
                {
                    //mapping variants by SKU and not by position
                    ProductVariant variant = shopifyProduct.Variants.FirstOrDefault(x => x.SKU == style.StyleId.ToString());
                    if (variant == null)
                    {
                        throw new Exception("Could not find the expected variant after updating the shopify product. A variant with SKU " + style.StyleId.ToString() + " was not found");
                    }
                    MapKeys(ApiEntity.Styles, style.StyleId.ToString(), variant.Id.ToString()); //Styles are mapped to product variants
                }
            }

        }

        /// <summary>
        /// Pushes IPOS vouchers activated in the last 100 days to Shopify gift cards, then books the
        /// Shopify gift card adjustments back as IPOS voucher movements.
        /// </summary>
        private async Task SyncVouchers()
        {
            // start becomes the Vouchers timestamp, but the window is a fixed 100 days back from
            // now; the stored timestamp is not read here.
            DateTime start = DateTime.Now;
            GiftCardService giftCardService = new GiftCardService(shpapURL, shpapApiKey);
            GiftCardAdjustmentService giftCardAdjustmentService = new GiftCardAdjustmentService(shpapURL, shpapApiKey);
            DateTime ts = DateTime.Now.AddDays(-100);
           
            List<Vouchers> iposVouchersList = await GetModifiedVouchers(ts);
            // The push runs before the read-back, so adjustments created by the push are listed
            // again below and are recognised through the VoucherMovement map in
            // CreateVoucherMovement.
            await SyncVouchersToShopify(giftCardService, giftCardAdjustmentService, iposVouchersList);
            // Only the first page is fetched here; the loop below fetches and processes the rest.
            ListResult<GiftCard> shopifyGiftCards = await GetModifiedGiftCards(giftCardService, ts);
            await SyncGiftCardToIpos(giftCardAdjustmentService, shopifyGiftCards);
            // Every page of changed cards is read back.
            while (shopifyGiftCards.HasNextPage)
            {
                shopifyGiftCards = await giftCardService.SearchAsync(shopifyGiftCards.GetNextPageFilter());
                await SyncGiftCardToIpos(giftCardAdjustmentService, shopifyGiftCards);
            }

            SetTimestamp(IOManager.ApiEntity.Vouchers, start);
        }



        /// <summary>
        /// Same query form as GetCustomersUpdatedAfter: updated_at strictly after the time, written
        /// with its local UTC offset.
        /// </summary>
        private async Task<ListResult<GiftCard>> GetModifiedGiftCards(GiftCardService giftCardService, DateTime ts)
        {
            var filter = new GiftCardSearchFilter() { Query = "updated_at:>'" + ts.ToString("yyyy-MM-ddTHH:mm:sszzz") + "'" };
            return await giftCardService.SearchAsync(filter);
        }

        /// <summary>
        /// A shop card whose code IPOS does not know throws and stops the sync before the Vouchers
        /// timestamp is written.
        /// </summary>
        private async Task SyncGiftCardToIpos(GiftCardAdjustmentService giftCardAdjustmentService, ListResult<GiftCard> shopifyGiftCards)
        {
            foreach (GiftCard giftCard in shopifyGiftCards.Items)
            {
                Vouchers voucher = GetVoucherByVoucherCode(giftCard.Code); 

                if (voucher == null)
                {
                    throw new Exception("The voucher " + giftCard.Code + " does not exist in IPOS. All vouchers should have been first created in IPOS and exported to Shopify.");
                }

                // Every adjustment of the card is listed; CreateVoucherMovement filters out those
                // already mapped.
                IEnumerable<GiftCardAdjustment> adjustments = await giftCardAdjustmentService.ListAsync((long)giftCard.Id);
                CreateVoucherMovement(voucher, adjustments, ApiEntity.GiftCardAdjustment);
            }
        }

        /// <summary>
        /// A mapped voucher gets its missing movements sent as adjustments; CreateGiftCard then
        /// creates the card for an unmapped voucher, and for a mapped one it finds the mapping and
        /// creates nothing.
        /// </summary>
        private async Task SyncVouchersToShopify(GiftCardService giftCardService, GiftCardAdjustmentService giftCardAdjustmentService, List<Vouchers> vouchersList)
        {
            foreach (Vouchers voucher in vouchersList)
            {
                long shopifyGiftCardId;

                //GiftCard already exists, we only need to sync GiftCardAdjustment
                if (TryGetExternalKey<long>(voucher.VoucherCode, ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.Vouchers.ToString(), out shopifyGiftCardId))
                {
                    await SyncGiftCardAdjustment(voucher, giftCardAdjustmentService, shopifyGiftCardId);
                }
                //Create GiftCard if not mapped yet
                await CreateGiftCard(voucher);
            }
        }

        private async Task SyncGiftCardAdjustment(Vouchers voucher, GiftCardAdjustmentService giftCardAdjustmentService, long shopifyGiftCardId)
        {
            if (voucher.VoucherMovementsCollection != null)
            {
                foreach (VoucherMovements voucherMovements in voucher.VoucherMovementsCollection)
                {
                    long shopifyGiftCardAdjustmentId;
                    string movementId = voucherMovements.VoucherMovementId.ToString();
                    // The opening movement (the first, of the voucher's value) is the card's
                    // initial balance, and a movement booked from a shop adjustment is in the shop
                    // already. Any other movement is pushed once: its id is mapped to the created
                    // adjustment so later runs skip it.
                    if (voucherMovements.Value == voucher.DiscountValue && !voucher.VoucherMovementsCollection.Any(m => m.MovementTime < voucherMovements.MovementTime))
                    {
                        continue;
                    }
                    if (!TryGetExternalKey<long>(movementId, ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.VoucherMovement.ToString(), out shopifyGiftCardAdjustmentId)
                        && !TryGetExternalKey<long>(movementId, ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.GiftCardAdjustment.ToString(), out shopifyGiftCardAdjustmentId))
                    {
                        // A voucher of 50 whose earliest movement is 50 and a later movement of
                        // -20 sends one adjustment of -20; the amount is the movement value
                        // unchanged.
                        GiftCardAdjustment giftCardAdjustment = await giftCardAdjustmentService.CreateAsync(shopifyGiftCardId, new GiftCardAdjustment()
                        {
                            Amount = voucherMovements.Value
                        });

                        // Mapped right after creation, so a later run and the read-back in
                        // SyncVouchers both find it.
                        MapKeys(ApiEntity.VoucherMovement, movementId, giftCardAdjustment.Id.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Turns shop adjustments of one card into IPOS voucher movements, booking each adjustment
        /// at most once by its id.
        /// </summary>
        public void CreateVoucherMovement(Vouchers voucher, IEnumerable<GiftCardAdjustment> adjustments, ApiEntity apiEntity)
        {
            //this method actually does the work of iteratig a list of movements in shopify and converting them into IPOS VoucherMovements 
            foreach (GiftCardAdjustment adjustment in adjustments)
            {
                
                string internalKey;
                // An adjustment is converted only when its Shopify id has no internal key under
                // this entity yet, which keeps repeated runs from booking the same adjustment
                // twice, nor under VoucherMovement, where the adjustments IPOS sent are mapped.
                if (!TryGetInternalKey<string>(adjustment.Id.ToString(), Partner + "-" + apiEntity.ToString(), out internalKey)
                    && !TryGetInternalKey<string>(adjustment.Id.ToString(), Partner + "-" + ApiEntity.VoucherMovement.ToString(), out internalKey))
                {

                    // A positive amount is skipped; the adjustments after it are still processed.
                    if (adjustment.Amount > 0)
                    {
                        continue;
                    }

                    // The shop amount is passed unchanged, so a spend of 15 arrives as -15; a zero
                    // amount also passes the check above and is booked.
                    VoucherMovements voucherMovements = GenerateVoucherMovements(voucher, unitOfWork, adjustment.Amount);

                    // The new movement is committed before its id is read for the key map. The
                    // map therefore records the movement as stored in the database.
                    unitOfWork.CommitChanges();

                    // Recording the pair under GiftCardAdjustment is what the TryGetInternalKey
                    // check above looks for on later runs, and SyncGiftCardAdjustment finds the
                    // movement's id there and does not send it back. The adjustment is the shop's,
                    // so the pair is kept per adjustment id.
                    MapKeys(ApiEntity.GiftCardAdjustment, voucherMovements.VoucherMovementId.ToString(), adjustment.Id.ToString(), false);
                }
            }
        }



        /// <summary>
        /// Builds a gift card from the voucher's code, value, currency and expiry and creates it
        /// only when the code is not mapped. After creation the code is mapped and the voucher's
        /// movements are sent as adjustments; the opening movement is skipped there because the
        /// card already starts with the full value.
        /// </summary>
        public async Task CreateGiftCard(Vouchers voucherIpos)
        {

            long shopifyGiftCardId;
            GiftCardService giftCardService = new GiftCardService(shpapURL, shpapApiKey);
            GiftCardAdjustmentService giftCardAdjustmentService = new GiftCardAdjustmentService(shpapURL, shpapApiKey);

            // Initial value and balance both equal the voucher value; voucherIpos.CurrencyId is
            // read without a null check, so a voucher without a currency throws.
            GiftCard giftCard = new GiftCard

            {
                InitialValue = voucherIpos.DiscountValue,
                Balance = voucherIpos.DiscountValue,
                CreatedAt = voucherIpos.CreateTime,
                UpdatedAt = voucherIpos.CreateTime,
                Code = voucherIpos.VoucherCode,
                Currency = voucherIpos.CurrencyId.CurrencyId,
                CustomerId = null,
                ExpiresOn = voucherIpos.ExpireDate,
                OrderId = null
            };

            if (!TryGetExternalKey<long>(voucherIpos.VoucherCode, ApiEntitySource.SHPAP.ToString() + "-" + ApiEntity.Vouchers.ToString(), out shopifyGiftCardId))
            {
                GiftCard giftCardShopify = await giftCardService.CreateAsync(giftCard);
                MapKeys(ApiEntity.Vouchers, voucherIpos.VoucherCode, giftCardShopify.Id.ToString());
                await SyncGiftCardAdjustment(voucherIpos, giftCardAdjustmentService, giftCardShopify.Id.Value);
            }
        }




        /// <summary>
        /// Lists the gift cards; used by TEST-CONNECTION to check that the shop answers.
        /// </summary>
        private async Task<List<GiftCard>> ListGiftCards()
        {
            GiftCardService service = new GiftCardService(shpapURL, shpapApiKey);

            try
            {
                ListResult<GiftCard> result = await service.ListAsync();
                // The cast works only when Items is a List at runtime; only ShopifyException is
                // caught, so any other failure reaches Run.
                return (List<GiftCard>)result.Items;
            }
            catch (ShopifyException e)
            {
                Console.WriteLine("Error: " + e.Message);
                return null;
            }
        }
    }
}
