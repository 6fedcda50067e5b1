/*
 * Copies data between the local XPO database and a Salesforce REST API. Stores, product families,
 * subfamilies, products, customers with their fidelity cards, and receipts go out as keyed
 * upserts; contact clusters and their details come back in. Run first gets an OAuth2
 * password-grant token, then uses the operation name to choose one or more export or import
 * methods. All of those methods share that token, the single HttpClient and the unitOfWork. The
 * incremental methods read their last timestamp through GetTimestamp and move it forward with
 * SetTimestamp once their work is done. Every HTTP call blocks on Result, so requests run one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DordeTor.Bridavio_Salesforce.Models;
using IposCoreXPO;
using IposCoreXPO.HQR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static DordeTor.ListHelper;

namespace DordeTor
{
    /// <summary>
    /// Each operation runs on the calling thread, and each remote call finishes before the next one
    /// starts.
    /// </summary>
    public class SalesforceIOManager : IOManager
    {
        /// <summary>
        /// The endpoints and password-grant credentials are each read once, in the constructor,
        /// from the configuration's connection strings. Later calls never read the configuration
        /// again.
        /// </summary>
        private readonly string mirodorOauthRoot2URL;
        private readonly string mirodorServiceRootURL;
        private readonly string mirodorClientId;
        private readonly string mirodorClientSecret;
        private readonly string mirodorUsername;
        private readonly string mirodorPassword;
        private readonly string mirodorSecurityToken;

        /// <summary>
        /// A single client serves the token request and every query and upsert, so it is created
        /// once in the constructor and then reused.
        /// </summary>
        private HttpClient httpClient;

        /// <summary>
        /// This is null until Run calls GetOauth2Token. Every request reads token.access_token for
        /// its Bearer header, so any import or export method called before Run would fail on a null
        /// reference.
        /// </summary>
        private Token token;

        /// <summary>
        /// The base class receives the connection string and the MIRODOR source name. The HTTP
        /// client is built last, after all endpoint and credential fields have been read.
        /// </summary>
        public SalesforceIOManager(string connectionString) : base(connectionString, Models.ApiEntitySource.MIRODOR.ToString(), null)
        {
            mirodorOauthRoot2URL = Program.Config.GetConnectionString("mirodorOauthRoot2URL");
            mirodorServiceRootURL = Program.Config.GetConnectionString("mirodorServiceRootURL");
            mirodorClientId = Program.Config.GetConnectionString("mirodorClientId");
            mirodorClientSecret = Program.Config.GetConnectionString("mirodorClientSecret");
            mirodorUsername = Program.Config.GetConnectionString("mirodorUsername");
            mirodorPassword = Program.Config.GetConnectionString("mirodorPassword");
            mirodorSecurityToken = Program.Config.GetConnectionString("mirodorSecurityToken");
            CreateHttpClient();
        }

        private void CreateHttpClient()
        {
            var httpHandler = new HttpClientHandler();
            httpClient = new HttpClient(httpHandler);
        }

        /// <summary>
        /// The token is fetched once, before the switch, and reused for the whole operation. An
        /// unknown operationType throws only after that token request, so bad credentials are
        /// reported before a bad argument.
        /// </summary>
        internal void Run(string operationType)
        {
            token = GetOauth2Token();
            switch (operationType)
            {
                // Runs every export followed by the cluster import. Each step is wrapped on its
                // own, so one failure is logged and the next step still runs.
                case "EXPORT-ALL":
                    ExportAll();
                    break;
                case "EXPORT-STORES":
                    ExportStores();
                    break;
                // Families and subfamilies are sent before the products whose records carry their
                // ids. ExportProductCategories and ExportProducts catch their own errors, but
                // ExportProductSubcategories does not, so a subcategory failure skips
                // ExportProducts and reaches the caller.
                case "EXPORT-PRODUCTS":
                    ExportProductCategories();
                    ExportProductSubcategories();
                    ExportProducts();
                    break;
                case "EXPORT-CUSTOMERS":
                    ExportCustomers();
                    break;
                case "EXPORT-TRANSACTIONS":
                    ExportTransactions();
                    break;
                case "IMPORT-CONTACTCLUSTERS":
                    ImportContactClusters();
                    break;
                default:
                    throw new Exception("OperationType not set - call this program with the operation type argument. Example: DordeTor.exe ExportMovements");
            }
        }


        /// <summary>
        /// Performs an incremental pull of clusters and then cluster details changed after the
        /// stored timestamp. Remote Ids are matched to local Code and ContactExternalCode values,
        /// so existing rows are updated and unknown ones are created. Nothing is committed until
        /// both lists have been processed. Any exception skips the commit and the timestamp update,
        /// so the next run asks for the same window again.
        /// </summary>
        private void ImportContactClusters()
        {
            var ts = GetTimestamp(ApiEntity.ContactClustersIn);
            LogHelper.LogInfo($"Start importing contactClusters after {ts}");
            // Holds the highest LastModifiedDate seen across clusters and details. It becomes the
            // next timestamp, so the following run asks only for rows changed after the newest one
            // imported now.
            var maxTs = ts;

            // Every local cluster is loaded into this collection. Clusters created below are added
            // to it, so the detail loop can find clusters that are still uncommitted.
            var clusters = new XPCollection<ContactClusters>(unitOfWork);

            // Pull ContactClusters from BELTELOR
            var query = mirodorServiceRootURL + "/query/?q=" +
                        $"Select+Id,BELTELOR_Code__c,Name,BELTELOR_isActive__c,BELTELOR_Notes__c,LastModifiedDate" +
                        $"+From+BELTELOR_Contact_Cluster__c+where+LastModifiedDate>{ts.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}";

            // The query has the form /query/?q=Select...+where+LastModifiedDate>T. T is the stored
            // timestamp in UTC with a trailing Z, and the + signs stand for spaces in the SOQL
            // text.
            using var request = new HttpRequestMessage(HttpMethod.Get, query);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
            var response = httpClient.SendAsync(request).Result;
            var content = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode) throw new Exception($"Error: Received Status Code {response.StatusCode} Content: {content}");
            var clusterList = JsonConvert.DeserializeObject<ContactClusterList>(content);
            // Later pages of clusters are read as the details' pages below, so a detail can refer to any of them.
            var page = clusterList;
            // Pages are followed until the response reports done. Each nextRecordsUrl keeps only
            // the part after its last slash, which is appended to the service root's /query/ path.
            // For example, a nextRecordsUrl ending in /query/abc-200 is requested as
            // root/query/abc-200.
            while (!page.done)
            {
                using var pageRequest = new HttpRequestMessage(HttpMethod.Get, mirodorServiceRootURL + "/query/" + page.nextRecordsUrl.Substring(page.nextRecordsUrl.LastIndexOf("/") + 1));
                pageRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
                var pageResponse = httpClient.SendAsync(pageRequest).Result;
                var pageContent = pageResponse.Content.ReadAsStringAsync().Result;
                if (!pageResponse.IsSuccessStatusCode) throw new Exception($"Error: Received Status Code {pageResponse.StatusCode} Content: {pageContent}");
                page = JsonConvert.DeserializeObject<ContactClusterList>(pageContent);
                // Records from every page are gathered into the first response's list, so the loop
                // below sees all clusters in a single pass.
                clusterList.records.AddRange(page.records);
            }

            foreach (var beltelorCluster in clusterList.records)
            {
                if (beltelorCluster.LastModifiedDate > maxTs) maxTs = beltelorCluster.LastModifiedDate;
                // The remote record Id serves as the local Code. A cluster already held in the
                // collection is updated in place rather than created a second time.
                var cluster = clusters.FirstOrDefault(x => x.Code == beltelorCluster.Id);
                if (cluster == null)
                {
                    cluster = new ContactClusters(unitOfWork) { Code = beltelorCluster.Id };
                    clusters.Add(cluster);
                }

                cluster.Name = beltelorCluster.Name;
                cluster.Notes = beltelorCluster.BELTELOR_Notes__c;
                cluster.IsActive = beltelorCluster.BELTELOR_isActive__c;
            }

            // Pull ClusterDetails from BELTELOR
            var queryString =
                $"?q=Select+Id,BELTELOR_ContactCluster__c,BELTELOR_Contact_Id_Ipos__c,BELTELOR_Contact__c,BELTELOR_isEnabled__c,LastModifiedDate" +
                $"+From+BELTELOR_Contact_Cluster_Detail__c+where+LastModifiedDate>{ts.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}+and+BELTELOR_ContactCluster__c!=null";
            query = mirodorServiceRootURL + "/query/" + queryString;

            var importedCount = 0;
            // The first page is always fetched. The flag is then overwritten by each response, and
            // nextRecordsUrl is read only while more pages remain.
            var done = true;
            do
            {
                using var detailsRequest = new HttpRequestMessage(HttpMethod.Get, query);
                detailsRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
                var detailsResponse = httpClient.SendAsync(detailsRequest).Result;
                var detailsContent = detailsResponse.Content.ReadAsStringAsync().Result;
                if (!detailsResponse.IsSuccessStatusCode) throw new Exception($"Error: Received Status Code {detailsResponse.StatusCode} Content: {detailsContent}");
                var clusterDetailsList = JsonConvert.DeserializeObject<ContactClusterDetailsList>(detailsContent);
                done = clusterDetailsList.done;
                foreach (var beltelorClusterDetail in clusterDetailsList.records)
                {
                    if (beltelorClusterDetail.LastModifiedDate > maxTs) maxTs = beltelorClusterDetail.LastModifiedDate;
                    // The detail's contact id is looked up as a key of the local Contacts table. A
                    // missing contact throws and aborts the whole import before any commit.
                    var contact = unitOfWork.GetObjectByKey<Contacts>(beltelorClusterDetail.BELTELOR_Contact_Id_Ipos__c);
                    if (contact == null) throw new Exception($"ContactId: '{beltelorClusterDetail.BELTELOR_Contact_Id_Ipos__c}' not found in IPOS!");

                    // The cluster is resolved from the collection built above, so it may be a
                    // cluster that was just created and is not yet saved.
                    var cluster = clusters.FirstOrDefault(x => x.Code == beltelorClusterDetail.BELTELOR_ContactCluster__c);
                    if (cluster == null) throw new Exception($"The referenced ContactClusterId {beltelorClusterDetail.BELTELOR_ContactCluster__c} does not exist");

                    // Details are matched by the remote detail Id stored in ContactExternalCode. A
                    // match is updated, and when none is found a new detail is created in the unit
                    // of work.
                    var clusterDetail = unitOfWork.Query<ContactClusterDetails>().FirstOrDefault(x => x.ContactExternalCode == beltelorClusterDetail.Id);
                    if (clusterDetail == null) clusterDetail = new ContactClusterDetails(unitOfWork) { ContactExternalCode = beltelorClusterDetail.Id };
                    clusterDetail.ContactClusterId = cluster;
                    clusterDetail.ContactId = contact;
                    clusterDetail.IsEnabled = beltelorClusterDetail.BELTELOR_isEnabled__c;
                    clusterDetail.LastUpdateTime = beltelorClusterDetail.LastModifiedDate;
                    importedCount++;

                    // Progress is logged every 100 details and again when the count equals
                    // totalSize, the total the response reports for the query. For 250 details,
                    // lines appear at 100, 200 and 250.
                    if (importedCount % 100 == 0 || importedCount == clusterDetailsList.totalSize)
                    {
                        LogHelper.LogInfo($"Imported {importedCount} / {clusterDetailsList.totalSize}");
                    }
                }

                if (!done)
                {
                    var nextUrl = clusterDetailsList.nextRecordsUrl.Substring(clusterDetailsList.nextRecordsUrl.LastIndexOf("/") + 1);
                    query = mirodorServiceRootURL + "/query/" + nextUrl;
                }
            } while (!done);

            // A single commit saves all cluster and detail changes together. The timestamp is
            // written only after that commit succeeds.
            unitOfWork.CommitChanges();
            SetTimestamp(ApiEntity.ContactClustersIn, maxTs);
            LogHelper.LogInfo("Finished importing ContactClusters");
        }
        
        /// <summary>
        /// Requests a password-grant token with every parameter in the query string and an empty
        /// POST body. The password is followed directly by the security token, each URL-encoded. A
        /// non-success status throws with the server's reply and reason phrase; otherwise the JSON
        /// body is deserialized into a Token.
        /// </summary>
        private Token GetOauth2Token()
        {
            var apiRequestText = $"{mirodorOauthRoot2URL}/token?client_id={mirodorClientId}&client_secret={mirodorClientSecret}&username={mirodorUsername}&grant_type=password&password={HttpUtility.UrlEncode(mirodorPassword)}{HttpUtility.UrlEncode(mirodorSecurityToken)}";

            var response = httpClient.PostAsync(apiRequestText, null).Result;
            var content = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode) throw new Exception($"Authentication failed. Cannot get Token, the server responded: {content} ReasonPhrase: {response.ReasonPhrase}");
            return JsonConvert.DeserializeObject<Token>(content);
        }

        /// <summary>
        /// Sends one PATCH to the composite sobjects endpoint, which upserts the records of
        /// entityType keyed by the external-id field entityKeyFieldName. The record's value in that
        /// field decides whether the remote side creates or updates it. The method returns normally
        /// only when the status is a success and every per-record result reports success.
        /// </summary>
        private void UpsertEntities(string entityType, string entityKeyFieldName, UpsertListRequest upsertRequest)
        {
            var uri = $"{mirodorServiceRootURL}/composite/sobjects/{entityType}/{entityKeyFieldName}";

            // Null properties are left out of the JSON instead of being sent as null. DateTime
            // values are written as local time with an offset.
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateTimeZoneHandling = DateTimeZoneHandling.Local };
            var jsonString = JsonConvert.SerializeObject(upsertRequest, settings);
            using (var request = new HttpRequestMessage(new HttpMethod("PATCH"), uri))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
                request.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                var response = httpClient.SendAsync(request).Result;
                var content = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode) throw new Exception($"Error: Received Status Code {response.StatusCode} Content: {content}");
                // Results are paired with records by position: result i is reported against
                // upsertRequest.records[i]. The first failed record throws with its JSON and
                // errors, which stops the caller's batch loop before its timestamp is written.
                var upsertResults = JsonConvert.DeserializeObject<UpsertRecordResult[]>(content);
                for (int i = 0; i < upsertResults.Length; i++)
                {
                    var upsertResult = upsertResults[i];
                    if (!upsertResult.success)
                    {
                        var recordJson = JsonConvert.SerializeObject(upsertRequest.records[i]);
                        var errors = JsonConvert.SerializeObject(upsertResult.errors);
                        throw new Exception("Upsert failed for the record " + recordJson + ". Errors: " + errors);
                    }
                }
            }
        }
        
        /// <summary>
        /// The steps run in the same order as the single operations, ending with the cluster
        /// import. Each try lets a failed step log its exception while the following steps still
        /// run.
        /// </summary>
        private void ExportAll()
        {
            try
            {
                ExportStores();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }

            try
            {
                ExportProductCategories();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }

            try
            {
                ExportProductSubcategories();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }

            try
            {
                ExportProducts();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }

            try
            {
                ExportCustomers();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }

            try
            {
                ExportTransactions();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }

            try
            {
                ImportContactClusters();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Exports receipts one at a time: first the receipt header, then its lines, each through
        /// its own upsert. Because GetReceipts orders receipts by Day, the stored timestamp can be
        /// moved forward a day at a time during the loop. An interrupted run therefore resumes near
        /// the day it reached instead of starting over.
        /// </summary>
        private void ExportTransactions()
        {
            var ts = GetTimestamp(ApiEntity.TransactionsOut);
            // A stored timestamp in the year 2000 is replaced with the start of yesterday, so that
            // case exports only receipts from yesterday onward.
            if (ts.Year == 2000) ts = DateTime.Now.Date.AddDays(-1);
            LogHelper.LogInfo($"Start exporting Transactions after {ts}");
            // The start time is captured before the receipts are queried. Receipts that change
            // while the export runs have later times and are picked up by the next run.
            var startExport = DateTime.Now;

            var posReceipts = GetReceipts(ts);
            LogHelper.LogInfo($"{posReceipts.Count} transactions to export");
            var posReceiptsExported = 0;
            // With no receipts, the method returns before any write, so the stored timestamp is
            // left unchanged.
            if (posReceipts.Count == 0) return;
            // Day-progress checkpoints start from the day of the earliest receipt in the list.
            DateTime tsWrote = posReceipts[0].Day;

            foreach (var posReceipt in posReceipts)
            {
                // The receipt id is the external key, so sending the same receipt again updates
                // its remote record. BELTELOR_HasVoucher__c is true when any discount carries a
                // voucher code. The two payment-type names come from the first and second
                // payments, or are null when a receipt has fewer.
                var receiptRecord = new TransactionRecord
                {
                    attributes = new TransactionAttributes(),
                    BELTELOR_RecepitId__c = posReceipt.ReceiptId.ToString(),
                    BELTELOR_StoreId__c = posReceipt.StoreId.StoreId,
                    BELTELOR_CashRegister__c = posReceipt.CashRegister,
                    BELTELOR_FidelityCardId__c = posReceipt.FidelityCardId?.ToString(),
                    BELTELOR_CashierUserName__c = posReceipt.CashierUserId?.UserName,
                    BELTELOR_InvoiceNumber__c = posReceipt.InvoiceNumber,
                    BELTELOR_InvoiceDate__c = posReceipt.InvoiceDate,
                    BELTELOR_InvoiceContactId__c = posReceipt.InvoiceContactId?.ContactId.ToString(),
                    BELTELOR_TransactionSign__c = posReceipt.TransactionSign,
                    BELTELOR_FiscalPrinterSN__c = posReceipt.FiscalPrinterSN,
                    BELTELOR_UsedPoints__c = posReceipt.UsedPoints,
                    BELTELOR_GainedPoints__c = posReceipt.GainedPoints,
                    BELTELOR_ReceiptNumbe__c = posReceipt.ReceiptNumber,
                    BELTELOR_TotalAmount__c = posReceipt.TotalAmount,
                    BELTELOR_CreateTime__c = posReceipt.CreateTime,
                    BELTELOR_HasVoucher__c = posReceipt.ReceiptDiscountsCollection.Any(rd => rd.VoucherCode != null),
                    BELTELOR_PaymentType1Name__c = posReceipt.ReceiptPaymentsCollection.Count > 0 ? posReceipt.ReceiptPaymentsCollection[0].PosPaymentTypeId.Name : null,
                    BELTELOR_PaymentType2Name__c = posReceipt.ReceiptPaymentsCollection.Count > 1 ? posReceipt.ReceiptPaymentsCollection[1].PosPaymentTypeId.Name : null,
                };

                // Each movement becomes a line keyed by its MovementId. Quantity and discount are
                // sent as absolute values. The cost including VAT is the cost excluding VAT times
                // (1 + VatRate/100), rounded to two places; for example, 10.00 at rate 22 gives
                // 12.20.
                var movements = posReceipt.MovementsCollection
                    .Select(x => new TransactionItemRecord
                    {
                        attributes = new TransactionItemRecord.TransactionItemAttributes(),
                        ReceiptLineId__c = x.MovementId.ToString(),
                        ReceiptId__c = x.ReceiptId.ReceiptId.ToString(),
                        BELTELOR_ProductId__c = x.StyleId.ProductId.ProductId,
                        BELTELOR_Quantity__c = Math.Abs(Convert.ToInt32(x.Quantity)),
                        BELTELOR_NetUnitValueVatIncluded__c = x.NetUnitValueVatIncluded,
                        BELTELOR_NetUnitCostVatIncluded__c = Math.Round((x.NetUnitCostVatExcluded * (1 + Convert.ToDecimal(x.VatRate) / 100)), 2),
                        BELTELOR_DiscountValue__c = Math.Abs(x.RowDiscountValue),
                        BELTELOR_Notes__c = x.Notes,
                    }).ToArray();

                var transactionUpsertRequest = new UpsertListRequest
                {
                    records = new object[] { receiptRecord },
                    allOrNone = false
                };
                // allOrNone is false, but a failed record still throws in UpsertEntities, so the
                // lines of that receipt are never sent.
                UpsertEntities("Transaction__c", "BELTELOR_RecepitId__c", transactionUpsertRequest);

                // Receipts without movements send only the header request.
                if (movements.Length > 0)
                {
                    var movementUpsertRequest = new UpsertListRequest
                    {
                        records = movements,
                        allOrNone = false
                    };
                    UpsertEntities("BELTELOR_Transaction_Item__c", "ReceiptLineId__c", movementUpsertRequest);
                }

                posReceiptsExported += 1;

                // For example, after 7 of 20 receipts the percentage is 35. A line is logged every
                // fifth receipt and at the last one.
                double percentD = 100 * ((double)posReceiptsExported / posReceipts.Count);
                if (posReceiptsExported % 5 == 0 || posReceiptsExported == posReceipts.Count) LogHelper.LogInfo($"{posReceiptsExported} / {posReceipts.Count} exported ({(int)percentD}%)");

                // When a receipt falls on a later day than tsWrote, the timestamp is set to
                // tsWrote plus one day and tsWrote moves one day forward. For the days D, D, D+1,
                // D+3, the checkpoint becomes D+1 at the third receipt and D+2 at the fourth. It
                // moves only after that receipt has been sent.
                if (tsWrote != posReceipt.Day)
                {
                    SetTimestamp(ApiEntity.TransactionsOut, tsWrote.AddDays(1));
                    tsWrote = tsWrote.AddDays(1);
                }
            }

            // Only after every receipt succeeds is the checkpoint replaced by the time the export
            // started.
            SetTimestamp(ApiEntity.TransactionsOut, startExport);
            LogHelper.LogInfo("Finished exporting transactions");
        }

        /// <summary>
        /// Maps every store returned by GetStores to a StoreRecord and upserts them keyed by store
        /// id. There is no catch here, so a failure reaches Run, or ExportAll's handler, before the
        /// timestamp is written.
        /// </summary>
        private void ExportStores()
        {
            LogHelper.LogInfo($"Start exporting Stores");
            var ts = GetTimestamp(ApiEntity.StoresOut);
            // This is the next timestamp. It is taken before the query, so changes made during the
            // run are included next time.
            var startExport = DateTime.Now;

            var posStores = GetStores(ts);
            LogHelper.LogInfo($"{posStores.Count} stores to export");
            var storeRecords = new List<StoreRecord>();
            foreach (var s in posStores)
            {
                var row = new StoreRecord
                {
                    attributes = new StoreAttributes(),
                    BELTELOR_StoreId__c = s.StoreId,
                    BELTELOR_Code__c = s.Code,
                    Name = s.Name,
                    BELTELOR_Description__c = s.Description,
                    BELTELOR_CompanyId__c = s.CompanyId.CompanyId,
                    BELTELOR_IsWarehouse__c = s.IsWarehouse,
                    BELTELOR_OpenDate__c = s.OpenDate,
                    BELTELOR_CloseDate__c = s.CloseDate,
                    BELTELOR_Notes__c = s.Notes,
                    BELTELOR_CashRegisterCount__c = s.CashRegisterCount,
                    BELTELOR_Address__c = s.Address,
                    BELTELOR_StreetNumber__c = s.StreetNumber,
                    BELTELOR_PostalCode__c = s.PostalCode,
                    BELTELOR_City__c = s.City,
                    BELTELOR_RegionCode__c = s.RegionCode,
                    BELTELOR_CountryId__c = s.CountryId?.CountryId,
                    BELTELOR_Tel__c = s.Tel,
                    BELTELOR_Email__c = s.Email,
                    BELTELOR_LocationLat__c = s.LocationLat,
                    BELTELOR_LocationLong__c = s.LocationLong
                };
                storeRecords.Add(row);
            }

            // Records are split by ChunkBy with a size of 100, and each chunk is sent in one
            // composite request.
            const int MAX_BATCH_RECORDS = 100;
            var total = 0;
            foreach (var batch in storeRecords.ChunkBy(MAX_BATCH_RECORDS))
            {
                var upsertRequest = new UpsertListRequest
                {
                    records = batch.ToArray(),
                    allOrNone = false
                };
                UpsertEntities("Store__c", "BELTELOR_StoreId__c", upsertRequest);
                total += batch.Count;
                LogHelper.LogInfo($"{total} / {storeRecords.Count} Stores exported");
            }
            SetTimestamp(ApiEntity.StoresOut, startExport);
            LogHelper.LogInfo("Finished exporting Stores");
        }

        /// <summary>
        /// Sends every product subfamily on each call, with no timestamp. The family id in each
        /// record ties the subfamily to a family sent by ExportProductCategories.
        /// </summary>
        private void ExportProductSubcategories()
        {
            LogHelper.LogInfo("Start exporting Product Subfamilies");
            var posProductSubfamilies = GetProductSubfamilies();
            LogHelper.LogInfo($"{posProductSubfamilies.Count} product subfamilies to export");

            var productSubfamilyRecords = new List<ProductSubfamilyRecord>();
            foreach (var p in posProductSubfamilies)
            {
                var row = new ProductSubfamilyRecord
                {
                    attributes = new ProductSubfamilyAttributes(),
                    BELTELOR_ProductSubfamilyId__c = p.ProductSubfamilyId,
                    BELTELOR_SubFamCode__c = p.Code,
                    Name = p.Name,
                    BELTELOR_ProductFamilyId__c = p.ProductFamilyId.ProductFamilyId,
                    BELTELOR_IsEnabled__c = p.IsEnabled
                };
                productSubfamilyRecords.Add(row);
            }

            const int MAX_BATCH_RECORDS = 100;
            var total = 0;

            foreach (var batch in productSubfamilyRecords.ChunkBy(MAX_BATCH_RECORDS))
            {
                // With allOrNone true, the remote side saves a batch only if all its records
                // succeed. A single failing subfamily therefore leaves its whole batch unsaved,
                // and the exception stops the remaining batches.
                var upsertRequest = new UpsertListRequest
                {
                    records = batch.ToArray(),
                    allOrNone = true
                };
                UpsertEntities("SottoCategoria_Merceologica__c", "BELTELOR_ProductSubfamilyId__c", upsertRequest);
                total += batch.Count;
                LogHelper.LogInfo($"{total} / {productSubfamilyRecords.Count} Product Subfamilies exported");
            }
            LogHelper.LogInfo("Finished exporting Product Subfamilies");
        }

        /// <summary>
        /// Sends every product family on each call, with no timestamp. Its own catch logs errors,
        /// so in the EXPORT-PRODUCTS sequence a failure here does not stop the subcategory and
        /// product exports.
        /// </summary>
        private void ExportProductCategories()
        {
            try
            {
                LogHelper.LogInfo("Start exporting product families");
                var posProductFamilies = GetProductFamilies();
                LogHelper.LogInfo($"{posProductFamilies.Count} product families to export");
                if (posProductFamilies.Count == 0) return;
                var productFamilyRecords = new List<ProductFamilyRecord>();
                foreach (var p in posProductFamilies)
                {
                    // Null entries in the loaded list are skipped, so fewer records may be sent
                    // than were loaded.
                    if (p != null)
                    {
                        var row = new ProductFamilyRecord
                        {
                            attributes = new ProductFamilyAttributes(),
                            BELTELOR_ProductFamilyId__c = p.ProductFamilyId.ToString(), // This is the reference field
                            BELTELOR_Code__c = p.Code,
                            Name = p.Name,
                            BELTELOR_IsEnabled__c = p.IsEnabled
                        };
                        productFamilyRecords.Add(row);
                    }
                }

                const int MAX_BATCH_RECORDS = 100;
                var total = 0;
                foreach (var batch in productFamilyRecords.ChunkBy(MAX_BATCH_RECORDS))
                {
                    var upsertRequest = new UpsertListRequest
                    {
                        records = batch.ToArray(),
                        allOrNone = false
                    };
                    UpsertEntities("Categoria_Merceologica__c", "BELTELOR_ProductFamilyId__c", upsertRequest);
                    total += batch.Count;
                    LogHelper.LogInfo($"{total} / {posProductFamilies.Count} Product Families exported");
                }

                LogHelper.LogInfo("Finished exporting Product Families");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"Error Exporting ProductFamilies", ex);
            }
        }

        /// <summary>
        /// Performs an incremental product export keyed by ProductId. It catches and logs its own
        /// errors, including a missing ACQ price list. On any failure the products timestamp stays
        /// where it was, so the same products are selected again next run.
        /// </summary>
        private void ExportProducts()
        {
            try
            {
                var ts = GetTimestamp(ApiEntity.ProductsOut);
                LogHelper.LogInfo($"Start exporting products after {ts}");
                DateTime startExport = DateTime.Now;

                // Assigned on the Products type before any product is loaded or mapped. Without a
                // price list coded ACQ the export stops before sending anything.
                Products.AcquisitionPriceList = unitOfWork.Query<PriceLists>().FirstOrDefault(x => x.Code == "ACQ");
                if (Products.AcquisitionPriceList == null) throw new Exception("Cannot find PriceList with code ACQ");

                var posProducts = GetProducts(ts);
                LogHelper.LogInfo($"{posProducts.Count} products to export");
                // With nothing changed, the method returns without moving the timestamp.
                if (posProducts.Count == 0) return;
                var productRecords = new List<ProductRecord>();
                foreach (var p in posProducts)
                {
                    if (p.Code == null) continue; // We cannot export a product without Code, as it would be considered a record creation by Salesforce
                    // An empty name becomes a non-breaking space. Trim removes that as whitespace,
                    // so such names are then sent as "-". The product itself keeps its name.
                    var name = String.IsNullOrEmpty(p.Name) ? "\u00A0" : p.Name;

                    // The family id is reached through the product's subfamily, so the exported
                    // family always matches that subfamily. Weight and volume are sent as whole
                    // numbers through Convert.ToInt32.
                    var row = new ProductRecord
                    {
                        attributes = new ProductAttributes(),
                        BELTELOR_ProductId__c = p.ProductId,
                        BELTELOR_ProdCode__c = p.Code,
                        Name = (name.Trim() == "") ? "-" : name,
                        Description = p.Description,
                        BELTELOR_ProductFamilyId__c = p.ProductSubfamilyId.ProductFamilyId.ProductFamilyId,
                        BELTELOR_ProductSubfamilyId__c = p.ProductSubfamilyId.ProductSubfamilyId,
                        BELTELOR_VatCode__c = p.VatId.Code,
                        BELTELOR_WeightInGrams__c = Convert.ToInt32(p.WeightInGrams),
                        BELTELOR_VolumeInCm3__c = Convert.ToInt32(p.VolumeInCm3),
                        BELTELOR_IsNickelFree__c = p.IsNickelFree,
                        BELTELOR_DisableTime__c = p.DisableTime,
                        BELTELOR_Attribute6Name__c = p.Attribute6Id?.Name,
                        BELTELOR_StandardCost__c = p.ACQPrice,
                        BELTELOR_MedicalDevice__c = p.MedicalDevice,
                        BELTELOR_IsPosSaleEnabled__c = p.IsPosSaleEnabled
                    };
                    productRecords.Add(row);
                }

                const int MAX_BATCH_RECORDS = 100;
                var total = 0;
                foreach (var batch in productRecords.ChunkBy(MAX_BATCH_RECORDS))
                {
                    var upsertRequest = new UpsertListRequest
                    {
                        records = batch.ToArray(),
                        allOrNone = false
                    };
                    // Product2 records are upserted by BELTELOR_ProductId__c. The percentage uses
                    // the count of records built, which leaves out the products skipped for a null
                    // Code.
                    UpsertEntities("Product2", "BELTELOR_ProductId__c", upsertRequest);
                    total += batch.Count;
                    var percentD = 100 * ((double)total / productRecords.Count);
                    LogHelper.LogInfo($"{total} / {productRecords.Count} Products exported ({(int)percentD}%)");
                }

                SetTimestamp(ApiEntity.ProductsOut, startExport);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex.Message);
                if (ex.InnerException != null) LogHelper.LogError(ex.InnerException.Message);
            }
        }

        /// <summary>
        /// Performs an incremental export of contacts that are not legal persons, changed after the
        /// stored timestamp, as Account records. It then sends the first fidelity card of each
        /// exported contact. The timestamp moves only after both lists are fully sent, and any
        /// exception is logged here instead of propagating.
        /// </summary>
        private void ExportCustomers()
        {
            try
            {
                var ts = GetTimestamp(ApiEntity.CustomersOut);
                LogHelper.LogInfo($"Start exporting Customers after {ts}");
                var startExport = DateTime.Now;

                var posCustomers = GetCustomers(ts);
                LogHelper.LogInfo($"{posCustomers.Count} new customers to export");
                if (posCustomers.Count == 0) return;

                var customersRecords = new List<CustomerRecord>();
                var fidelityRecords = new List<FidelityRecord>();

                //Creazione della lista di customers oggetti da inviare
                foreach (var c in posCustomers)
                {
                    // Contacts without a first name are skipped entirely, together with their
                    // fidelity card.
                    if (c.FirstName == null)
                    {
                        continue;
                    }

                    string email;
                    // An address that fails IsValidEmailAddress is replaced by null. Because nulls
                    // are omitted when the request is serialized, the email field is then left out
                    // of the record.
                    if (!String.IsNullOrEmpty(c.Email) && !IsValidEmailAddress(c.Email))
                    {
                        LogHelper.LogInfo($"WARNING! Invalid email address '{c.Email}' for ContactId {c.ContactId}, the email address will be exported as null.");
                        email = null;
                    }
                    else email = c.Email;

                    var customer = new CustomerRecord
                    {
                        attributes = new CustomerAttributes(),
                        BELTELOR_ContactId__c = c.ContactId.ToString(),
                        BELTELOR_NumericId__c = c.NumericId,
                        FirstName = (c.FirstName == null ? "" : c.FirstName.Trim()),
                        LastName = (c.LastName == null ? "" : c.LastName.Trim()),
                        PersonMobilePhone = c.Mobile,
                        PersonBirthdate = c.BirthDate?.ToString("yyyy-MM-dd"),
                        BELTELOR_BirthCity__c = c.BirthCity,
                        PersonEmail = email,
                        BELTELOR_VatCode__c = c.VatCode,
                        BELTELOR_FiscalCode__c = c.FiscalCode,
                        ShippingStreet = c.StreetName,
                        BELTELOR_ApartmentNumber__c = c.ApartmentNumber,
                        ShippingPostalCode = c.PostalCode,
                        ShippingCity = c.City,
                        ShippingState = c.RegionCode,
                        ShippingCountry = c.CountryId?.CodeISO3,
                        BELTELOR_RestrictedTrafficZone__c = c.RestrictedTrafficZone,
                        BELTELOR_Lift__c = c.Lift,
                        BELTELOR_RegisteredDate__c = c.CreateTime,
                        BELTELOR_CreateTime__c = c.CreateTime,
                        BELTELOR_FacebookId__c = c.FacebookId,
                        BELTELOR_TwitterId__c = c.TwitterId,
                        BELTELOR_Notes__c = c.Notes,
                        BELTELOR_Gender__c = c.Gender,
                        BELTELOR_CreateStoreId__c = c.CreateStoreId?.StoreId,
                        BELTELOR_Preferedstoreid__c = c.OlapUserId,
                        BELTELOR_LastPurchaseDate__c = c.LastPurchaseDate?.ToString("yyyy-MM-dd"),
                        BELTELOR_CountryVatId__c = c.CountryVatId?.Code,
                        BELTELOR_IsLegalPerson__c = c.IsLegalPerson,

                        BELTELOR_AuthMarketingNotifications__c = c.AuthMarketingNotifications,
                        BELTELOR_AuthMarketingAnalysis__c = c.AuthMarketingAnalysis,
                        BELTELOR_AuthSensitiveData__c = c.AuthSensitiveData,
                        BELTELOR_AuthThirdPartiesAnalysis__c = c.AuthThirdPartiesAnalysis,
                    };
                    // A destination code that passes IsValidEmailAddress goes into the PEC field.
                    // Any other value, including an empty string, goes into
                    // BELTELOR_EIDestinationCode__c.
                    if (!String.IsNullOrEmpty(c.EIDestinationCode) && IsValidEmailAddress(c.EIDestinationCode)) customer.BELTELOR_PEC__c = c.EIDestinationCode;
                    else customer.BELTELOR_EIDestinationCode__c = c.EIDestinationCode;

                    customersRecords.Add(customer);

                    // Only the contact's first card in the collection is exported. The balance is
                    // computed from local receipts at export time, and the update time is stamped
                    // with the current clock.
                    if (c.FidelityCardsCollection.Count > 0)
                    {
                        var fidelityCard = c.FidelityCardsCollection[0];
                        var fidelity = new FidelityRecord()
                        {
                            attributes = new FidelityAttributes(),
                            BELTELOR_ContactId__c = fidelityCard.ContactId.ContactId.ToString(),
                            BELTELOR_FidelityCardId__c = fidelityCard.ContactId.ContactId.ToString(),
                            BELTELOR_CardBarcode__c = fidelityCard.CardBarcode,
                            BELTELOR_IsEnabled__c = fidelityCard.IsEnabled,
                            BELTELOR_ActivationStoreId__c = fidelityCard.ActivationStoreId.StoreId,
                            BELTELOR_ActivationTime__c = fidelityCard.ActivationTime,
                            BELTELOR_PointsBalance__c = GetAvailableBalance(unitOfWork, fidelityCard.ContactId.ContactId),
                            BELTELOR_PointsBalanceUpdateTime__c = DateTime.Now
                        };
                        fidelityRecords.Add(fidelity);
                    }
                }

                const int MAX_BATCH_RECORDS = 100;
                var total = 0;
                // Customers are sent before fidelity records, so Account records keyed by contact
                // id are upserted first. Any failed customer batch throws before the fidelity loop
                // starts.
                foreach (var batch in customersRecords.ChunkBy(MAX_BATCH_RECORDS))
                {
                    var upsertRequest = new UpsertListRequest
                    {
                        records = batch.ToArray(),
                        allOrNone = false
                    };
                    UpsertEntities("Account", "BELTELOR_ContactId__c", upsertRequest);
                    total += batch.Count;
                    var percentD = 100 * ((double)total / customersRecords.Count);
                    LogHelper.LogInfo($" {total} / {customersRecords.Count} Customer records exported ({(int)percentD}%)");
                }

                // The counter is reset so that fidelity progress is reported against the fidelity
                // list alone.
                total = 0;
                foreach (var batch in fidelityRecords.ChunkBy(MAX_BATCH_RECORDS))
                {
                    var upsertRequest = new UpsertListRequest
                    {
                        records = batch.ToArray(),
                        allOrNone = false
                    };
                    UpsertEntities("Fidelity__c", "BELTELOR_FidelityCardId__c", upsertRequest);
                    total += batch.Count;
                    var percentD = 100 * ((double)total / fidelityRecords.Count);
                    LogHelper.LogInfo($" {total} / {fidelityRecords.Count} Fidelity records exported ({(int)percentD}%)");
                }

                SetTimestamp(ApiEntity.CustomersOut, startExport);
                LogHelper.LogInfo($"Finished exporting Customers and Fidelity Cards");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex.Message);
                if (ex.InnerException != null) LogHelper.LogError(ex.InnerException.Message);
            }
        }

        /// <summary>
        /// Sums points over the receipts whose FidelityCardId equals the given id. Each receipt
        /// adds GainedPoints times TransactionSign and subtracts UsedPoints, with null points
        /// counted as 0. For example, gaining 10 with sign 1, gaining 10 with sign -1 and using 5
        /// gives 10 - 10 - 5 = -5.
        /// </summary>
        private int? GetAvailableBalance(DevExpress.Xpo.UnitOfWork uow, Guid fidelityCardId)
        {
            return uow.Query<Receipts>().Where(r => r.FidelityCardId == fidelityCardId).Sum(r => (r.GainedPoints ?? 0) * r.TransactionSign - (r.UsedPoints ?? 0));
        }

        private List<Contacts> GetCustomers(DateTime ts)
        {
            // Legal persons are never selected, so they are never exported as Account records.
            return unitOfWork.Query<Contacts>().Where(c => c.LastUpdateTime > ts && c.IsLegalPerson == false).ToList();
        }

        private List<Products> GetProducts(DateTime ts)
        {
            return unitOfWork.Query<Products>().Where(p => p.ModifyTime > ts).ToList();
        }

        private List<Stores> GetStores(DateTime ts)
        {
            // The ts argument is not used here, so each call loads every store.
            return unitOfWork.Query<Stores>().ToList();
        }

        private List<Receipts> GetReceipts(DateTime ts)
        {
            // A receipt is selected when its ReceivedTime is after ts, or, when it has no
            // ReceivedTime, when its CreateTime is after ts. Ordering by Day is what lets
            // ExportTransactions move its checkpoint forward a day at a time.
            return unitOfWork.Query<Receipts>().Where(receipt => (receipt.ReceivedTime == null && receipt.CreateTime > ts) || receipt.ReceivedTime > ts)
                .OrderBy(x => x.Day).ToList();
        }

        private List<ProductFamilies> GetProductFamilies()
        {
            return unitOfWork.Query<ProductFamilies>().ToList();
        }

        private List<ProductSubfamilies> GetProductSubfamilies()
        {
            return unitOfWork.Query<ProductSubfamilies>().ToList();
        }
    }
}
