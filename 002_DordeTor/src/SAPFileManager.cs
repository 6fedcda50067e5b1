/*
 * Moves data between the retail database and SAP through fixed-width text files, and Run picks one
 * job by operation name. Product import reads attribute, color, product, attribute-link, barcode
 * and price files into memory, removes products without barcodes, then saves. Delivery-document
 * import builds headers, rows and product info from three files, merges rows with the same
 * product/color/size and drops invalid documents before saving. The exports read unexported
 * stores' closes, goods entries, delivery documents, inventories and accounting registrations,
 * write one VEN, MOV, COR or INC file per item and record each item as exported. The import steps
 * share the fileLineNumber field for error messages, and the MOV exports share the
 * progressiveNumber counter.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DordeTor.PRIRERIO_SAP.Models;
using DordeTor.Interfaces;
using DordeTor.Models;
using EntranceGoods = IposCoreXPO.HQR.EntranceGoods;
using IposCoreWebApi.Models;
using IposCoreXPO.HQR;
using Microsoft.Extensions.Configuration;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DordeTor
{
    /// <summary>
    /// All import and export jobs run through the unitOfWork from the IOManager base; Run is the
    /// public entry point.
    /// </summary>
    class SAPFileManager : IOManager
    {
        /// <summary>
        /// Line counter for the file currently being read; each reader resets it to 0 and
        /// increments it before parsing, so an error message reports the 1-based line that failed.
        /// </summary>
        int fileLineNumber;
        /// <summary>
        /// ExportSalesToSAP does not use this field; it keeps its own local counter that restarts
        /// at 0.
        /// </summary>
        int progressiveNumber; // MOV files: one counter for the whole run, so files of one store written in the same second keep apart
        private string SapImportDir;
        private string TadImportDir;
        private string SapExportDir_VEN;
        private string SapExportDir_MOV;
        private string SapExportDir_COR;
        private string SapExportDir_INC;
        private string SAPClientCode;
        private string SAPTestParameter;
        

        /// <summary>
        /// Reads every directory, the client code and the test parameter from the
        /// connection-strings section of the configuration, so those entries must exist before any
        /// job runs.
        /// </summary>
        public SAPFileManager(string connectionString) : base(connectionString, "DALMERIO")
        {
            TadImportDir = Program.Config.GetConnectionString("dalmerioTADImportDir");
            SapImportDir = Program.Config.GetConnectionString("dalmerioSAPImportDir");
            SapExportDir_VEN = Program.Config.GetConnectionString("dalmerioSAPExportDirVEN");
            SapExportDir_MOV = Program.Config.GetConnectionString("dalmerioSAPExportDirMOV");
            SapExportDir_COR = Program.Config.GetConnectionString("dalmerioSAPExportDirCOR");
            SapExportDir_INC = Program.Config.GetConnectionString("dalmerioSAPExportDirINC");
            SAPClientCode = Program.Config.GetConnectionString("dalmerioSAPClientCode");
            SAPTestParameter = Program.Config.GetConnectionString("dalmerioSAPTestParameter");
        }

        /// <summary>
        /// Runs the base defaults first, then sets the B2C price list to the one with PriceListId
        /// 1.
        /// </summary>
        protected override void ReadDefaults()
        {
            base.ReadDefaults();
            defaultB2CPriceList = unitOfWork.FindObject<PriceLists>(CriteriaOperator.Parse("PriceListId=1"));
        }

        /// <summary>
        /// operationType must match one of the case labels exactly; any other value throws, and the
        /// catch below only logs that error, so a bad name never reaches the caller.
        /// </summary>
        public void Run(string operationType)
        {         
            try
            {
                switch (operationType)
                {
                    case "IMPORT-PRODUCTS":
                        // All six product files are expected under SapImportDir with these fixed
                        // names; only the prices file may be absent (CreatePricesFromFile then
                        // returns an empty list).
                        var SAPAttributeFile = Path.Combine(SapImportDir, "S2_PRPCD.txt");
                        var SAPProductFilePath = Path.Combine(SapImportDir, "S2_PRODO.txt");
                        var SAPBarcodesFilePath = Path.Combine(SapImportDir, "S2_PROBA.txt");
                        var SAPColorsFilePath = Path.Combine(SapImportDir, "S2_PROVA.txt");
                        var SAPProductAttributesBridgeFile = Path.Combine(SapImportDir, "S2_PROPA.txt");
                        var SAPProductPriceFilePath = Path.Combine(SapImportDir, "S2_PROPR.txt");

                        LogHelper.LogInfo("Start reading attributes file!");
                        var productAttributes = CreateProductAttributesFromFile(SAPAttributeFile);

                        LogHelper.LogInfo("Start reading colors file!");
                        var colors = CreateColorsFromFile(SAPColorsFilePath);

                        LogHelper.LogInfo("Start reading products file!");
                        // Products must be loaded before attributes, barcodes and prices, because
                        // those steps look up or change products in this list by code.
                        List<CreateUpdateProductDTO> products = CreateProductsFromFile(SAPProductFilePath);

                        LogHelper.LogInfo("Start setting attributes from file!");
                        SetProductAttributesFromFile(SAPProductAttributesBridgeFile, products);

                        LogHelper.LogInfo("Start reading styles and barcodes file!");
                        // Throws if a barcode line names a product that is not in the products
                        // file, which stops the whole import before anything is saved.
                        CreateStylesAndBarcodesFromFile(SAPBarcodesFilePath, products);

                        LogHelper.LogInfo("Start reading prices file!");
                        List<Price> prices = CreatePricesFromFile(SAPProductPriceFilePath);
                        // Needs the parsed prices, so it runs after CreatePricesFromFile and
                        // before products are saved.
                        SetIsPriceChangeRequired(products, prices);

                        LogHelper.LogInfo("Start saving attributes!");
                        // Attributes and colors are saved before the products, which refer to them
                        // by external id.
                        SaveProductAttributesToDb(productAttributes);

                        LogHelper.LogInfo("Start saving colors!");
                        SaveColorsInDB(colors);

                        LogHelper.LogInfo("Start removing products without barcodes!");
                        // Runs after styles and barcodes are attached, because it decides by
                        // looking at each product's styles.
                        RemoveProductsWithoutBarcode(products);

                        LogHelper.LogInfo("Start saving products!");
                        SaveProductsInDb(products);

                        LogHelper.LogInfo("Start saving prices!");
                        SavePricesInDb(prices);

                        LogHelper.LogInfo("Start moving files to Done!");
                        // Reached only when every step above succeeded; an exception earlier
                        // leaves the files in place for the next run.
                        MoveFilesToDoneDir(SapImportDir);
                        break;
                    case "IMPORT-DELIVERYDOCUMENTS":
                        var TADHeadersFilePath = Path.Combine(TadImportDir, "S2_MVTES.txt");
                        var TADRowsFilePath = Path.Combine(TadImportDir, "S2_MVRIG.txt");
                        var TADCostsFilePath = Path.Combine(TadImportDir, "S2_MVRGQ.txt");

                        LogHelper.LogInfo("Start document headers file!");
                        // Headers go first; the two row files are matched to these headers by
                        // destination store, source store and document number.
                        var deliveryDocuments = CreateDeliveryDocumentsHeadersFromMVTESFile(TADHeadersFilePath);

                        LogHelper.LogInfo("Start document rows file!");
                        // MVRGQ creates the detail rows and MVRIG then fills in product and color
                        // per row number, so this order is required; grouping by style must come
                        // last because its key uses the product and color set here.
                        CreateDeliveryDocumentDetailsFromMVRGQFile(TADCostsFilePath, deliveryDocuments);
                        AddProductInfoFromMVRIGFile(TADRowsFilePath, deliveryDocuments);
                        GroupDetailsByStyle(deliveryDocuments);

                        var documentsToImport = GetValidDeliveryDocuments(deliveryDocuments);

                        LogHelper.LogInfo("Start Delivery Documents!");
                        SaveDeliveryDocumentsInDb(documentsToImport);

                        LogHelper.LogInfo("Start moving files to Done!");
                        MoveFilesToDoneDir(TadImportDir);

                        break;
                    case "EXPORT-VEN":
                        LogHelper.LogInfo("Start exporting VEN files!");
                        ExportSalesToSAP();
                        break;
                    case "EXPORT-MOV":
                        LogHelper.LogInfo("Start exporting MOV files!");
                        ExportMovementsToSAP();
                        break;
                    case "EXPORT-COR":
                        LogHelper.LogInfo("Start exporting COR/INC files!");
                        ExportAccountantRegistrationToSAP();
                        break;
                    // EXPORT-ALL runs the VEN and COR/INC exports but not the MOV export.
                    case "EXPORT-ALL":
                          LogHelper.LogInfo("Start exporting VEN files!");
                        ExportSalesToSAP();
                        LogHelper.LogInfo("Start exporting COR/INC files!");
                        ExportAccountantRegistrationToSAP();
                        break;
                    default:
                        throw new Exception($"Operation Type not defined: '{operationType}'. Make sure the second argument is a valid operation name.");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }
   
        }

        /// <summary>
        /// Keeps a document only when its destination store is open and it has a cause. Example: a
        /// document whose destination store closed yesterday is logged and skipped even if it has a
        /// cause.
        /// </summary>
        private List<DeliveryDocument> GetValidDeliveryDocuments(List<DeliveryDocument> deliveryDocuments)
        {
            // A store counts as open when it has no close date or its close date is after today; a
            // store closing today is already treated as closed.
            var openStores = unitOfWork.Query<Stores>().Where(s => s.CloseDate == null || s.CloseDate > DateTime.Now.Date);

            var result = new List<DeliveryDocument>();
            foreach (var deliveryDocument in deliveryDocuments)
            {
                var documentDescription = $"Doc. {deliveryDocument.DocumentNumber} {deliveryDocument.CreateTime.Date:dd/MM/yyyy} " +
                    $"Src. {deliveryDocument.SourceStoreCode} Dest. {deliveryDocument.DestinationStoreCode}";

                // openStores is a query, so this check is evaluated against the database once per
                // document.
                if (!openStores.Any(s => s.Code == deliveryDocument.DestinationStoreCode))
                {
                    LogHelper.LogInfo($"Skipping document for CLOSED STORE {deliveryDocument.DestinationStoreCode}: {documentDescription}!");
                    continue;
                }
                // CauseExternalId is set by the header reader only when the cause field is not
                // blank.
                if (string.IsNullOrEmpty(deliveryDocument.CauseExternalId))
                {
                    LogHelper.LogInfo($"Skipping document with NO CAUSE: {documentDescription}!");
                    continue;
                }
                result.Add(deliveryDocument);
            }
            return result;
        }

        /// <summary>
        /// Merges detail rows that share product, color and size into one row per key. Example: row
        /// 3 with quantity 2 and row 7 with quantity 1 for the same product/color/size become one
        /// row numbered 3 with quantity 3.
        /// </summary>
        private void GroupDetailsByStyle(List<DeliveryDocument> deliveryDocuments)
        {
            foreach (var dd in deliveryDocuments)
            {
                // Only the properties listed in the projection are carried over; any other
                // property of a detail is left at its default on the new rows.
                var newDetails = dd.DeliveryDocumentDetails
                    .GroupBy(d => new { d.ProductCode, d.ColorCode, d.SizeCode })
                    .Select(
                      g => new DeliveryDocumentDetail
                      {
                          ProductCode = g.Key.ProductCode,
                          ColorCode = g.Key.ColorCode,
                          SizeCode = g.Key.SizeCode,
                          RowNumber = g.Min(d => d.RowNumber),
                          Quantity = g.Sum(d => d.Quantity),
                          Barcode = g.Min(d => d.Barcode),
                          GrossUnitValueVatExcluded = g.Min(d => d.GrossUnitValueVatExcluded),
                          NetUnitValueVatExcluded = g.Min(d => d.NetUnitValueVatExcluded),
                          SeasonCode = g.Min(d => d.SeasonCode),
                          ShipmentDate = g.Min(d => d.ShipmentDate),
                      }
                    ).ToList();
                dd.DeliveryDocumentDetails = newDetails;
            }
        }

        /// <summary>
        /// Sets IsPriceChangeRequired to true for products with no entry in the prices list and to
        /// false for those that have one.
        /// </summary>
        private void SetIsPriceChangeRequired(List<CreateUpdateProductDTO> apiProducts, List<Price> apiProductPrices)
        {
            foreach (var apiProduct in apiProducts)
            {
                if (apiProductPrices.Where(x => x.ProductCode == apiProduct.Code).FirstOrDefault() == null)
                {
                    apiProduct.IsPriceChangeRequired = true;
                }
                else
                {
                    apiProduct.IsPriceChangeRequired = false;
                }
            }
        }

        /// <summary>
        /// Moves every file directly under importDir into its DONE subfolder, prefixing each name
        /// with the move time. Example: S2_PRODO.txt moved at 14:05:09 becomes
        /// yyyyMMdd_140509_S2_PRODO.txt with that day's date.
        /// </summary>
        static void MoveFilesToDoneDir(string importDir)
        {
            try
            {
                var destinationDir = Path.Combine(importDir, "DONE");
                // Created before the existence check below, so a missing importDir is created
                // along with DONE.
                if (!Directory.Exists(destinationDir)) { Directory.CreateDirectory(destinationDir); }

                if (Directory.Exists(importDir))
                {
                    // Directory.GetFiles is not recursive, so files already in DONE are not moved
                    // again.
                    foreach (var file in Directory.GetFiles(importDir))
                    {
                        var fileName = Path.GetFileName(file);
                        var sourcePath = Path.Combine(importDir, fileName);
                        var destPath = Path.Combine(destinationDir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + fileName);
                        File.Move(sourcePath, destPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Creates the export directory if needed; errors are logged and not rethrown, so a failed
        /// create surfaces later as a write error.
        /// </summary>
        private void CreateDirIfMissing(string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Every export loops over these stores; the store with StoreId 1 is excluded.
        /// </summary>
        private List<Stores> GetStores()
        {
            return unitOfWork.Query<Stores>().Where(x => x.StoreId != 1).ToList();
        }

        /// <summary>
        /// Writes one VEN file per unexported store day close that has sales, then records the
        /// close as exported with type VEN.
        /// </summary>
        private void ExportSalesToSAP()
        {
            CreateDirIfMissing(SapExportDir_VEN);

            var stores = GetStores();
            // Local counter shared by all stores in this run; it makes file names written in the
            // same second differ.
            var progressiveNumber = 0;
            foreach (var store in stores)
            {
                var storeDayClosesToExport = GetStoreDayClosesNotExported(store.StoreId, "VEN");
                if (storeDayClosesToExport.Count == 0)
                {
                    LogHelper.LogDebug("No store day closes to export for storeCode " + store.Code + "...");
                }
                else
                {
                    foreach (var storeDayClose in storeDayClosesToExport)
                    {
                        // Incremented before the empty check, so a close without sales still uses
                        // up a number.
                        progressiveNumber++;
                        var previousStoreDayCloseDate = GetPreviousStoreDayCloseDate(storeDayClose);

                        var movements = GetSalesForStoreDayClose(storeDayClose, previousStoreDayCloseDate);

                        // A close with no sales writes no file and is not marked, so it is looked
                        // at again on the next run.
                        if (movements.Count == 0) { continue; }

                        var fileContent = GetVENFileContent(movements);
                        SaveVENFileToDisc(fileContent, progressiveNumber, store.Code);
                        // The close's Notes are passed as the document number and its
                        // StoreDayCloseId as the internal key that GetStoreDayClosesNotExported
                        // checks.
                        MarkDocumentAsExported("VEN", store.StoreId, storeDayClose.Notes, storeDayClose.Day, storeDayClose.StoreDayCloseId.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Builds one fixed-width line per sales movement, each column padded on the right to its
        /// width. PadRight only adds spaces, so a value longer than its width pushes every later
        /// column to the right.
        /// </summary>
        private string GetVENFileContent(List<Movements> movements)
        {
            var fileContent = new StringBuilder();
            foreach (var movement in movements)
            {
                // The discount cause code and promotion code come from the first discount on the
                // movement. Each is null when the movement has no discounts, or when its first
                // discount has no cause or no promotion.
                var BSTCD = GetDiscountCauseCode(movement);
                var AKTNR = GetPromotionCode(movement);

                string MANDT = SAPClientCode;                                               //Client code used in SAP system (setting dalmerioSAPClientCode)
                string WERKS = movement.StoreId.ExternalCode;                               //External Code - Store Code assigned by SAP. 
                string VTWEG = "2";                                                         //Distribution Channel - 1: Wholesale | 2: Retail (Never changes for now);
                string MATNR = movement.StyleId.ProductId.Code;                             //Product Code (Supplier Code at the operator level);
                string ARTNR = movement.StyleId.ColorId.Code + "/" + movement.StyleId.SizeId.Code; //Product Variant. In our case is colorCode/sizeCode: 1000/L
                string RANGF = "1";                                                         //Column as defined in attachment Colli and Range Factors V3.xlsx. Now it shows ‘1’ because preprinted barcodes are being used;
                // Each part is padded on the left but never cut, so a register number above 99 or
                // a receipt number above 99999 makes this value longer than 10.
                string KONNF = movement.CashRegister.ToString().PadLeft(2, '0')             //POS from past position 46 (2 characters, left padded with 0), and Receipt Number (5 characters left padded with 0), and Row Number of the Receipt (3 characters, left padded with 0). Example: 0601323225;
                             + movement.ReceiptId.ReceiptNumber.ToString().PadLeft(5, '0')
                             + movement.ReceiptRowIndex.ToString().PadLeft(3, '0');
                string DATAB = movement.ReceiptId.Day.ToString("ddMMyyyy");                 //Date of Sale (Receipt);
                // A zero quantity counts as a sale (982).
                string KSCHL = movement.Quantity < 0 ? "983" : "982";                       //Type of Condition (Return: 983 | Sale:982);
                string BDATU = "";                                                          //Initial validity date, if different from DATAB;
                string BFDAT = "";                                                          //Initial validity date of the Condition Value (1.000 = 1 EUR). If different from DATAB;
                // Rounded to a whole number and formatted with English group separators. Example:
                // quantity 1500 becomes "1,500" and -2 becomes "-2".
                string MENGE = System.Convert.ToInt32(movement.Quantity).ToString("N0", new CultureInfo("EN"));                   //Quantity. Mark '-' sign for returns. Use '.' as decimal separator;
                // The discount gets the quantity's sign and is added to the net value. Example:
                // quantity 1, net 80.00, discount 20.00 gives "100.00".
                string BETRG = (movement.NetRowValueVatIncluded + ((movement.Quantity < 0 ? -1 : 1) * movement.RowDiscountValue)).ToString("F2", new CultureInfo("EN")); //Value Including Discount. Mark '-' sign for returns. Use '.' as decimal separator;
                // Example: quantity -1 and discount 20.00 give "-20.00"; quantity 1 gives "20.00".
                string BDRAB = ((movement.Quantity < 0 ? -1 : 1) * movement.RowDiscountValue).ToString("F2", new CultureInfo("EN"));                                //Discount amount. Mark '-' sign for returns. Use '.' as decimal separator;
                string BSTCD_str = BSTCD == null ? "" : BSTCD;                              //Reason for discount (Cause assigned to discount);
                string KMEIN = movement.StyleId.ProductId.UnitOfMeasureId.Code;             //Unit of Measurement;
                string WAERS = movement.CurrencyId.CurrencyId;                              //Document currency;
                string KONVA = "";                                                          //Payment Cond. For Tax Base
                string VRKME = movement.ReceiptId.CreateTime.ToString("HHmmss");            //Time of Sale. Previous position;
                string TAXKM = "";                                                          //Condition Categ. Activiser;
                string CASHIER = movement.CashierUserId.UserCode.ToString();                //DESCRIZIONE DELL’OPERATORE
                // Empty when the movement has no fidelity card.
                string FIDELITYCARD_BARCODE = movement.FidelityCardId != null ? movement.FidelityCardId.CardBarcode : "";   //Fidelity Card;
                string AKTNR_str = AKTNR == null ? "" : AKTNR;                              //Promotion Code;
                string VKAUS = "";                                                          //Destination country;
                string VKGRP = "";                                                          //Product Group;  
                string KDKGRP = "";                                                         //Customer Group;  

                var line = MANDT +
                            WERKS.PadRight(10) +
                            VTWEG +
                            MATNR.PadRight(18) +
                            ARTNR.PadRight(8) +
                            RANGF.PadRight(16) +
                            KONNF.PadRight(10) +
                            DATAB.PadRight(8) +
                            KSCHL.PadRight(6) +
                            BDATU.PadRight(3) +
                            BFDAT.PadRight(1) +
                            MENGE.PadRight(13) +
                            BETRG.PadRight(13) +
                            BDRAB.PadRight(13) +
                            BSTCD_str.PadRight(6) +
                            KMEIN.PadRight(3) +
                            WAERS.PadRight(5) +
                            KONVA.PadRight(33) +
                            VRKME.PadRight(6) +
                            TAXKM.PadRight(8) +
                            CASHIER.PadRight(10) +
                            FIDELITYCARD_BARCODE.PadRight(13) +
                            AKTNR_str.PadRight(10) +
                            VKAUS.PadRight(3) +
                            VKGRP.PadRight(1) +
                            KDKGRP.PadRight(3);

                fileContent.AppendLine(line);
            }

            return fileContent.ToString();
        }

        /// <summary>
        /// For each store, runs the five MOV exports in a fixed order; all of them add to the
        /// progressiveNumber field, so numbers keep rising across stores and kinds within one run.
        /// </summary>
        private void ExportMovementsToSAP()
        {
            CreateDirIfMissing(SapExportDir_MOV);

            var stores = GetStores();
            foreach (var store in stores)
            {
                LogHelper.LogDebug(store.Code);
                LogHelper.LogDebug("ExportReceiptsAndManualMovements");
                ExportReceiptsAndManualMovements(store);

                LogHelper.LogDebug("ExportEntranceGoodsDelivery");
                ExportEntranceGoodsDelivery(store);

                LogHelper.LogDebug("ExportDeliveryDocuments");
                ExportDeliveryDocuments(store);

                LogHelper.LogDebug("ExportEntranceGoodsOrders");
                ExportEntranceGoodsOrders(store);

                LogHelper.LogDebug("ExportInventories");
                ExportInventories(store);
            }
        }

        /// <summary>
        /// Writes one MOV file per unexported, certified and received delivery document of the
        /// store, then records it as exported with type MOV-DDT.
        /// </summary>
        private void ExportDeliveryDocuments(Stores store)
        {
            var documentsForProcessing = GetDeliveryDocuments(store.StoreId);
            foreach (var document in documentsForProcessing)
            {
                progressiveNumber++;
                var headerDocument = new SapMovementHeader
                {
                    DocumentNumber = System.Convert.ToDateTime(document.CertifyTime).ToString("yyMMdd") + "-" + document.StoreId.Code + "-" + document.DocumentNumber.Value.ToString().PadLeft(5, '0'),
                    DocumentDate = System.Convert.ToDateTime(document.CertifyTime).Date,
                    RegistrationDate = System.Convert.ToDateTime(document.CertifyTime).Date,
                    Rows = new List<SapMovementRow>(),
                };
                foreach (var detail in document.DeliveryDocumentDetailsCollection)
                {
                    // A detail without movements adds no rows; a document whose details have none
                    // still gets a file with only the header lines.
                    if (detail.MovementsCollection1.Count != 0)
                    {
                        foreach (var movement in detail.MovementsCollection1)
                        {
                            var row = new SapMovementRow
                            {
                                SapStoreCode = movement.StoreId.ExternalCode,
                                DestinationSapStoreCode = movement.StoreId.ExternalCode,
                                CauseCode = movement.CauseId.ExternalCode,
                                ProductCode = movement.StyleId.ProductId.Code,
                                ColorCode = movement.StyleId.ColorId.Code,
                                SizeCode = movement.StyleId.SizeId.Code,
                                Quantity = movement.Quantity,
                                UnitOfMeasureCode = movement.StyleId.ProductId.UnitOfMeasureId.Code,
                                CompanyIsInConsignment = movement.StoreId.CompanyId.IsInConsignment

                            };
                            headerDocument.Rows.Add(row);
                        }
                    }
                }
                var fileContent = SerializeSapMovementIntoEdiFormat(headerDocument);
                SaveMOVFileToDisc(fileContent, progressiveNumber, store.Code);
                MarkDocumentAsExported("MOV-DDT", store.StoreId, document.DocumentNumber.ToString(), System.Convert.ToDateTime(document.CertifyTime), document.DeliveryDocumentId.ToString());
            }
        }

        /// <summary>
        /// Name is MOV, the current time to the second, the counter padded to 4 digits, then the
        /// store code. Example: counter 7 and store S01 give MOV&lt;14-digit time&gt;0007S01.txt.
        /// </summary>
        private void SaveMOVFileToDisc(string fileContent, int progressiveNumber, string storeCode)
        {
            var fileName = "MOV" + DateTime.Now.ToString("yyyyMMddHHmmss") + progressiveNumber.ToString().PadLeft(4, '0') + storeCode + ".txt";

            File.WriteAllText(Path.Combine(SapExportDir_MOV, fileName), fileContent);
        }

        /// <summary>
        /// Same naming as MOV files but with the VEN prefix and the VEN directory.
        /// </summary>
        private void SaveVENFileToDisc(string fileContent, int progressiveNumber, string storeCode)
        {
            var fileName = "VEN" + DateTime.Now.ToString("yyyyMMddHHmmss") + progressiveNumber.ToString().PadLeft(4, '0') + storeCode + ".txt";

            File.WriteAllText(Path.Combine(SapExportDir_VEN, fileName), fileContent);
        }

        /// <summary>
        /// Same naming with the COR prefix; the counter passed in is the store-day count from the
        /// accounting export.
        /// </summary>
        private void SaveCORFileToDisc(string fileContent, int progressiveNumber, string storeCode)
        {
            var fileName = "COR" + DateTime.Now.ToString("yyyyMMddHHmmss") + progressiveNumber.ToString().PadLeft(4, '0') + storeCode + ".txt";

            File.WriteAllText(Path.Combine(SapExportDir_COR, fileName), fileContent);
        }

        /// <summary>
        /// Same naming with the INC prefix and the INC directory.
        /// </summary>
        private void SaveINCFileToDisc(string fileContent, int progressiveNumber, string storeCode)
        {
            var fileName = "INC" + DateTime.Now.ToString("yyyyMMddHHmmss") + progressiveNumber.ToString().PadLeft(4, '0') + storeCode + ".txt";

            File.WriteAllText(Path.Combine(SapExportDir_INC, fileName), fileContent);
        }

        /// <summary>
        /// Produces a control line, one header line from the document date, registration date and
        /// number, then one line per row from GetMOVFileLine.
        /// </summary>
        public string SerializeSapMovementIntoEdiFormat(SapMovementHeader sapMovementHeader)
        {
            var serializedMovement = new StringBuilder();

            // The test parameter and client code from configuration are inserted into this line at
            // fixed places; changing its spacing moves every field after them.
            serializedMovement.AppendLine($"EDI_DC40_U                         2   /AFS/WMMBID02                                               WMMBXY                                           TRFC      LS  POS_S2                                                                                               SAPAF{SAPTestParameter}    LS  AF{SAPTestParameter}CLNT{SAPClientCode}                                                                                                                                                                                                                                             ");
            string E2MBXYH = "E2MBXYH".PadRight(63);
            // Dates are written as yyyyMMdd, eight characters, so the padding adds nothing.
            string BLDAT = sapMovementHeader.DocumentDate.ToString("yyyyMMdd").PadRight(8);
            string BUDAT = sapMovementHeader.RegistrationDate.ToString("yyyyMMdd").PadRight(8);
            // Numbers longer than 16 characters are not cut and shift the columns after them.
            string XBLNR = sapMovementHeader.DocumentNumber.PadRight(16);
            string BKTXT = "".PadRight(25);
            string USNAM = "".PadRight(16);
            string TCODE = "".PadRight(10);
            string STYLE = "MB11".PadRight(20);

            serializedMovement.AppendLine(
                E2MBXYH +
                BLDAT +
                BUDAT +
                XBLNR +
                BKTXT +
                USNAM +
                TCODE +
                STYLE);

            foreach (var row in sapMovementHeader.Rows)
            {
                serializedMovement.AppendLine(GetMOVFileLine(row));
            }

            return serializedMovement.ToString();
        }

        /// <summary>
        /// Builds a control line, one header line and one line per row from GetINCandCORFileLine;
        /// type "INC" selects "IN" as BELNR and any other value selects "CN".
        /// </summary>
        public string SerializeSapAccountRegistrationIntoEdiFormat(SapAccountantRegistrationHeader sapAccountantRegistrationHeader, string type)
        {
            var serializedAccountRegistration = new StringBuilder();

            serializedAccountRegistration.AppendLine($"EDI_DC40_U                         2   FIDCCP02                                                    FIDCC2                                           IDOCIN    US  FILEIN                                                                                               SAPAF{SAPTestParameter}    LS  AF{SAPTestParameter}CLNT{SAPClientCode}");
            string E2FIKPF = "E2FIKPF".PadRight(63);
            string BUKRS = "B001".PadRight(6);
            string filler1 = "".PadRight(10);
            string GJAHR = sapAccountantRegistrationHeader.DocumentDate.Year.ToString().PadRight(4);
            string BELNR = type == "INC" ? "IN".PadRight(2) : "CN".PadRight(2);
            string BLDAT = sapAccountantRegistrationHeader.DocumentDate.Date.ToString("yyyyMMdd").PadRight(8);
            string BUDAT = sapAccountantRegistrationHeader.DocumentDate.Date.ToString("yyyyMMdd").PadRight(8);
            // Month padded to two digits, e.g. 3 becomes "03".
            string MONAT = sapAccountantRegistrationHeader.DocumentDate.Month.ToString().PadLeft(2, '0');
            string WWERT = sapAccountantRegistrationHeader.DocumentDate.Date.ToString("yyyyMMdd").PadRight(8);
            string filler2 = "".PadRight(12);
            string BLART = "FB01".PadRight(4);
            string LIFNR = "".PadRight(16);
            string XBILK = "".PadRight(16);
            string filler3 = "".PadRight(25);
            string WAERS = sapAccountantRegistrationHeader.CurrencyId.PadRight(5);
            string KURSS = "".PadRight(11);
            string GLVOR = "RFBU".PadRight(4);
            string BKTXT1 = "BKPF".PadRight(5);
            string filler4 = "".PadRight(10);
            string usnam = "".PadRight(10);
            string BSTAT1 = "AF01".PadRight(4);
            string WAERS1 = sapAccountantRegistrationHeader.CurrencyId.PadRight(5);
            string filler5 = "".PadRight(5);
            string TCURR = "".PadRight(5);
            string UMRSS = "".PadRight(11);
            string KURSS1 = "".PadRight(11);
            string XMWST = "".PadRight(1);
            string AWOPT = "".PadRight(1);
            string AGT = "".PadRight(1);
            string XREF3 = "".PadRight(1);
            string BEDNB = "".PadRight(2);
            string ZUONR = "".PadRight(2);
            string BTNAM = "".PadRight(4);
            string BTCOD = "".PadRight(10);
            string BTCON = "".PadRight(10);
            string SGTXT = "".PadRight(4);
            string MATNR = "".PadRight(1);
            string WMWST = "".PadRight(12);
            string WRBTR = "".PadRight(12);
            string EINDT = "".PadRight(12);
            string EBSNR = "".PadRight(1);
            string FIPOS = "".PadRight(4);
            string WWERT1 = "".PadRight(3);
            string BILLD = "".PadRight(1);
            string VBUND = "".PadRight(10);
            string RYEAR = "".PadRight(4);
            string GSBER = "".PadRight(5);
            string KSTAT = "".PadRight(10);
            string KOSTL = "".PadRight(10);
            string ZUONR2 = "".PadRight(50);
            // Store code, four-digit year, then the registration id padded to 8 digits. Example:
            // store S01 and id 57 give "S01", the year, then "00000057".
            string ASSNUM = $"{sapAccountantRegistrationHeader.StoreCode}{sapAccountantRegistrationHeader.DocumentDate.Date.Year}{sapAccountantRegistrationHeader.AccountantRegistrationId.ToString().PadLeft(8, '0')}".PadRight(20);
            string DOCHEADERTEXT = "".PadRight(20);
            string ITBLOCKNAME = "".PadRight(35);
            string INDI = "".PadRight(2);
            string KKBER = "".PadRight(4);

            // The concatenation order is the file order, not the declaration order above; BTCOD
            // and BTCON come before BTNAM here.
            serializedAccountRegistration.AppendLine(
                E2FIKPF +
                BUKRS +
                filler1 +
                GJAHR +
                BELNR +
                BLDAT +
                BUDAT +
                MONAT +
                WWERT +
                filler2 +
                BLART +
                LIFNR +
                XBILK +
                filler3 +
                WAERS +
                KURSS +
                GLVOR +
                BKTXT1 +
                filler4 +
                usnam +
                BSTAT1 +
                WAERS1 +
                filler5 +
                TCURR +
                UMRSS +
                KURSS1 +
                XMWST +
                AWOPT +
                AGT +
                XREF3 +
                BEDNB +
                ZUONR +
                BTCOD +
                BTCON +
                BTNAM +
                SGTXT +
                MATNR +
                WMWST +
                WRBTR +
                EINDT +
                EBSNR +
                FIPOS +
                WWERT1 +
                BILLD +
                VBUND +
                RYEAR +
                GSBER +
                KSTAT +
                KOSTL +
                ZUONR2 +
                ASSNUM +
                DOCHEADERTEXT +
                ITBLOCKNAME +
                INDI +
                KKBER);

            foreach (var row in sapAccountantRegistrationHeader.Rows)
            {
                serializedAccountRegistration.AppendLine(GetINCandCORFileLine(row));
            }

            return serializedAccountRegistration.ToString();
        }

        /// <summary>
        /// Writes one MOV file per unexported entrance-goods record with order details and records
        /// it as exported with type MOV-EGO.
        /// </summary>
        private void ExportEntranceGoodsOrders(Stores store)
        {
            var entranceGoodsForProcessing = GetEntranceGoods(store.StoreId, "MOV-EGO");
            foreach (var entranceGood in entranceGoodsForProcessing)
            {
                // Incremented before the empty-details check, so a skipped record still uses up a
                // number.
                progressiveNumber++;
                var headerDocument = new SapMovementHeader
                {
                    DocumentNumber = System.Convert.ToDateTime(entranceGood.CertifyTime).ToString("yyMMdd") + "-" + entranceGood.StoreId.Code + "-" + entranceGood.EntranceNumber.PadLeft(5, '0'),
                    DocumentDate = entranceGood.DocumentDate.Date,
                    RegistrationDate = System.Convert.ToDateTime(entranceGood.CertifyTime).Date,
                    Rows = new List<SapMovementRow>(),
                };
                // A record without order details writes no file and is not marked, so it is tried
                // again on later runs.
                if (entranceGood.EntranceGoodsOrderDetailsCollection.Count == 0) { continue; }
                foreach (var orderDetail in entranceGood.EntranceGoodsOrderDetailsCollection)
                {
                    foreach (var movement in orderDetail.MovementsCollection)
                    {
                        var row = new SapMovementRow
                        {
                            SapStoreCode = movement.StoreId.ExternalCode,
                            DestinationSapStoreCode = movement.StoreId.ExternalCode,
                            CauseCode = movement.CauseId.ExternalCode,
                            ProductCode = movement.StyleId.ProductId.Code,
                            ColorCode = movement.StyleId.ColorId.Code,
                            SizeCode = movement.StyleId.SizeId.Code,
                            Quantity = movement.Quantity,
                            UnitOfMeasureCode = movement.StyleId.ProductId.UnitOfMeasureId.Code,
                            CompanyIsInConsignment = movement.StoreId.CompanyId.IsInConsignment

                        };
                        headerDocument.Rows.Add(row);
                    }
                }
                var fileContent = SerializeSapMovementIntoEdiFormat(headerDocument);
                SaveMOVFileToDisc(fileContent, progressiveNumber, store.Code);
                MarkDocumentAsExported("MOV-EGO", store.StoreId, entranceGood.EntranceNumber, System.Convert.ToDateTime(entranceGood.CertifyTime), entranceGood.EntranceGoodsId.ToString());
            }
        }

        /// <summary>
        /// Writes one MOV file per unexported entrance-goods record that is linked to a delivery
        /// document, using the movements of that delivery document.
        /// </summary>
        private void ExportEntranceGoodsDelivery(Stores store)
        {
            var entranceGoodsForProcessing = GetEntranceGoods(store.StoreId, "MOV-EGD");
            foreach (var entranceGood in entranceGoodsForProcessing)
            {
                // Records without a delivery document are skipped and never marked, so they come
                // up again on every run.
                if (entranceGood.DeliveryDocumentId == null) { continue; }
                // Picks up every movement attached to a detail of the linked delivery document.
                var deliveryMovements = GetMovementsForEntranceGoodDeliveryDetails(entranceGood);
                progressiveNumber++;
                var headerDocument = new SapMovementHeader
                {
                    DocumentNumber = System.Convert.ToDateTime(entranceGood.CertifyTime).ToString("yyMMdd") + "-" + entranceGood.StoreId.Code + "-" + entranceGood.EntranceNumber.PadLeft(5, '0'),
                    DocumentDate = entranceGood.DocumentDate.Date,
                    RegistrationDate = System.Convert.ToDateTime(entranceGood.CertifyTime).Date,
                    Rows = new List<SapMovementRow>(),
                };
                foreach (var movement in deliveryMovements)
                {
                    var row = new SapMovementRow
                    {
                        SapStoreCode = movement.StoreId.ExternalCode,
                        DestinationSapStoreCode = movement.StoreId.ExternalCode,
                        CauseCode = movement.CauseId.ExternalCode,
                        ProductCode = movement.StyleId.ProductId.Code,
                        ColorCode = movement.StyleId.ColorId.Code,
                        SizeCode = movement.StyleId.SizeId.Code,
                        Quantity = movement.Quantity,
                        UnitOfMeasureCode = movement.StyleId.ProductId.UnitOfMeasureId.Code,
                        CompanyIsInConsignment = movement.StoreId.CompanyId.IsInConsignment
                    };

                    // C34 => S34 for negative movements
                    if (movement.CauseId.ExternalCode == "C34" && movement.Quantity < 0)
                    {
                        row.CauseCode = "S34";
                        // The cause code change goes together with a positive quantity. Example:
                        // C34 with quantity -4 is written as S34 with quantity 4.
                        row.Quantity = Math.Abs(movement.Quantity);
                    }


                    headerDocument.Rows.Add(row);
                }
                var fileContent = SerializeSapMovementIntoEdiFormat(headerDocument);
                SaveMOVFileToDisc(fileContent, progressiveNumber, store.Code);
                MarkDocumentAsExported("MOV-EGD", store.StoreId, entranceGood.EntranceNumber, System.Convert.ToDateTime(entranceGood.CertifyTime), entranceGood.EntranceGoodsId.ToString());
            }
        }

        /// <summary>
        /// Writes one MOV file per unexported store day close, holding its receipt movements and
        /// its manual movements, and records it with type MOV-SDC.
        /// </summary>
        private void ExportReceiptsAndManualMovements(Stores store)
        {
            var storeDayClosesToExport = GetStoreDayClosesNotExported(store.StoreId, "MOV-SDC");
            foreach (var storeDayClose in storeDayClosesToExport)
            {
                progressiveNumber++;
                var previousStoreDayCloseDate = GetPreviousStoreDayCloseDate(storeDayClose);

                // The time window runs from the previous close's certify time, exclusive, to this
                // close's certify time, inclusive.
                var movements = GetMovementsForReceiptsAndManualMovements(storeDayClose, previousStoreDayCloseDate);
                
                var headerDocument = new SapMovementHeader
                {
                    DocumentNumber = storeDayClose.CertifyTime.ToString("yyMMddHHmm-") + store.Code + storeDayClose.CashRegister.ToString().PadLeft(2, '0'),
                    DocumentDate = storeDayClose.Day.Date,
                    RegistrationDate = storeDayClose.Day.Date,
                    Rows = new List<SapMovementRow>(),
                };

                foreach (var movement in movements)
                {
                    var row = new SapMovementRow
                    {
                        SapStoreCode = movement.StoreId.ExternalCode,
                        DestinationSapStoreCode = movement.StoreId.ExternalCode,
                        CauseCode = movement.CauseId.ExternalCode,
                        ProductCode = movement.StyleId.ProductId.Code,
                        ColorCode = movement.StyleId.ColorId.Code,
                        SizeCode = movement.StyleId.SizeId.Code,
                        Quantity = movement.Quantity,
                        UnitOfMeasureCode = movement.StyleId.ProductId.UnitOfMeasureId.Code,
                        CompanyIsInConsignment = movement.StoreId.CompanyId.IsInConsignment
                    };
                    // Receipt quantities are written without sign; manual movements keep theirs.
                    if (movement.ReceiptId != null)
                    {
                        row.Quantity = Math.Abs(movement.Quantity);
                    }

                    headerDocument.Rows.Add(row);
                }
                // Unlike the VEN export, a close with no movements still gets a file with only
                // header lines and is marked as exported.
                var fileContent = SerializeSapMovementIntoEdiFormat(headerDocument);
                SaveMOVFileToDisc(fileContent, progressiveNumber, store.Code);
                // The built document number is recorded as the document number; the close id is
                // the internal key.
                MarkDocumentAsExported("MOV-SDC", store.StoreId, headerDocument.DocumentNumber, storeDayClose.Day, storeDayClose.StoreDayCloseId.ToString());
            }
        }

        /// <summary>
        /// Writes one MOV file per unexported certified inventory of the store, one row per
        /// inventory movement, and records it with type MOV-INV.
        /// </summary>
        private void ExportInventories(Stores store)
        {
            var inventoriesForProcessing = GetInventories(store.StoreId);
            foreach (var inventory in inventoriesForProcessing)
            {
                progressiveNumber++;
                var headerDocument = new SapMovementHeader
                {
                    DocumentNumber = System.Convert.ToDateTime(inventory.CertifyTime).ToString("yyMMdd") + "-" + inventory.StoreId.Code + "-" + inventory.InventoryNumber.ToString().PadLeft(5, '0'),
                    DocumentDate = inventory.CertifyTime.Value.Date,
                    RegistrationDate = inventory.CertifyTime.Value.Date,
                    Rows = new List<SapMovementRow>(),
                };
                foreach (var movement in inventory.MovementsCollection)
                {
                    var row = new SapMovementRow
                    {
                        SapStoreCode = movement.StoreId.ExternalCode,
                        DestinationSapStoreCode = movement.StoreId.ExternalCode,
                        CauseCode = movement.CauseId.ExternalCode,
                        ProductCode = movement.StyleId.ProductId.Code,
                        ColorCode = movement.StyleId.ColorId.Code,
                        SizeCode = movement.StyleId.SizeId.Code,
                        Quantity = movement.Quantity,
                        UnitOfMeasureCode = movement.StyleId.ProductId.UnitOfMeasureId.Code,
                        CompanyIsInConsignment = movement.StoreId.CompanyId.IsInConsignment
                    };
                    headerDocument.Rows.Add(row);
                }
                var fileContent = SerializeSapMovementIntoEdiFormat(headerDocument);
                SaveMOVFileToDisc(fileContent, progressiveNumber, store.Code);
                MarkDocumentAsExported("MOV-INV", store.StoreId, inventory.InventoryNumber.ToString(), inventory.CertifyTime.Value, inventory.InventoryId.ToString());
            }
        }

        /// <summary>
        /// Builds one fixed-width row line of several hundred characters; most columns are blank
        /// padding that keeps the filled fields at their fixed offsets.
        /// </summary>
        private string GetMOVFileLine(SapMovementRow row)
        {
            // Replaces a null cause with an empty string so the padding below does not fail.
            if (String.IsNullOrEmpty(row.CauseCode))
            {
                row.CauseCode = "";
            }

            string fieldSpace = "";

            string SHKZG = "";
            string WEBSP = "";
            string AUFNR = row.ProductCode;
            string FKTSL1 = "PR01";
            string FKTSL2 = "";
            string FKTSL3 = "";
            string ZZCAUSELIST = "Z99";
            string BKBLART = "";
            string BKBLART2 = row.CompanyIsInConsignment ? "W" : "";
            string BKBLART3 = "";
            string BWWERK = "";
            // Example: external code "123" becomes "0000000123".
            string BSOBE = row.SapStoreCode.PadLeft(10, '0');
            string ZZMAN_SOCI_TRASF = "";
            string ZZVERSIONE = "";
            string ZZLUOGO = "";
            // Positive quantities are marked S; zero and negative quantities are marked H.
            string XHKMM = row.Quantity > 0 ? "S" : "H";
            string KDKAUF = "";
            string KDPOS = "";
            string KDMAT = "";
            // Written with the invariant culture, so the decimal separator is a dot whatever the
            // machine's settings are.
            string ERFMG = row.Quantity.ToString(CultureInfo.InvariantCulture);
            string ERFME = row.UnitOfMeasureCode;
            string ERFMG1 = "";
            string ERFME1 = "";
            string ERFMG2 = "";
            string ERFME2 = "";
            string UMSOB = "";
            string ZZCAUSE = row.CauseCode;
            string UMWRK1 = row.DestinationSapStoreCode.PadLeft(10, '0');
            // Color and size joined by a slash, e.g. "1000/L"; the same value is written again as
            // ZZANNO near the end of the line.
            string ZZZZID_ORIGINE = row.ColorCode + "/" + row.SizeCode;
            string ZZ_RIF_QUANTITA = "1";
            string ZZANNO = row.ColorCode + "/" + row.SizeCode;
            string ZZ_RIF_UNITA = "1";

            return "E2J3XYI".PadRight(63) +
            SHKZG.PadRight(1) +
            WEBSP.PadRight(1) +
            AUFNR.PadRight(18) +
            FKTSL1.PadRight(4) +
            FKTSL2.PadRight(4) +
            FKTSL3.PadRight(10) +
            ZZCAUSELIST.PadRight(3) +
            BKBLART.PadRight(1) +
            BKBLART2.PadRight(1) +
            BKBLART3.PadRight(1) +
            BWWERK.PadRight(10) +
            BSOBE.PadRight(10) +
            ZZMAN_SOCI_TRASF.PadRight(10) +
            ZZVERSIONE.PadRight(6) +
            ZZLUOGO.PadRight(4) +
            XHKMM.PadRight(1) +
            KDKAUF.PadRight(5) +
            KDPOS.PadRight(15) +
            KDMAT.PadRight(10) +
            ERFMG.PadRight(15) +
            ERFME.PadRight(3) +
            ERFMG1.PadRight(15) +
            ERFME1.PadRight(3) +
            ERFMG2.PadRight(10) +
            ERFME2.PadRight(5) +
            UMSOB.PadRight(1) +
            ZZCAUSE.PadRight(50) +
            UMWRK1.PadRight(12) +
            fieldSpace.PadRight(25) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(12) +
            fieldSpace.PadRight(12) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(18) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(3) +
            fieldSpace.PadRight(3) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(2) +
            fieldSpace.PadRight(2) +
            fieldSpace.PadRight(8) +
            fieldSpace.PadRight(12) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(8) +
            fieldSpace.PadRight(12) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(8) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(14) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(15) +
            fieldSpace.PadRight(3) +
            fieldSpace.PadRight(15) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(15) +
            fieldSpace.PadRight(15) +
            fieldSpace.PadRight(12) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(15) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(6) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(3) +
            fieldSpace.PadRight(5) +
            fieldSpace.PadRight(5) +
            fieldSpace.PadRight(8) +
            fieldSpace.PadRight(8) +
            ZZZZID_ORIGINE.PadRight(8) +
            fieldSpace.PadRight(1) +
            fieldSpace.PadRight(12) +
            fieldSpace.PadRight(6) +
            fieldSpace.PadRight(4) +
            ZZ_RIF_QUANTITA.PadRight(16) +
            fieldSpace.PadRight(4) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(6) +
            fieldSpace.PadRight(10) +
            fieldSpace.PadRight(6) +
            ZZANNO.PadRight(8) +
            ZZ_RIF_UNITA.PadRight(16);
        }

        /// <summary>
        /// Builds one fixed-width accounting row; the registration type ('E', 'F', 'G', 'H' or 'V')
        /// decides which optional fields are filled.
        /// </summary>
        private string GetINCandCORFileLine(SapAccountantRegistrationRow row)
        {
            string fieldSpace = "";

            string E2FISEG = "E2FISEG";
            // Example: row number 7 becomes "007".
            string BUZEI = row.RowNumber.ToString().PadLeft(3, '0');
            // Rows signed 'A' use the credit amount with key 50 and side H; any other sign uses
            // the debit amount with key 40 and side S.
            string BSCHL = row.DebitCreditSign == 'A' ? "50" : "40";
            string SHKZG = "S";
            string SHKZG2 = row.DebitCreditSign == 'A' ? "H" : "S";
            string MWSKZ = Left(row.VatCode, 2);
            string RMWWR = (row.DebitCreditSign == 'A' ? row.Credit : row.Debit).ToString("F2", new CultureInfo("EN"));
            string WRBTR = RMWWR;
            string DMBTR = RMWWR;
            // VALUT is written only for type V rows, in both VALUT2 and WRBTR_.
            string VALUT = row.ValueVatExcluded.ToString("F2", new CultureInfo("EN"));
            string VALUT2 = row.RegistrationType == 'V' ? VALUT : "";
            string WRBTR_ = row.RegistrationType == 'V' ? VALUT : "";
            string UMSKZ = row.RegistrationType == 'V' ? "A" : "";
            string KTONR = row.RegistrationType == 'V' ? "MWS" : "";
            // Only E and H rows carry the document date here; every type except V carries it in
            // BLDAT.
            string VALUT3 = row.RegistrationType == 'E' || row.RegistrationType == 'H' ? row.DocumentDate.ToString("yyyyMMdd") : "";
            string BLDAT = row.RegistrationType == 'V' ? "" : row.DocumentDate.ToString("yyyyMMdd");
            string SGTXT = row.Notes;
            string GSBER = "RFBU";
            string EXTBU = row.RegistrationType == 'E' || row.RegistrationType == 'H' ? "CP0" : row.RegistrationType == 'V' ? "1" : "";
            // Padded later to 10 digits with leading zeros. V rows use the accountant code and
            // others the store's external code.
            string KOSTL = row.RegistrationType == 'V' ? row.AccountantCode : row.StoreExternalCode;
            string LIFNR = row.RegistrationType == 'G' || row.RegistrationType == 'F' ? row.StoreExternalCode.PadLeft(10, '0') : "";
            string ZZCAUSE = "";
            // Example: type F with accountant code "AB" and store "42" gives "AB   0000000042";
            // type G with store "42" gives "VEN  0000000042"; other types leave it empty.
            if (row.RegistrationType == 'E' || row.RegistrationType == 'H') { ZZCAUSE = "TRA  " + row.StoreExternalCode.PadLeft(10, '0'); }
            else if (row.RegistrationType == 'G') { ZZCAUSE = "VEN  " + row.StoreExternalCode.PadLeft(10, '0'); }
            else if (row.RegistrationType == 'V') { ZZCAUSE = "MWS" + row.StoreExternalCode; }
            else if (row.RegistrationType == 'F') { ZZCAUSE = row.AccountantCode.PadRight(5) + row.StoreExternalCode.PadLeft(10, '0'); }

            return
                E2FISEG.PadRight(63) +
                BUZEI.PadLeft(3) +
                fieldSpace.PadRight(27) +
                BSCHL.PadRight(2) +
                SHKZG.PadRight(1) +
                SHKZG2.PadRight(1) +
                fieldSpace.PadRight(8) +
                MWSKZ.PadRight(2) +
                RMWWR.PadRight(15) +
                fieldSpace.PadRight(30) +
                WRBTR.PadRight(15) +
                fieldSpace.PadRight(15) +
                DMBTR.PadRight(15) +
                fieldSpace.PadRight(5) +
                VALUT2.PadRight(15) +
                WRBTR_.PadRight(15) +
                UMSKZ.PadRight(1) +
                KTONR.PadRight(3) +
                VALUT3.PadRight(8) +
                BLDAT.PadRight(18) +
                SGTXT.PadRight(50) +
                fieldSpace.PadRight(9) +
                GSBER.PadRight(4) +
                fieldSpace.PadRight(24) +
                EXTBU.PadRight(3) +
                fieldSpace.PadRight(96) +
                KOSTL.PadLeft(10, '0') +
                fieldSpace.PadRight(380) +
                LIFNR.PadRight(12) +
                fieldSpace.PadRight(43) +
                ZZCAUSE.PadRight(20) +
                fieldSpace.PadRight(122);
        }

        /// <summary>
        /// The count check guarantees FirstOrDefault returns a discount, so the null-conditional
        /// only covers a discount with no cause.
        /// </summary>
        private string GetDiscountCauseCode(Movements movement)
        {
            if (movement.MovementDiscountsCollection.Count == 0)
            {
                return null;
            }

            //Discount cause code of the first discount of the movement
            return movement.MovementDiscountsCollection.FirstOrDefault().DiscountCauseId?.Code;
        }

        /// <summary>
        /// Same pattern as GetDiscountCauseCode, reading the promotion instead of the cause.
        /// </summary>
        private string GetPromotionCode(Movements movement)
        {
            if (movement.MovementDiscountsCollection.Count == 0)
            {
                return null;
            }

            //Promotion code of the first discount of the movement
            return movement.MovementDiscountsCollection.FirstOrDefault().PromotionId?.Code;
        }


        /// <summary>
        /// Returns the store's receipt movements whose receipt was created after the previous close
        /// and up to this close's certify time.
        /// </summary>
        private List<Movements> GetSalesForStoreDayClose(StoreDayCloses storeDayClose, DateTime previousStoreDayCloseDate)
        {
            return unitOfWork.Query<Movements>()
                    .Where(x => x.ReceiptId != null
                        && x.ReceiptId.CreateTime <= storeDayClose.CertifyTime
                        && x.ReceiptId.CreateTime > previousStoreDayCloseDate
                        && x.StoreId == storeDayClose.StoreId
                    ).ToList();
        }

        /// <summary>
        /// Finds the latest close of the same store and register certified before this one.
        /// Example: closes certified at 21:00 on one day and 21:05 on the next give the window
        /// start 21:00 for the second.
        /// </summary>
        private DateTime GetPreviousStoreDayCloseDate(StoreDayCloses storeDayClose)
        {
            //Get previous close day
            var previousStoreDayClose = unitOfWork
                .Query<StoreDayCloses>()
                .Where(s => s.StoreDayCloseId != storeDayClose.StoreDayCloseId
                    && s.StoreId.StoreId == storeDayClose.StoreId.StoreId
                    && s.CashRegister == storeDayClose.CashRegister
                    && s.CertifyTime < storeDayClose.CertifyTime)
                .OrderByDescending(s => s.CertifyTime).FirstOrDefault();

            //If there is no previous close day, should export all movements backdated to midnight
            if (previousStoreDayClose == null) { return storeDayClose.CertifyTime.Date; }

            return previousStoreDayClose.CertifyTime;
        }

        /// <summary>
        /// Loads every close, then keeps those of this store, received, on register 1 and without
        /// an ExportData row of this type for their id.
        /// </summary>
        private List<StoreDayCloses> GetStoreDayClosesNotExported(int storeId, string type)
        {
            var storeDayClosesAll = unitOfWork.Query<StoreDayCloses>().ToList();

            var exportDataQuery = unitOfWork.Query<ExportData>();

            // exportDataQuery is a query, so this Any runs once per close that is checked.
            return storeDayClosesAll.Where(sdc => !exportDataQuery.Any(x => x.InternalKey == sdc.StoreDayCloseId.ToString() && x.ExportType == type)
                                                          && sdc.StoreId.StoreId == storeId
                                                          && (sdc.ReceivedTime != null)
                                                          && (sdc.CashRegister == 1)
                                                          ).ToList();
        }

        /// <summary>
        /// Keeps the store's certified and received delivery documents that have no MOV-DDT export
        /// record for their id.
        /// </summary>
        private List<DeliveryDocuments> GetDeliveryDocuments(int storeId)
        {
            var deliveryDocumentsAll = unitOfWork.Query<DeliveryDocuments>().ToList();

            var exportDataQuery = unitOfWork.Query<ExportData>();

            return deliveryDocumentsAll.Where(dd => !exportDataQuery.Any(x => x.InternalKey == dd.DeliveryDocumentId.ToString() && x.ExportType == "MOV-DDT")
                                                          && dd.StoreId.StoreId == storeId
                                                          && (dd.CertifyTime.HasValue)
                                                          && (dd.ReceiveTime != null)
                                                          ).ToList();
        }

        /// <summary>
        /// type selects the export record checked, so the same goods entry can be exported once as
        /// MOV-EGO and once as MOV-EGD.
        /// </summary>
        private List<EntranceGoods> GetEntranceGoods(int storeId, string type)
        {
            var entranceGoodsAll = unitOfWork.Query<EntranceGoods>().ToList();

            var exportDataQuery = unitOfWork.Query<ExportData>();

            return entranceGoodsAll.Where(eg => !exportDataQuery.Any(x => x.InternalKey == eg.EntranceGoodsId.ToString() && x.ExportType == type)
                                                          && eg.StoreId.StoreId == storeId
                                                          && (eg.CertifyTime.HasValue)
                                                          && (eg.ReceiveTime.HasValue)
                                                          ).ToList();
        }

        /// <summary>
        /// Keeps the store's certified inventories that have no MOV-INV export record for their id.
        /// </summary>
        private List<Inventories> GetInventories(int storeId)
        {
            var inventoriesAll = unitOfWork.Query<Inventories>().ToList();

            var exportDataQuery = unitOfWork.Query<ExportData>();

            return inventoriesAll.Where(inv => !exportDataQuery.Any(x => x.InternalKey == inv.InventoryId.ToString() && x.ExportType == "MOV-INV")
                                                          && inv.StoreId.StoreId == storeId
                                                          && (inv.CertifyTime != null)
                                                          ).ToList();
        }

        private List<AccountantRegistrations> GetAccountantRegistrations(int storeId, string type)
        {
            var accountantRegistrationsAll = unitOfWork.Query<AccountantRegistrations>().ToList();

            var exportDataQuery = unitOfWork.Query<ExportData>();

            // Accounting registrations are matched against export records by their Guid, not a
            // numeric id.
            return accountantRegistrationsAll.Where(ar => !exportDataQuery.Any(x => x.InternalKey == ar.AccountantRegistrationGuid.ToString() && x.ExportType == type)
                                                          && ar.StoreId.StoreId == storeId
                                                          ).ToList();
        }

        private List<Movements> GetMovementsForDeliveryDocument(DeliveryDocuments deliveryDocument)
        {
            var deliveryDocumentDetails = unitOfWork.Query<DeliveryDocumentDetails>().Where(x => x.DeliveryDocumentId == deliveryDocument).ToList();
            return unitOfWork.Query<Movements>().Where(x => deliveryDocumentDetails.Contains(x.DeliveryDocumentDetailsId)).ToList();
        }

        private List<Movements> GetMovementsForEntranceGoodOrderDetails(EntranceGoods entranceGood)
        {
            return unitOfWork.Query<Movements>().Where(m => m.EntranceGoodsOrderDetailId.EntranceGoodsId == entranceGood).ToList();
        }

        /// <summary>
        /// Movements are matched through their delivery-document detail to the entry's linked
        /// delivery document, with no store filter.
        /// </summary>
        private List<Movements> GetMovementsForEntranceGoodDeliveryDetails(EntranceGoods entranceGood)
        {
            return unitOfWork.Query<Movements>().Where(m => m.DeliveryDocumentDetailsId.DeliveryDocumentId == entranceGood.DeliveryDocumentId).ToList();
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the condition is: same store and either a receipt
        /// created inside the window, or no receipt and no delivery, entrance-goods or inventory
        /// link with a movement time inside the window.
        /// </summary>
        private List<Movements> GetMovementsForReceiptsAndManualMovements(StoreDayCloses storeDayClose, DateTime previousStoreDayCloseDate)
        {
            return unitOfWork.Query<Movements>().Where(x => x.StoreId == storeDayClose.StoreId
            && (x.ReceiptId != null && x.ReceiptId.CreateTime <= storeDayClose.CertifyTime && x.ReceiptId.CreateTime > previousStoreDayCloseDate
            || x.ReceiptId == null
            && x.DeliveryDocumentDetailsId == null
            && x.EntranceGoodsDeliveryDetailId == null
            && x.EntranceGoodsOrderDetailId == null
            && x.InventoryId == null
            && x.MovementTime <= storeDayClose.CertifyTime && x.MovementTime > previousStoreDayCloseDate)).ToList();
        }

        /// <summary>
        /// Generates accounting registrations for the last 30 days. It then exports, for each
        /// store day of company 1, one COR file and one INC file if they have not already been
        /// exported.
        /// </summary>
        private void ExportAccountantRegistrationToSAP()
        {
            try
            {
                // Must run first, since the registrations read below come from this procedure.
                RegisterFiscalDays();

                var fromDate = DateTime.Now.Date.AddDays(-30);
                // Grouping by store, store code, company and document date gives one entry per
                // store day; the sums feed the balance check.
                var accountantRegistrationsGroupedByStoreDay = GetAccountantRegistrations(fromDate, null)
                    .GroupBy(ar => new { ar.StoreId, ar.StoreCode, ar.CompanyId, ar.DocumentDate })
                    .Select(storeDayGroup => new StoreDayRegistration
                    {
                        StoreId = storeDayGroup.Key.StoreId,
                        StoreCode = storeDayGroup.Key.StoreCode,
                        CompanyId = storeDayGroup.Key.CompanyId,
                        DocumentDate = storeDayGroup.Key.DocumentDate,
                        AccountantRegistrations = storeDayGroup.ToList(),
                        CreditSum = storeDayGroup.Sum(x => x.Credit),
                        DebitSum = storeDayGroup.Sum(x => x.Debit),
                    });

                LogHelper.LogInfo($"{accountantRegistrationsGroupedByStoreDay.Count()} new Store-Days (from AccountantRegistrations) to export, starting from {fromDate}");
                // Nothing to export; returns before the loop and the summary log.
                if (accountantRegistrationsGroupedByStoreDay.Count() == 0) { return; }

                var errorCount = 0;
                var storeDaysTotal = accountantRegistrationsGroupedByStoreDay.Count();
                var storeDayCount = 0;

                foreach (var storeDay in accountantRegistrationsGroupedByStoreDay)
                {
                    try
                    {
                        // Only company 1 is exported, and storeDayCount counts only those days; it
                        // becomes the progressive number in the file names.
                        if (storeDay.CompanyId != 1) { continue; }

                        storeDayCount++;

                        LogHelper.LogDebug($"[{storeDayCount}/{storeDaysTotal}] Day {storeDay.DocumentDate} Store {storeDay.StoreCode} Company {storeDay.CompanyId}");
                        // A day whose debit total differs from its credit total is counted as an
                        // error and skipped; other days continue.
                        if (storeDay.DebitSum != storeDay.CreditSum) { throw new Exception($"Unbalanced registration, debit={storeDay.DebitSum} credit={storeDay.CreditSum}"); }

                        // COR and INC are checked separately, so a day whose COR is already
                        // recorded can still get its INC file.
                        if (!IsDocumentExported("COR", storeDay.StoreId, "", storeDay.DocumentDate))
                        {
                            ExportCORRegistration(storeDay.AccountantRegistrations, storeDayCount);
                        }
                        if (!IsDocumentExported("INC", storeDay.StoreId, "", storeDay.DocumentDate))
                        {
                            ExportINCRegistration(storeDay.AccountantRegistrations, storeDayCount);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        LogHelper.LogError($"Error exporting Accountant registrations for Store {storeDay.StoreCode} Day {storeDay.DocumentDate}, skipping this day.", ex);
                        if (ex.InnerException != null)
                            LogHelper.LogError(ex.InnerException.Message);
                    }
                }

                LogHelper.LogInfo($"AccountantRegistrations export completed. {errorCount} days had errors.");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex.Message);
                if (ex.InnerException != null)
                    LogHelper.LogError(ex.InnerException.Message);
            }
        }

        /// <summary>
        /// One store day of accounting registrations with its totals; CreditSum and DebitSum must
        /// match before the day is exported.
        /// </summary>
        private class StoreDayRegistration
        {
            public int StoreId;
            public int CompanyId;
            public string StoreCode;
            public DateTime DocumentDate;
            public List<AccountantRegistration> AccountantRegistrations;
            public decimal CreditSum;
            public decimal DebitSum;
        }

        /// <summary>
        /// Calls AccountantRegisterFiscalDay with a start date 30 days back. For this call only,
        /// the global command timeout is raised to 900 seconds and then restored to its previous
        /// value when the procedure succeeds.
        /// </summary>
        private void RegisterFiscalDays()
        {
            var fromDate = DateTime.Now.AddDays(-30).Date;

            LogHelper.LogInfo("Generating Accountant Registrations from " + fromDate.ToShortDateString());

            // The timeout is a process-wide static, so other XPO SQL commands during the call also
            // see 900 seconds.
            var oldConnDefaultCommandTimeout = DevExpress.Xpo.DB.ConnectionProviderSql.GlobalDefaultCommandTimeout;
            DevExpress.Xpo.DB.ConnectionProviderSql.GlobalDefaultCommandTimeout = 900;

            unitOfWork.ExecuteSproc("AccountantRegisterFiscalDay", fromDate);

            DevExpress.Xpo.DB.ConnectionProviderSql.GlobalDefaultCommandTimeout = oldConnDefaultCommandTimeout;
        }

        /// <summary>
        /// Writes the COR file for one store day from its company 1 registrations of type E, G or
        /// V.
        /// </summary>
        private void ExportCORRegistration(List<AccountantRegistration> accountantRegistrations, int progressiveNumber)
        {
            CreateDirIfMissing(SapExportDir_COR);

            var registrationsToExport = accountantRegistrations.Where(x => x.CompanyId == 1 && (x.RegistrationType == 'E' || x.RegistrationType == 'G' || x.RegistrationType == 'V'));

            // Throwing here lets the caller log the day as an error and move on.
            if (!registrationsToExport.Any()) { throw new Exception("Could not find any accountant registration with RegistrationType E,V,G"); }

            // Row number 1 supplies the header's id, date, currency and store code, and the store
            // and date used to mark the export.
            var firstRow = registrationsToExport.FirstOrDefault(x => x.RowNumber == 1);
            if (firstRow == null) { throw new Exception("Could not find the accountant registration with RegistrationType E,V,G and RowNumber=1"); }

            var accountantRegistrationHeader = new SapAccountantRegistrationHeader
            {
                AccountantRegistrationId = firstRow.AccountantRegistrationId,
                DocumentDate = firstRow.DocumentDate,
                CurrencyId = firstRow.CurrencyId,
                StoreCode = firstRow.StoreCode,
                Rows = new List<SapAccountantRegistrationRow>(),

            };

            foreach (var registration in registrationsToExport)
            {
                accountantRegistrationHeader.Rows.Add(new SapAccountantRegistrationRow
                {
                    RowNumber = registration.RowNumber,
                    DebitCreditSign = registration.DebitCreditSign,
                    Debit = registration.Debit,
                    Credit = registration.Credit,
                    AccountantCode = registration.AccountantCode,
                    DocumentDate = registration.DocumentDate,
                    ValueVatExcluded = registration.ValueVatExcluded.Value,
                    Notes = registration.Notes,
                    StoreExternalCode = registration.StoreExternalCode,
                    VatCode = registration.CountryVatCode,
                    RegistrationType = registration.RegistrationType
                });
            }


            var fileContent = SerializeSapAccountRegistrationIntoEdiFormat(accountantRegistrationHeader, "COR");
            SaveCORFileToDisc(fileContent, progressiveNumber, firstRow.StoreCode);
            // Recorded with an empty document number and the document date, the same pair
            // IsDocumentExported checks for in the caller.
            MarkDocumentAsExported("COR", firstRow.StoreId, "", firstRow.DocumentDate, firstRow.InternalId.ToString());
        }

        /// <summary>
        /// Writes the INC file for one store day from registrations of type F or H; unlike COR, no
        /// company filter is applied here.
        /// </summary>
        private void ExportINCRegistration(List<AccountantRegistration> accountantRegistrations, int progressiveNumber)
        {
            CreateDirIfMissing(SapExportDir_INC);

            var registrationsToExport = accountantRegistrations.Where(x => x.RegistrationType == 'F' || x.RegistrationType == 'H');

            if (!registrationsToExport.Any()) { throw new Exception("Could not find any accountant registration with RegistrationType F, H"); }

            var firstRow = registrationsToExport.FirstOrDefault(x => x.RowNumber == 1);
            if (firstRow == null) { throw new Exception("Could not find the accountant registration with RegistrationType F, H and RowNumber=1"); }
            var accountantRegistrationHeader = new SapAccountantRegistrationHeader
            {
                AccountantRegistrationId = firstRow.AccountantRegistrationId,
                DocumentDate = firstRow.DocumentDate,
                CurrencyId = firstRow.CurrencyId,
                StoreCode = firstRow.StoreCode,
                Rows = new List<SapAccountantRegistrationRow>(),

            };

            foreach (var registration in registrationsToExport)
            {
                accountantRegistrationHeader.Rows.Add(new SapAccountantRegistrationRow
                {
                    RowNumber = registration.RowNumber,
                    DebitCreditSign = registration.DebitCreditSign,
                    Debit = registration.Debit,
                    Credit = registration.Credit,
                    AccountantCode = registration.AccountantCode,
                    DocumentDate = registration.DocumentDate,
                    ValueVatExcluded = registration.ValueVatExcluded.Value,
                    Notes = registration.Notes,
                    StoreExternalCode = registration.StoreExternalCode,
                    VatCode = registration.CountryVatCode,
                    RegistrationType = registration.RegistrationType
                });
            }

            var fileContent = SerializeSapAccountRegistrationIntoEdiFormat(accountantRegistrationHeader, "INC");
            SaveINCFileToDisc(fileContent, progressiveNumber, firstRow.StoreCode);
            // Recorded with an empty document number and the document date so the caller's INC
            // check finds it on the next run.
            MarkDocumentAsExported("INC", firstRow.StoreId, "", firstRow.DocumentDate, firstRow.InternalId.ToString());
        }

        /// <summary>
        /// Reads the MVRGQ file and adds one detail per line to the matching header; lines without
        /// a header are logged and skipped.
        /// </summary>
        private void CreateDeliveryDocumentDetailsFromMVRGQFile(string costsFilePath, List<DeliveryDocument> deliveryDocuments)
        {
            using var costsParser = new Microsoft.VisualBasic.FileIO.TextFieldParser(costsFilePath);
            costsParser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.FixedWidth;
            // Fields used: 0 destination store, 3 source store, 4 document number, 5 row number, 6
            // size, 7 quantity, 8 and 9 unit values, 10 barcode; -1 makes the last field take the
            // rest of the line.
            costsParser.FieldWidths = new int[] { 3, 4, 2, 3, 8, 5, 5, 8, 12, 12, 50, -1 };
            while (!costsParser.EndOfData)
            {
                var fields = costsParser.ReadFields();

                var documentNumber = fields[4];
                var destinationStoreCode = fields[0];
                var sourceStoreCode = fields[3];
                var deliveryDocumentHeader = deliveryDocuments.Where(x => x.DocumentNumber == documentNumber && x.DestinationStoreCode == destinationStoreCode && x.SourceStoreCode == sourceStoreCode).FirstOrDefault();

                if (deliveryDocumentHeader == null)
                {
                    LogHelper.LogError($"Cannot find document header with document number: '{documentNumber}' and source store: '{sourceStoreCode}'");
                    continue;
                }

                var deliveryDocumentRow = new DeliveryDocumentDetail();
                deliveryDocumentHeader.DeliveryDocumentDetails.Add(deliveryDocumentRow);

                var rowNumber = 0;
                // A value that does not parse leaves 0, since TryParse sets the out value to 0 on
                // failure.
                int.TryParse(fields[5], out rowNumber);
                deliveryDocumentRow.RowNumber = rowNumber;

                var qty = 0;
                int.TryParse(fields[7], out qty);
                // Integer division, so a file value of 3000 gives 3 and any remainder is dropped.
                deliveryDocumentRow.Quantity = qty / 1000;

                deliveryDocumentRow.SizeCode = fields[6].Trim();
                deliveryDocumentRow.Barcode = fields[10].Trim();

                var grossValue = Decimal.Zero;
                Decimal.TryParse(fields[8], out grossValue);
                // Values are read in hundredths. Example: "000000001250" gives 12.50.
                deliveryDocumentRow.GrossUnitValueVatExcluded = grossValue / 100;

                var netValue = Decimal.Zero;
                Decimal.TryParse(fields[9], out netValue);
                deliveryDocumentRow.NetUnitValueVatExcluded = netValue / 100;
            }
        }

        /// <summary>
        /// Reads the MVRIG file and copies product and color codes onto the existing details with
        /// the same row number; it adds no details.
        /// </summary>
        private void AddProductInfoFromMVRIGFile(string rowsFilePath, List<DeliveryDocument> deliveryDocuments)
        {
            using var rowsParser = new Microsoft.VisualBasic.FileIO.TextFieldParser(rowsFilePath);
            rowsParser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.FixedWidth;
            rowsParser.FieldWidths = new int[] { 3, 4, 2, 3, 8, 5, 1, 3, 20, 10, 4, 4, 12, 3, 5, 12, 12, 12, 8, 12, 10, 3, 4, 3, 8, 5, 2, 4, 5, 1, 10, -1 };
            while (!rowsParser.EndOfData)
            {
                var fields = rowsParser.ReadFields();

                string documentNumber = fields[4];
                string sourceStoreCode = fields[3];
                string destinationStoreCode = fields[0];
                var deliveryDocumentHeader = deliveryDocuments.Where(x => x.DocumentNumber == documentNumber && x.DestinationStoreCode == destinationStoreCode && x.SourceStoreCode == sourceStoreCode).FirstOrDefault();

                if (deliveryDocumentHeader == null)
                {
                    LogHelper.LogError($"Cannot find document header with document number '{documentNumber} from {sourceStoreCode}'");
                    continue;
                }

                var rowNumber = 0;
                int.TryParse(fields[5], out rowNumber);

                // Every detail with that row number gets the codes, and a row number with no
                // detail changes nothing.
                var deliveryLines = deliveryDocumentHeader.DeliveryDocumentDetails.Where(x => x.RowNumber == rowNumber);
                foreach (var d in deliveryLines)
                {
                    d.ProductCode = fields[8];
                    d.ColorCode = fields[9];
                }
            }
        }

        /// <summary>
        /// Reads the MVTES file and returns one document per line with an empty detail list to be
        /// filled by the row readers.
        /// </summary>
        private List<DeliveryDocument> CreateDeliveryDocumentsHeadersFromMVTESFile(string headersFilePath)
        {
            List<DeliveryDocument> deliveryDocuments = new List<DeliveryDocument>();
            using var headersParser = new Microsoft.VisualBasic.FileIO.TextFieldParser(headersFilePath);
            headersParser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.FixedWidth;
            headersParser.FieldWidths = new int[] { 3, 4, 2, 3, 8, 8, 10, 10, 1, 1, 8, 2, 5, 1, 4, 5, 12, 1, 3, 10, 10, 10, 8, 10, 3, 4, 2, 3, 8, 10, 5, 5, 5, 12, 4, 8, 4, 4, 4, 4, 4, 12, 1, 13, 6, 4, 2, 8, 1, 3, 8, 4, 10, 5, 3, 1, 1, 8, 1, 4, 14, 10, 1, 10, 1, 10 };
            while (!headersParser.EndOfData)
            {
                var fields = headersParser.ReadFields();
                var deliveryDocument = new DeliveryDocument();
                deliveryDocument.DeliveryDocumentDetails = new List<DeliveryDocumentDetail>();
                deliveryDocument.SourceStoreCode = fields[3];
                deliveryDocument.DocumentNumber = fields[4];
                deliveryDocument.ExternalId = fields[4];
                // ParseExact throws on a date not in yyyyMMdd form; nothing catches it here, so
                // Run logs it and the import stops.
                deliveryDocument.DocumentDate = deliveryDocument.CreateTime = DateTime.ParseExact(fields[5], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                deliveryDocument.DestinationStoreCode = fields[0];
                if (fields[6].Trim().Length > 0)
                {
                    deliveryDocument.CauseExternalId = "TAD-" + fields[6]; // DeliveryDocumentCause beginning with "TAD-"
                }

                var packageCount = 0;
                int.TryParse(fields[53], out packageCount);
                deliveryDocument.PackageCount = packageCount;

                var discount = Decimal.Zero;
                Decimal.TryParse(fields[30], out discount);
                // Example: "00012500" gives 1.25.
                deliveryDocument.Discount = discount / 100 / 100; // Sconto has 4 decimals, so we divide by 100 twice;

                var totalDocQty = Decimal.Zero;
                Decimal.TryParse(fields[29], out totalDocQty);
                // Read in thousandths. Example: "12000" gives 12.
                deliveryDocument.TotalDocumentQuantity = totalDocQty / 1000;

                deliveryDocument.CarrierExternalId = fields[52];

                deliveryDocuments.Add(deliveryDocument);
            }
            return deliveryDocuments;
        }

        /// <summary>
        /// Each line links a product code to an attribute kind (field 2) and an external id (field
        /// 3); lines for unknown products and kinds "02" and "08" change nothing.
        /// </summary>
        private void SetProductAttributesFromFile(string filePath, List<CreateUpdateProductDTO> apiProducts)
        {
            try
            {
                using Microsoft.VisualBasic.FileIO.TextFieldParser parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(filePath);
                parser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.FixedWidth;
                parser.FieldWidths = new int[] { 3, 20, 2, -1 };
                fileLineNumber = 0;
                while (!parser.EndOfData)
                {
                    fileLineNumber++;
                    string[] fields = parser.ReadFields();
                    // Field 1 is compared as read, without trimming, to the product code.
                    var product = apiProducts.Where(x => x.Code == fields[1]).FirstOrDefault();
                    if (product != null)
                    {
                        switch (fields[2])
                        {
                            case "01":
                                product.SeasonExternalId = fields[3];
                                break;
                            case "02":
                                break;
                            case "03":
                                product.ProducerLineExternalId = fields[3];
                                break;
                            case "04":
                                product.SubfamilyExternalId = fields[3];
                                break;
                            case "05":
                                product.ProductGroupExternalId = fields[3];
                                break;
                            case "06":
                                product.ProductTypeExternalId = fields[3];
                                break;
                            case "07":
                                product.ProductAttribute1ExternalId = fields[3];
                                break;
                            case "08":
                                break;
                            case "09":
                                product.ProductAttribute2ExternalId = fields[3];
                                break;
                            case "10":
                                product.ProductAttribute3ExternalId = fields[3];
                                break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failing line, then rethrows only the message, so the caller sees a new
                // exception without the original stack.
                LogHelper.LogError($"Error reading file line {fileLineNumber}.", ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Drops products that have no styles, a style with no barcode list, or a barcode that is
        /// null or empty, and logs a warning for each removal.
        /// </summary>
        private void RemoveProductsWithoutBarcode(List<CreateUpdateProductDTO> apiProducts)
        {
            try
            {
                //Get products without barcode
                var productWithNoBarcodes = new List<CreateUpdateProductDTO>();
                foreach (var prod in apiProducts)
                {
                    if (prod.Styles != null)
                    {
                        foreach (var style in prod.Styles)
                        {
                            if (style.Barcodes != null)
                            {
                                foreach (var barcode in style.Barcodes)
                                {
                                    if (string.IsNullOrEmpty(barcode.Barcode))
                                    {
                                        productWithNoBarcodes.Add(prod);
                                    }
                                }
                            }
                            else
                            {
                                productWithNoBarcodes.Add(prod);
                            }
                        }
                    }
                    else
                    {
                        productWithNoBarcodes.Add(prod);
                    }
                }
                //Remove products without barcode so it doesn't get imported 
                foreach (var product in productWithNoBarcodes)
                {
                    apiProducts.Remove(product);
                    LogHelper.LogError("Warning! The product " + product.Code + " does not have a barcode and will not be imported! ");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Keeps one price per product: the first line whose field 5 is "V" and whose price is not
        /// zero. A missing file returns an empty list.
        /// </summary>
        private List<Price> CreatePricesFromFile(string filePath)
        {
            try
            {
                var result = new List<Price>();

                if (!File.Exists(filePath))
                {
                    LogHelper.LogInfo("Prices file is missing. Skipped loading prices.");
                    return result;
                }

                using Microsoft.VisualBasic.FileIO.TextFieldParser parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(filePath);
                parser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.FixedWidth;
                parser.FieldWidths = new int[] { 3, 20, 8, 10, 5, 1, 4, 3, 8, 2, 12, -1 };


                fileLineNumber = 0;
                while (!parser.EndOfData)
                {
                    fileLineNumber++;
                    string[] fields = parser.ReadFields();

                    // Later lines for a product that already has a price are ignored, even if they
                    // also qualify.
                    if (result.Where(x => x.ProductCode == fields[1]).Count() == 0)
                    {
                        var unitPrice = Decimal.Zero;
                        Decimal.TryParse(fields[10], out unitPrice);

                        if (fields[5] == "V" && unitPrice != Decimal.Zero) //IDCAF-1088
                        {
                            var currentProductPrice = new Price { ProductCode = fields[1] };
                            // Read in hundredths. Example: "000000012345" gives 123.45.
                            currentProductPrice.UnitPrice = unitPrice / 100;
                            result.Add(currentProductPrice);
                        }
                    }

                }

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"Error reading file line {fileLineNumber}.", ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns one color per code, taking the name from the first line for that code; every
        /// color gets group "-".
        /// </summary>
        private List<Color> CreateColorsFromFile(string filePath)
        {
            try
            {
                var result = new List<Color>();

                using Microsoft.VisualBasic.FileIO.TextFieldParser parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(filePath);
                parser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.FixedWidth;
                parser.FieldWidths = new int[] { 3, 20, 10, 30, -1 };


                fileLineNumber = 0;
                while (!parser.EndOfData)
                {
                    fileLineNumber++;
                    string[] fields = parser.ReadFields();

                    if (result.Where(x => x.Code == fields[2]).Count() == 0)
                    {
                        var color = new Color { Code = fields[2], Name = fields[3], ColorGrupCode = "-" };
                        result.Add(color);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"Error reading file line {fileLineNumber}.", ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds one style per product/color/size with its barcode and attaches it to the product;
        /// a barcode seen on an earlier line is logged with both line numbers but still processed.
        /// </summary>
        private void CreateStylesAndBarcodesFromFile(string barcodesFilePath, List<CreateUpdateProductDTO> apiProducts)
        {
            var barcodes = new Dictionary<string, int>();
            try
            {
                using Microsoft.VisualBasic.FileIO.TextFieldParser barcodesParser = new Microsoft.VisualBasic.FileIO.TextFieldParser(barcodesFilePath);
                barcodesParser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.FixedWidth;
                barcodesParser.FieldWidths = new int[] { 3, 20, 10, 5, -1 };

                fileLineNumber = 0;
                while (!barcodesParser.EndOfData)
                {
                    fileLineNumber++;
                    string[] fields = barcodesParser.ReadFields();
                    string productCode = fields[1];
                    string barcode = fields[4];
                    if (barcodes.ContainsKey(barcode))
                    {
                        LogHelper.LogError($"The same barcode {barcode} is associated to multiple SKU's (product/color/size). Lines {fileLineNumber} and {barcodes[barcode]}");
                    }
                    else
                    {
                        barcodes.Add(barcode, fileLineNumber);
                    }

                    var product = apiProducts.Where(x => x.Code == productCode).FirstOrDefault();
                    // Every barcode line must name a product from the products file; one that
                    // doesn't aborts the import.
                    if (product == null) { throw new Exception("Product " + productCode + " not found in products list!"); }


                    var style = new Style
                    {
                        ExternalId = $"{productCode}|{fields[2]}|{fields[3]}",
                        SizeName = fields[3],
                        SizeClassExternalId = product.SizeClassExternalId,
                        ColorExternalId = fields[2],
                    };
                    // An empty color code becomes "000".
                    if (style.ColorExternalId == "") { style.ColorExternalId = "000"; }

                    if (style.Barcodes == null) { style.Barcodes = new List<StyleBarcode>(); }
                    if (style.Barcodes.FirstOrDefault(x => x.Barcode == fields[4]) == null)
                    {
                        style.Barcodes.Add(new StyleBarcode { Barcode = fields[4], IsDefault = true });
                    }

                    if (product.Styles == null) { product.Styles = new List<Style>(); }
                    // A later line for the same size, color and size class is not added, so its
                    // barcode is not kept.
                    if (product.Styles.Where(x => x.SizeName == style.SizeName && x.ColorExternalId == style.ColorExternalId && x.SizeClassExternalId == style.SizeClassExternalId).Count() == 0)
                    {
                        product.Styles.Add(style);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"Error reading file line {fileLineNumber}. {ex.Message}");
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Reads one product per line; when a code appears again, the earlier entry is removed and
        /// the later one is appended, so the last line wins.
        /// </summary>
        private List<CreateUpdateProductDTO> CreateProductsFromFile(string filePath)
        {
            try
            {
                var result = new List<CreateUpdateProductDTO>();

                using Microsoft.VisualBasic.FileIO.TextFieldParser parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(filePath);
                parser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.FixedWidth;
                parser.FieldWidths = new int[] { 3, 20, 50, 20, 50, 3, 10, 10, 60, 1, 1, 7, 1, 50, 4, -1 };


                fileLineNumber = 0;
                while (!parser.EndOfData)
                {
                    fileLineNumber++;
                    string[] fields = parser.ReadFields();
                    var apiProduct = CreateProductFromFileRow(fields);
                    var existing = result.FirstOrDefault(x => x.Code == apiProduct.Code);
                    if (existing != null) { result.Remove(existing); }
                    result.Add(apiProduct);
                }

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"Error reading file line {fileLineNumber}.", ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Maps the fixed-width fields by position; the other fields of the line are not used.
        /// </summary>
        private CreateUpdateProductDTO CreateProductFromFileRow(string[] fields)
        {
            return new CreateUpdateProductDTO()
            {
                Code = fields[1],
                ExternalId = fields[1],
                Name = fields[2],
                SupplierProductCodeExternalId = fields[3],
                SizeClassExternalId = fields[7],
                UnitOfMeasureExternalId = fields[14],
                CompositionExternalId = fields[8],
            };
        }

        /// <summary>
        /// Each line has a two-character kind and then code and name; after trimming, the first 10
        /// characters are the external id and the rest the name. Lines shorter than 10 characters
        /// after trimming are skipped.
        /// </summary>
        private List<IProductAttribute> CreateProductAttributesFromFile(string path)
        {
            try
            {
                using Microsoft.VisualBasic.FileIO.TextFieldParser parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(path);
                parser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.FixedWidth;
                parser.FieldWidths = new int[] { 2, -1 };
                fileLineNumber = 0;

                var attributeList = new List<IProductAttribute>();

                while (!parser.EndOfData)
                {
                    fileLineNumber++;
                    string[] fields = parser.ReadFields();
                    var codeAndName = fields[1].Trim();
                    if (codeAndName.Length >= 10)
                    {
                        // The factory builds the concrete attribute type from the two-character
                        // kind.
                        IProductAttribute productAttribute = ProductAttributeFactory.CreateProductAttribute(fields[0]);
                        productAttribute.ExternalId = codeAndName.Substring(0, 10).Trim();
                        productAttribute.Name = codeAndName.Substring(10).Trim();
                        if (productAttribute is ProducerLine producerLine)
                        {
                            // A producer line belongs to the producer whose external id is the first character of the line's external id
                            var producer = attributeList.Where(x => x is Producer).FirstOrDefault(x => x.ExternalId == producerLine.ExternalId.Substring(0, 1)) as Producer;
                            if (producer.ProducerLines == null) { producer.ProducerLines = new List<ProducerLine>(); }
                            producer.ProducerLines.Add(producerLine);
                        }
                        else if (productAttribute is ProductSubfamily productSubFamily)
                        {
                            // Subfamilies read from this file get the family id "-".
                            productSubFamily.ExternalFamilyId = "-";
                        }
                        attributeList.Add(productAttribute);
                    }
                }

                return attributeList;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"Error reading file line {fileLineNumber}.", ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sorts the attributes into one list per concrete type and saves each list with its own
        /// save method.
        /// </summary>
        public void SaveProductAttributesToDb(List<IProductAttribute> productAttributesList)
        {
            var fileSeasons = new List<Season>();
            var fileProducers = new List<Producer>();
            var fileProductSubFamily = new List<ProductSubfamily>();
            var fileProductGroup = new List<ProductGroup>();
            var fileProductType = new List<ProductType>();

            var fileProductAttribute0 = new List<ProductAttribute0>();
            var fileProductAttribute1 = new List<ProductAttribute1>();
            var fileProductAttribute2 = new List<ProductAttribute2>();
            var fileProductAttribute3 = new List<ProductAttribute3>();
            var fileProductAttribute4 = new List<ProductAttribute4>();
            var fileProductAttribute5 = new List<ProductAttribute5>();

            foreach (var attribute in productAttributesList)
            {
                // The checks are independent ifs, so an object matching more than one type is
                // added to each matching list.
                if (attribute is Season)
                {
                    fileSeasons.Add((Season)attribute);
                }
                if (attribute is Producer)
                {
                    fileProducers.Add((Producer)attribute);
                }
                if (attribute is ProductSubfamily)
                {
                    fileProductSubFamily.Add((ProductSubfamily)attribute);
                }
                if (attribute is ProductGroup)
                {
                    fileProductGroup.Add((ProductGroup)attribute);
                }
                if (attribute is ProductType)
                {
                    fileProductType.Add((ProductType)attribute);
                }
                if (attribute is ProductAttribute0)
                {
                    fileProductAttribute0.Add((ProductAttribute0)attribute);
                }
                if (attribute is ProductAttribute1)
                {
                    fileProductAttribute1.Add((ProductAttribute1)attribute);
                }
                if (attribute is ProductAttribute2)
                {
                    fileProductAttribute2.Add((ProductAttribute2)attribute);
                }
                if (attribute is ProductAttribute3)
                {
                    fileProductAttribute3.Add((ProductAttribute3)attribute);
                }
                if (attribute is ProductAttribute4)
                {
                    fileProductAttribute4.Add((ProductAttribute4)attribute);
                }
                if (attribute is ProductAttribute5)
                {
                    fileProductAttribute5.Add((ProductAttribute5)attribute);
                }

            }

            // Subfamilies are saved before the other kinds, and producers are saved together with
            // the lines attached to them while reading.
            SaveProductSubfamiliesInDb(fileProductSubFamily);
            SaveSeasonsInDb(fileSeasons);
            SaveProducerAndProducerLinesInDb(fileProducers);
            SaveProductGroupsInDb(fileProductGroup);
            SaveProductTypesInDb(fileProductType);
            SaveProductAttributes0InDb(fileProductAttribute0);
            SaveProductAttributes1InDb(fileProductAttribute1);
            SaveProductAttributes2InDb(fileProductAttribute2);
            SaveProductAttributes3InDb(fileProductAttribute3);
            SaveProductAttributes4InDb(fileProductAttribute4);
            SaveProductAttributes5(fileProductAttribute5);
        }
    }
}
