/*
 * Runs DordeTor's MIRODOR operations through DordeTorRun.Main, then checks the result. For exports
 * it reads the records from the HTTP service on SF_PORT through its query API; for imports it
 * reads HQR. Settings feeds the service's address and credentials as connection strings. Every
 * request to the service gets a fresh password-grant token, All follows query pages to the end,
 * and Upsert seeds records through the composite API. SetTimestamp writes the kept timestamp of an
 * entity for partner MIRODOR, which is how each test limits a run to the rows it made. The tests
 * cover each export, the cluster import, EXPORT-ALL, a refused login, batching, incremental
 * windows and an aborted import.
 */
using System.Net.Http.Headers;
using System.Text;
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IposCore.Tests
{
    /// <summary>DordeTor MIRODOR against the Salesforce stand-in that scripts/test.sh starts on SF_PORT.</summary>
    public class MirodorTests
    {
        /// <summary>
        /// 5393 is used when SF_PORT is not set.
        /// </summary>
        static readonly string Root = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("SF_PORT") ?? "5393");
        static readonly string Data = Root + "/services/data/v52.0";
        static readonly HttpClient Http = new();

        /// <summary>
        /// DordeTorRun.Main sets each key as a ConnectionStrings__ environment variable. Only the
        /// password varies between tests, and a wrong one makes the token request fail.
        /// </summary>
        static Dictionary<string, string> Settings(string password = "secret") => new()
        {
            ["mirodorOauthRoot2URL"] = Root + "/services/oauth2",
            ["mirodorServiceRootURL"] = Data,
            ["mirodorClientId"] = "ipos-client",
            ["mirodorClientSecret"] = "ipos-secret",
            ["mirodorUsername"] = "ipos@mirodor.test",
            ["mirodorPassword"] = password,
            ["mirodorSecurityToken"] = "TOKEN123",
        };

        /// <summary>
        /// The partner and the operation go to Program.Main as arguments; the tests expect exit
        /// code 0 on success and 1 on failure.
        /// </summary>
        static int Run(string operation, string password = "secret") => DordeTorRun.Main(Settings(password), "MIRODOR", operation);

        static string Token()
        {
            // The password parameter is the password with the security token appended, the same
            // values Settings gives the run. Result blocks until the response arrives.
            var r = Http.PostAsync(Root + "/services/oauth2/token?grant_type=password&client_id=ipos-client&client_secret=ipos-secret&username=ipos@mirodor.test&password=secretTOKEN123", null).Result;
            return (string)JObject.Parse(r.Content.ReadAsStringAsync().Result)["access_token"];
        }

        /// <summary>The stand-in's records of a type (every page), with the fields asked for.</summary>
        static List<JObject> All(string type, string fields)
        {
            var rows = new List<JObject>();
            // A LastModifiedDate after 2000 matches every record, so the filter only serves to
            // form a valid query.
            var url = Data + "/query/?q=" + Uri.EscapeDataString($"SELECT {fields} FROM {type} WHERE LastModifiedDate>2000-01-01T00:00:00Z");
            // The loop enters while page is null and stops when a page says done; otherwise it
            // follows nextRecordsUrl, which is relative to Root.
            for (JObject page = null; page == null || !(bool)page["done"]; url = Root + page["nextRecordsUrl"])
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // A new token is fetched for each page.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token());
                page = JObject.Parse(Http.Send(request).Content.ReadAsStringAsync().Result);
                rows.AddRange(page["records"].Cast<JObject>());
            }
            return rows;
        }

        /// <summary>The stand-in's records of a type whose field has the value.</summary>
        static List<JObject> Records(string type, string field, object value, string fields = "Id") =>
            All(type, $"{field},LastModifiedDate,{fields}").Where(r => r[field]?.ToString() == value.ToString()).ToList();

        /// <summary>
        /// Assert.Single fails the test when no record or more than one record matches.
        /// </summary>
        static JObject Record(string type, string field, object value, string fields) => Assert.Single(Records(type, field, value, fields));

        /// <summary>Upserts records into the stand-in by a key field and gives back their Ids.</summary>
        static string[] Upsert(string type, string keyField, params object[] records)
        {
            // With allOrNone false, each record is upserted on its own. Every record is given
            // attributes.type, which the composite call reads.
            var body = new JObject { ["allOrNone"] = false, ["records"] = new JArray(records.Select(r => { var o = JObject.FromObject(r); o["attributes"] = new JObject { ["type"] = type }; return o; })) };
            // PATCH on composite/sobjects/{type}/{keyField} updates the record whose key field
            // matches, or creates it.
            using var request = new HttpRequestMessage(HttpMethod.Patch, $"{Data}/composite/sobjects/{type}/{keyField}") { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token());
            // The Ids come back in the same order as the records passed in.
            return JArray.Parse(Http.Send(request).Content.ReadAsStringAsync().Result).Select(r => (string)r["id"]).ToArray();
        }

        /// <summary>
        /// Null when the entity has no timestamp row yet.
        /// </summary>
        static DateTime? Timestamp(UnitOfWork uow, string entity) =>
            uow.Query<IntegrationTimestamps>().FirstOrDefault(t => t.Partner == "MIRODOR" && t.EntityName == entity)?.Timestamp;

        /// <summary>Sets the kept timestamp of an entity, so a run only sees what changed after it.</summary>
        static void SetTimestamp(string entity, DateTime value)
        {
            using var uow = Hqr.UnitOfWork();
            // The row is made when missing, so a test can set a window before any run has kept
            // one.
            var t = uow.Query<IntegrationTimestamps>().FirstOrDefault(t => t.Partner == "MIRODOR" && t.EntityName == entity)
                ?? new IntegrationTimestamps(uow) { Partner = "MIRODOR", EntityName = entity, LastExecutionTime = DateTime.Now };
            t.Timestamp = value;
            uow.CommitChanges();
        }

        /// <summary>
        /// The 20 ms pause keeps successive values apart, so rows made after a timestamp are
        /// strictly later than it.
        /// </summary>
        static DateTime Now() { Thread.Sleep(20); return DateTime.Now; }

        static Stores NewStore(UnitOfWork uow, string name = "Corso Italia")
        {
            // The name and the count of 2 cash registers are what the store export is checked for.
            var store = Hqr.Store(uow);
            (store.Name, store.CashRegisterCount) = (name, 2);
            return store;
        }

        /// <summary>
        /// An existing ACQ list is reused; the product export takes its standard cost from the ACQ
        /// price of a product.
        /// </summary>
        static PriceLists AcqList(UnitOfWork uow) => uow.Query<PriceLists>().FirstOrDefault(x => x.Code == "ACQ") ?? new PriceLists(uow) { Code = "ACQ" };

        /// <summary>
        /// The weight of 12.4 g is read back from the service as 12.
        /// </summary>
        static Products NewProduct(UnitOfWork uow, ProductSubfamilies sub, Vats vat, DateTime modified, string name = "Lente") =>
            new Products(uow) { ProductId = Hqr.Unique("P"), Code = Hqr.Unique("K"), Name = name, ProductSubfamilyId = sub, VatId = vat, WeightInGrams = 12.4, ModifyTime = modified, CreateTime = modified };

        /// <summary>
        /// The spaces around the last name are sent trimmed, as "Bianchi". The ISO3 code ITA
        /// becomes ShippingCountry.
        /// </summary>
        static Contacts NewContact(UnitOfWork uow, DateTime updated, string first = "Anna") =>
            new Contacts(uow) { FirstName = first, LastName = " Bianchi ", Email = first.ToLower() + "@example.test", CountryId = new Countries(uow) { CodeISO3 = "ITA" }, CreateTime = updated, LastUpdateTime = updated };

        [Fact]
        public void Export_stores_sends_every_store_by_its_id()
        {
            int storeId;
            using (var uow = Hqr.UnitOfWork()) { var s = NewStore(uow); uow.CommitChanges(); storeId = s.StoreId; }

            // Every store is sent, matched on the service by its store id.
            Assert.Equal(0, Run("EXPORT-STORES"));

            var sent = Record("Store__c", "BELTELOR_StoreId__c", storeId, "Name,BELTELOR_CashRegisterCount__c");
            Assert.Equal("Corso Italia", (string)sent["Name"]);
            Assert.Equal(2, (int)sent["BELTELOR_CashRegisterCount__c"]);
        }

        [Fact]
        public void Export_products_sends_families_subfamilies_and_changed_products_with_the_acq_cost()
        {
            var since = Now();
            // The window starts before the rows are made, so the product modified at Now() falls
            // after it.
            SetTimestamp("ProductsOut", since);
            string productId; int familyId, subId;
            using (var uow = Hqr.UnitOfWork())
            {
                var family = new ProductFamilies(uow) { Code = Hqr.Unique("F"), Name = "Occhiali", IsEnabled = true };
                var sub = new ProductSubfamilies(uow) { Code = Hqr.Unique("SF"), Name = "Da sole", ProductFamilyId = family, IsEnabled = true };
                // The VAT code 22 is sent as BELTELOR_VatCode__c.
                var product = NewProduct(uow, sub, new Vats(uow) { Code = "22" }, Now());
                new PriceListsDetails(uow) { PriceListId = AcqList(uow), ProductId = product, Price = 31.5m };
                uow.CommitChanges();
                (productId, familyId, subId) = (product.ProductId, family.ProductFamilyId, sub.ProductSubfamilyId);
            }

            Assert.Equal(0, Run("EXPORT-PRODUCTS"));

            Assert.Equal("Occhiali", (string)Record("Categoria_Merceologica__c", "BELTELOR_ProductFamilyId__c", familyId, "Name")["Name"]);
            Assert.Equal(familyId, (int)Record("SottoCategoria_Merceologica__c", "BELTELOR_ProductSubfamilyId__c", subId, "BELTELOR_ProductFamilyId__c")["BELTELOR_ProductFamilyId__c"]);
            var p = Record("Product2", "BELTELOR_ProductId__c", productId, "Name,BELTELOR_StandardCost__c,BELTELOR_ProductSubfamilyId__c,BELTELOR_VatCode__c,BELTELOR_WeightInGrams__c");
            Assert.Equal(("Lente", 31.5m, subId, "22", 12), ((string)p["Name"], (decimal)p["BELTELOR_StandardCost__c"], (int)p["BELTELOR_ProductSubfamilyId__c"], (string)p["BELTELOR_VatCode__c"], (int)p["BELTELOR_WeightInGrams__c"]));
            using var check = Hqr.UnitOfWork();
            // The run moved the kept timestamp past the start of the window.
            Assert.True(Timestamp(check, "ProductsOut") > since);
        }

        [Fact]
        public void Export_customers_sends_changed_persons_and_their_card_with_the_points_balance()
        {
            SetTimestamp("CustomersOut", Now());
            Guid contactId, legalId, nowhereId;
            using (var uow = Hqr.UnitOfWork())
            {
                var store = NewStore(uow);
                var contact = NewContact(uow, Now());
                // The EI destination code is sent as the PEC field.
                contact.EIDestinationCode = "pec@example.test";
                var legal = NewContact(uow, Now(), "Ditta");
                // A legal person must not be sent as an Account, while a contact without a country
                // still is.
                legal.IsLegalPerson = true;
                var nowhere = NewContact(uow, Now(), "Nora");
                nowhere.CountryId = null;
                new FidelityCards(uow) { ContactId = contact, CardBarcode = Hqr.Unique("B"), ActivationStoreId = store, ActivationTime = new DateTime(2024, 5, 6), IsEnabled = true };
                uow.CommitChanges();
                // The two receipts give (10, 0, +1) and (4, 3, −1); the card's balance sent is 10
                // − 0 − 4 − 3 = 3.
                foreach (var (gained, used, sign) in new[] { (10, 0, 1), (4, 3, -1) })
                    new Receipts(uow) { StoreId = store, Day = DateTime.Today, ReceiptType = 'S', FidelityCardId = contact.ContactId, GainedPoints = gained, UsedPoints = used, TransactionSign = sign, CreateTime = new DateTime(2024, 1, 1), ReceivedTime = new DateTime(2024, 1, 1) };
                uow.CommitChanges();
                (contactId, legalId, nowhereId) = (contact.ContactId, legal.ContactId, nowhere.ContactId);
            }

            Assert.Equal(0, Run("EXPORT-CUSTOMERS"));

            var account = Record("Account", "BELTELOR_ContactId__c", contactId, "FirstName,LastName,PersonEmail,ShippingCountry,BELTELOR_PEC__c");
            Assert.Equal(("Anna", "Bianchi", "anna@example.test", "ITA", "pec@example.test"), ((string)account["FirstName"], (string)account["LastName"], (string)account["PersonEmail"], (string)account["ShippingCountry"], (string)account["BELTELOR_PEC__c"]));
            Assert.Empty(Records("Account", "BELTELOR_ContactId__c", legalId));
            Assert.Equal("Nora", (string)Record("Account", "BELTELOR_ContactId__c", nowhereId, "FirstName")["FirstName"]);
            // The card record is keyed by the contact's id.
            var card = Record("Fidelity__c", "BELTELOR_FidelityCardId__c", contactId, "BELTELOR_PointsBalance__c,BELTELOR_ContactId__c");
            Assert.Equal(10 - 0 - 4 - 3, (int)card["BELTELOR_PointsBalance__c"]);
        }

        [Fact]
        public void Export_transactions_sends_changed_receipts_and_their_lines()
        {
            SetTimestamp("TransactionsOut", Now());
            Guid receiptId, movementId; string productId;
            using (var uow = Hqr.UnitOfWork())
            {
                var store = NewStore(uow);
                var vat = new Vats(uow) { Code = "22" };
                var product = NewProduct(uow, new ProductSubfamilies(uow) { ProductFamilyId = new ProductFamilies(uow) }, vat, new DateTime(2024, 1, 1));
                var style = new Styles(uow) { Code = Hqr.Unique("ST"), ProductId = product };
                // The receipt's total, cashier name and number of 7 are read back from
                // Transaction__c.
                var receipt = new Receipts(uow) { StoreId = store, CashRegister = 1, Day = DateTime.Today, ReceiptNumber = 7, ReceiptType = 'S', TransactionSign = 1, TotalAmount = 24.4m, CreateTime = Now(), ReceivedTime = Now(), CashierUserId = new SecuritySystemUser(uow) { UserName = "mario" } };
                new ReceiptPayments(uow) { ReceiptId = receipt, PosPaymentTypeId = new PosPaymentTypes(uow) { Name = "Contanti" }, Amount = 24.4m };
                // A discount with a voucher code makes HasVoucher true.
                new ReceiptDiscounts(uow) { ReceiptId = receipt, VoucherCode = "V1" };
                // The movement's quantity of −2 and row discount of −1.5 are sent as 2 and 1.5;
                // its VAT-included net value of 12.2 goes to the item's unit-cost field.
                var line = new Movements(uow) { ReceiptId = receipt, StoreId = store, StyleId = style, Quantity = -2, CSO = 'S', NetUnitValueVatIncluded = 12.2m, NetUnitCostVatExcluded = 10m, VatRate = 22, RowDiscountValue = -1.5m, MovementTime = DateTime.Now, SystemTime = DateTime.Now };
                uow.CommitChanges();
                (receiptId, movementId, productId) = (receipt.ReceiptId, line.MovementId, product.ProductId);
            }

            Assert.Equal(0, Run("EXPORT-TRANSACTIONS"));

            var t = Record("Transaction__c", "BELTELOR_RecepitId__c", receiptId, "BELTELOR_TotalAmount__c,BELTELOR_CashierUserName__c,BELTELOR_HasVoucher__c,BELTELOR_PaymentType1Name__c,BELTELOR_ReceiptNumbe__c");
            Assert.Equal((24.4m, "mario", true, "Contanti", 7), ((decimal)t["BELTELOR_TotalAmount__c"], (string)t["BELTELOR_CashierUserName__c"], (bool)t["BELTELOR_HasVoucher__c"], (string)t["BELTELOR_PaymentType1Name__c"], (int)t["BELTELOR_ReceiptNumbe__c"]));
            var item = Record("BELTELOR_Transaction_Item__c", "ReceiptLineId__c", movementId, "ReceiptId__c,BELTELOR_ProductId__c,BELTELOR_Quantity__c,BELTELOR_NetUnitCostVatIncluded__c,BELTELOR_DiscountValue__c");
            // ReceiptId__c holds the receipt's Guid as text.
            Assert.Equal((receiptId.ToString(), productId, 2, 12.2m, 1.5m), ((string)item["ReceiptId__c"], (string)item["BELTELOR_ProductId__c"], (int)item["BELTELOR_Quantity__c"], (decimal)item["BELTELOR_NetUnitCostVatIncluded__c"], (decimal)item["BELTELOR_DiscountValue__c"]));
        }

        /// <summary>Seeds a cluster and details for the contacts; gives back the cluster's Id.</summary>
        static string SeedCluster(string name, params Guid[] contacts)
        {
            // The cluster is upserted by its code, and [0] is the Id of the single record sent.
            var clusterId = Upsert("BELTELOR_Contact_Cluster__c", "BELTELOR_Code__c", new { BELTELOR_Code__c = name, Name = name, BELTELOR_isActive__c = true, BELTELOR_Notes__c = "note " + name })[0];
            // Each contact gets a detail named after the cluster plus its index and keyed by that
            // name, so seeding again with the same name replaces the details.
            Upsert("BELTELOR_Contact_Cluster_Detail__c", "Name", contacts.Select((c, i) => (object)new { Name = name + i, BELTELOR_ContactCluster__c = clusterId, BELTELOR_Contact_Id_Ipos__c = c, BELTELOR_isEnabled__c = true }).ToArray());
            return clusterId;
        }

        /// <summary>
        /// Only the new contact's id is used; its own dates play no part in the cluster window.
        /// </summary>
        static Guid NewContactRow()
        {
            using var uow = Hqr.UnitOfWork();
            var c = NewContact(uow, new DateTime(2024, 1, 1));
            uow.CommitChanges();
            return c.ContactId;
        }

        [Fact]
        public void Import_contact_clusters_stores_clusters_and_details_and_keeps_the_latest_change_time()
        {
            // Starting the window a second back puts the clusters seeded next inside it.
            SetTimestamp("ContactClustersIn", Now().AddSeconds(-1));
            var contact = NewContactRow();
            var name = Hqr.Unique("CL");
            var clusterId = SeedCluster(name, contact);
            // The detail is seeded after its cluster, so its change time is the latest, and the
            // import is expected to keep it as the new timestamp.
            var latest = (DateTime)Record("BELTELOR_Contact_Cluster_Detail__c", "Name", name + "0", "Id")["LastModifiedDate"];

            Assert.Equal(0, Run("IMPORT-CONTACTCLUSTERS"));

            using var uow = Hqr.UnitOfWork();
            // In HQR the cluster's Code holds the record Id from the service.
            var cluster = uow.Query<ContactClusters>().Single(c => c.Code == clusterId);
            Assert.Equal((name, "note " + name, true), (cluster.Name, cluster.Notes, cluster.IsActive));
            var detail = Assert.Single(uow.Query<ContactClusterDetails>().Where(d => d.ContactClusterId == cluster));
            Assert.Equal((contact, true), (detail.ContactId.ContactId, detail.IsEnabled));
            Assert.Equal(latest, Timestamp(uow, "ContactClustersIn"));
        }

        [Fact]
        public void Export_all_runs_the_exports_and_the_cluster_import()
        {
            // Each export's window starts now, so EXPORT-ALL has little to send beyond the new
            // store and cluster.
            foreach (var entity in new[] { "ProductsOut", "CustomersOut", "TransactionsOut" }) SetTimestamp(entity, Now());
            SetTimestamp("ContactClustersIn", Now().AddSeconds(-1));
            int storeId;
            using (var uow = Hqr.UnitOfWork()) { var s = NewStore(uow, "Piazza Duomo"); uow.CommitChanges(); storeId = s.StoreId; }
            var clusterId = SeedCluster(Hqr.Unique("CL"), NewContactRow());

            Assert.Equal(0, Run("EXPORT-ALL"));

            Assert.Equal("Piazza Duomo", (string)Record("Store__c", "BELTELOR_StoreId__c", storeId, "Name")["Name"]);
            using var check = Hqr.UnitOfWork();
            // The cluster import ran as part of EXPORT-ALL.
            Assert.Single(check.Query<ContactClusters>().Where(c => c.Code == clusterId));
        }

        [Fact]
        public void A_wrong_password_fails_at_the_token_and_nothing_is_sent()
        {
            int storeId;
            using (var uow = Hqr.UnitOfWork()) { var s = NewStore(uow); uow.CommitChanges(); storeId = s.StoreId; }

            // Exit code 1, and nothing reached the service.
            Assert.Equal(1, Run("EXPORT-STORES", password: "wrong"));

            Assert.Empty(Records("Store__c", "BELTELOR_StoreId__c", storeId));
        }

        [Fact]
        public void Products_are_sent_in_batches_that_the_service_accepts_and_none_is_lost()
        {
            SetTimestamp("ProductsOut", Now());
            List<string> ids;
            using (var uow = Hqr.UnitOfWork())
            {
                var sub = new ProductSubfamilies(uow) { ProductFamilyId = new ProductFamilies(uow) };
                var vat = new Vats(uow) { Code = "4" };
                AcqList(uow);
                var modified = Now();
                // 201 products share one modify time, and each must reach the service.
                ids = Enumerable.Range(0, 201).Select(_ => NewProduct(uow, sub, vat, modified).ProductId).ToList();
                uow.CommitChanges();
            }

            Assert.Equal(0, Run("EXPORT-PRODUCTS"));

            var sent = All("Product2", "BELTELOR_ProductId__c").Select(r => (string)r["BELTELOR_ProductId__c"]).ToList();
            // Assert.Single for every id shows that no product was lost or sent twice.
            Assert.All(ids, id => Assert.Single(sent, id));
        }

        [Fact]
        public void Only_what_changed_after_the_kept_timestamp_is_moved()
        {
            // Import: a second run fetches only the clusters changed after the first one's latest change.
            SetTimestamp("ContactClustersIn", Now().AddSeconds(-1));
            var firstId = SeedCluster(Hqr.Unique("CL"), NewContactRow());
            Thread.Sleep(1100); // the query names whole seconds: the latest change kept must be a second later
            SeedCluster(Hqr.Unique("CL"), NewContactRow());
            // The first run imports both clusters and keeps the later one's change time.
            Assert.Equal(0, Run("IMPORT-CONTACTCLUSTERS"));
            // The local rename survives only if the next run does not fetch the first cluster
            // again.
            using (var uow = Hqr.UnitOfWork()) { uow.Query<ContactClusters>().Single(c => c.Code == firstId).Name = "renamed here"; uow.CommitChanges(); }
            Thread.Sleep(1100);
            var secondId = SeedCluster(Hqr.Unique("CL"), NewContactRow());
            // The second run sees only the cluster seeded after the kept change time.
            Assert.Equal(0, Run("IMPORT-CONTACTCLUSTERS"));
            using (var uow = Hqr.UnitOfWork())
            {
                Assert.Equal("renamed here", uow.Query<ContactClusters>().Single(c => c.Code == firstId).Name);
                Assert.Single(uow.Query<ContactClusters>().Where(c => c.Code == secondId));
            }

            // Export: a product changed before the kept timestamp stays, one changed after it goes.
            string before, after;
            using (var uow = Hqr.UnitOfWork())
            {
                var sub = new ProductSubfamilies(uow) { ProductFamilyId = new ProductFamilies(uow) };
                var vat = new Vats(uow) { Code = "10" };
                AcqList(uow);
                // This product is committed before the window is set, and the next one after it.
                before = NewProduct(uow, sub, vat, Now()).ProductId;
                uow.CommitChanges();
                SetTimestamp("ProductsOut", Now());
                after = NewProduct(uow, sub, vat, Now()).ProductId;
                uow.CommitChanges();
            }
            Assert.Equal(0, Run("EXPORT-PRODUCTS"));
            Assert.Empty(Records("Product2", "BELTELOR_ProductId__c", before));
            // The change time of the record sent is kept, to show that the next run leaves it
            // alone.
            var sent = (DateTime)Assert.Single(Records("Product2", "BELTELOR_ProductId__c", after))["LastModifiedDate"];
            // A product the run sent but did not change is not sent again.
            Assert.Equal(0, Run("EXPORT-PRODUCTS"));
            // The second run found no change after the moved timestamp, so the record's change
            // time stays the same.
            Assert.Equal(sent, (DateTime)Assert.Single(Records("Product2", "BELTELOR_ProductId__c", after))["LastModifiedDate"]);
        }

        [Fact]
        public void A_detail_naming_an_unknown_contact_aborts_the_whole_import()
        {
            var since = Now().AddSeconds(-1);
            SetTimestamp("ContactClustersIn", since);
            var name = Hqr.Unique("CL");
            // The second detail names a new Guid that is no contact in HQR.
            var clusterId = SeedCluster(name, NewContactRow(), Guid.NewGuid());

            // The failing detail makes the run exit with 1.
            Assert.Equal(1, Run("IMPORT-CONTACTCLUSTERS"));

            using (var uow = Hqr.UnitOfWork())
            {
                // Not even the cluster with a known contact was stored: the whole import was
                // dropped.
                Assert.Empty(uow.Query<ContactClusters>().Where(c => c.Code == clusterId));
                // The kept timestamp is still since, compared to the whole second through the "s"
                // format.
                Assert.Equal(since.ToString("s"), Timestamp(uow, "ContactClustersIn")?.ToString("s"));
            }
            // Once the detail names a known contact, the same window is imported.
            SeedCluster(name, NewContactRow(), NewContactRow());
            // The reseed upserts the details name+0 and name+1 by Name, replacing the one that
            // named the unknown Guid. With the timestamp still at since, the run reads the same
            // window and stores both details.
            Assert.Equal(0, Run("IMPORT-CONTACTCLUSTERS"));
            using (var uow = Hqr.UnitOfWork())
                Assert.Equal(2, uow.Query<ContactClusterDetails>().Count(d => d.ContactClusterId.Code == clusterId));
        }
    }
}
