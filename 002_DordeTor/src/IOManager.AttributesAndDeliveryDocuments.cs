/*
 * Copies API model data into the XPO database through the shared unitOfWork and reads stock back
 * out. Product types and the seven attribute lists are upserted by matching each item's ExternalId
 * to a stored Code, with one commit per list. Prices are written to the default B2C price list,
 * one row and one commit at a time. Each delivery document is validated, then gets a header and
 * detail rows built from a resolved style, a commit, and certification by stored procedures. A
 * failure in one document reloads the session's changed objects so the next document starts clean.
 * Stock deltas are read by raw SQL into StyleStockRow and returned as StyleStock objects.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DordeTor.Models;
using IposCoreXPO.HQR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace DordeTor;

public partial class IOManager
{
    /// <summary>
    /// Loads every stored ProductTypes row into the collection and searches it in memory for each
    /// input. New objects are added to that same collection, so a repeated ExternalId later in the
    /// list finds the row just created and overwrites it. For example, two inputs with ExternalId
    /// "A" save one row carrying the second name. Stored types absent from the input are left
    /// untouched. An empty list still reaches CommitChanges, which then has nothing to write.
    /// </summary>
    public virtual void SaveProductTypesInDb(IList<ProductType> apiProductTypes)
    {
        XPCollection<ProductTypes> xpProductTypes = new XPCollection<ProductTypes>(unitOfWork);
        foreach (Models.ProductType apiProductType in apiProductTypes)
        {
            ProductTypes? xpProductType = xpProductTypes.FirstOrDefault(x => x.Code == apiProductType.ExternalId);
            if (xpProductType == null)
            {
                xpProductType = new ProductTypes(unitOfWork);
                xpProductTypes.Add(xpProductType);
            }
            
            xpProductType.Code = apiProductType.ExternalId;
            xpProductType.Name = apiProductType.Name;
        }

        unitOfWork.CommitChanges();
    }

    /// <summary>
    /// Same in-memory upsert as SaveProductTypesInDb, applied to ProductAttributes0. It also sets
    /// IsEnabled to true on every matched or created row, so a disabled attribute that reappears in
    /// the input is enabled again. Attributes absent from the input keep their current state.
    /// </summary>
    public virtual void SaveProductAttributes0InDb(IList<ProductAttribute0> apiProductAttributes0)
    {
        XPCollection<ProductAttributes0> xpProductAttributes = new XPCollection<ProductAttributes0>(unitOfWork);
        foreach (Models.ProductAttribute0 apiPa in apiProductAttributes0)
        {
            ProductAttributes0? xpPA = xpProductAttributes.FirstOrDefault(x => x.Code == apiPa.ExternalId);
            if (xpPA == null)
            {
                xpPA = new ProductAttributes0(unitOfWork);
                xpProductAttributes.Add(xpPA);
            }

            xpPA.Code = apiPa.ExternalId;
            xpPA.Name = apiPa.Name;

            xpPA.IsEnabled = true;
        }

        unitOfWork.CommitChanges();
    }

    /// <summary>
    /// Same upsert and re-enable as SaveProductAttributes0InDb, applied to ProductAttributes1.
    /// </summary>
    public virtual void SaveProductAttributes1InDb(IList<ProductAttribute1> apiProductAttributes1)
    {
        XPCollection<ProductAttributes1> xpProductAttributes = new XPCollection<ProductAttributes1>(unitOfWork);
        foreach (Models.ProductAttribute1 apiPa in apiProductAttributes1)
        {
            ProductAttributes1? xpPA = xpProductAttributes.FirstOrDefault(x => x.Code == apiPa.ExternalId);
            if (xpPA == null)
            {
                xpPA = new ProductAttributes1(unitOfWork);
                xpProductAttributes.Add(xpPA);
            }

            xpPA.Code = apiPa.ExternalId;
            xpPA.Name = apiPa.Name;

            xpPA.IsEnabled = true;
        }

        unitOfWork.CommitChanges();
    }

    /// <summary>
    /// Same upsert and re-enable as SaveProductAttributes0InDb, applied to ProductAttributes2.
    /// </summary>
    public virtual void SaveProductAttributes2InDb(IList<ProductAttribute2> apiProductAttributes2)
    {
        XPCollection<ProductAttributes2> xpProductAttributes = new XPCollection<ProductAttributes2>(unitOfWork);
        foreach (Models.ProductAttribute2 apiPa in apiProductAttributes2)
        {
            ProductAttributes2? xpPA = xpProductAttributes.FirstOrDefault(x => x.Code == apiPa.ExternalId);
            if (xpPA == null)
            {
                xpPA = new ProductAttributes2(unitOfWork);
                xpProductAttributes.Add(xpPA);
            }

            xpPA.Code = apiPa.ExternalId;
            xpPA.Name = apiPa.Name;

            xpPA.IsEnabled = true;
        }

        unitOfWork.CommitChanges();
    }

    /// <summary>
    /// Same upsert and re-enable as SaveProductAttributes0InDb, applied to ProductAttributes3.
    /// </summary>
    public virtual void SaveProductAttributes3InDb(IList<ProductAttribute3> apiProductAttributes3)
    {
        XPCollection<ProductAttributes3> xpProductAttributes = new XPCollection<ProductAttributes3>(unitOfWork);
        foreach (Models.ProductAttribute3 apiPa in apiProductAttributes3)
        {
            ProductAttributes3? xpPA = xpProductAttributes.FirstOrDefault(x => x.Code == apiPa.ExternalId);
            if (xpPA == null)
            {
                xpPA = new ProductAttributes3(unitOfWork);
                xpProductAttributes.Add(xpPA);
            }

            xpPA.Code = apiPa.ExternalId;
            xpPA.Name = apiPa.Name;

            xpPA.IsEnabled = true;
        }

        unitOfWork.CommitChanges();
    }

    /// <summary>
    /// Same upsert and re-enable as SaveProductAttributes0InDb, applied to ProductAttributes4.
    /// </summary>
    public virtual void SaveProductAttributes4InDb(IList<ProductAttribute4> apiProductAttributes4)
    {
        XPCollection<ProductAttributes4> xpProductAttributes = new XPCollection<ProductAttributes4>(unitOfWork);
        foreach (Models.ProductAttribute4 apiPa in apiProductAttributes4)
        {
            ProductAttributes4? xpPA = xpProductAttributes.FirstOrDefault(x => x.Code == apiPa.ExternalId);
            if (xpPA == null)
            {
                xpPA = new ProductAttributes4(unitOfWork);
                xpProductAttributes.Add(xpPA);
            }

            xpPA.Code = apiPa.ExternalId;
            xpPA.Name = apiPa.Name;

            xpPA.IsEnabled = true;
        }

        unitOfWork.CommitChanges();
    }

    /// <summary>
    /// Same upsert and re-enable as SaveProductAttributes0InDb, applied to ProductAttributes5.
    /// </summary>
    public virtual void SaveProductAttributes5(IList<ProductAttribute5> apiProductAttributes5)
    {
        XPCollection<ProductAttributes5> xpProductAttributes = new XPCollection<ProductAttributes5>(unitOfWork);
        foreach (Models.ProductAttribute5 apiPa in apiProductAttributes5)
        {
            ProductAttributes5? xpPA = xpProductAttributes.FirstOrDefault(x => x.Code == apiPa.ExternalId);
            if (xpPA == null)
            {
                xpPA = new ProductAttributes5(unitOfWork);
                xpProductAttributes.Add(xpPA);
            }

            xpPA.Code = apiPa.ExternalId;
            xpPA.Name = apiPa.Name;

            xpPA.IsEnabled = true;
        }

        unitOfWork.CommitChanges();
    }

    /// <summary>
    /// Same upsert and re-enable as SaveProductAttributes0InDb, applied to ProductAttributes6.
    /// </summary>
    public virtual void SaveProductAttributes6(IList<ProductAttribute6> apiProductAttributes6)
    {
        XPCollection<ProductAttributes6> xpProductAttributes = new XPCollection<ProductAttributes6>(unitOfWork);
        foreach (Models.ProductAttribute6 apiPa in apiProductAttributes6)
        {
            ProductAttributes6? xpPA = xpProductAttributes.FirstOrDefault(x => x.Code == apiPa.ExternalId);
            if (xpPA == null)
            {
                xpPA = new ProductAttributes6(unitOfWork);
                xpProductAttributes.Add(xpPA);
            }

            xpPA.Code = apiPa.ExternalId;
            xpPA.Name = apiPa.Name;

            xpPA.IsEnabled = true;
        }

        unitOfWork.CommitChanges();
    }

    /// <summary>
    /// Each price is looked up and committed on its own, so a bad row costs only that row: the
    /// exception is logged, changed objects are reloaded, and the loop goes on. Rows committed
    /// earlier stay saved. The counter drives console progress every 100 rows and on the last one,
    /// so 250 prices print at 100, 200 and 250.
    /// </summary>
    public void SavePricesInDb(List<Price> apiPrices)
    {
        int i = 0;

        LogHelper.LogInfo($"Starting saving {apiPrices.Count} prices in db");
        foreach (var apiPrice in apiPrices)
        {
            try
            {
                i++;
                if (i % 100 == 0 || i == apiPrices.Count) Console.WriteLine($"Processed {i} / {apiPrices.Count}");

                // Finds the product by its Code. When none exists, the error is logged and
                // RaiseEntityNotExists is called, and any exception from here on lands in the
                // catch below.
                Products? product = unitOfWork.FindObject<Products>(CriteriaOperator.Parse("Code=?",
                    apiPrice.ProductCode));
                if (product == null)
                {
                    LogHelper.LogError("ProductCode not found: " + apiPrice.ProductCode);
                    RaiseEntityNotExists("Product", apiPrice.ProductCode);
                }

                // Keys the detail on the default B2C price list and the product, so a product
                // already priced in that list has its row updated rather than given a new one.
                PriceListsDetails? priceListDetail = unitOfWork.FindObject<PriceListsDetails>(
                    CriteriaOperator.Parse(
                        "PriceListId.PriceListId=? AND ProductId = ?", defaultB2CPriceList.PriceListId,
                        product.ProductId));
                if (priceListDetail == null)
                {
                    priceListDetail = new PriceListsDetails(unitOfWork)
                    {
                        PriceListId = defaultB2CPriceList,
                        ProductId = product
                    };
                }

                // A missing UnitPrice stores 1, so the row never stays without a price.
                if (apiPrice.UnitPrice.HasValue)
                {
                    priceListDetail.Price = apiPrice.UnitPrice.Value;
                }
                else
                {
                    priceListDetail.Price = 1m;
                }

                unitOfWork.CommitChanges();
            }
            catch (Exception ex)
            {
                LogHelper.LogError("Erorr saving price: " + ex.Message);
                // Discards the failed row so the next price's commit does not carry it again.
                unitOfWork.ReloadChangedObjects();
            }
        }

        LogHelper.LogInfo($"Finished saving {apiPrices.Count} prices in db");
    }

    /// <summary>
    /// Documents are processed one by one in list order, and a failed validation only logs its
    /// message. CreateDocumentHeader runs outside the try, so an exception there leaves this method
    /// and stops the remaining documents. Failures in the detail rows, the commit or certification
    /// are logged, and changed objects are reloaded before the next document.
    /// </summary>
    public virtual void SaveDeliveryDocumentsInDb(List<DeliveryDocument> deliveryDocumentsDTO)
    {
        foreach (DeliveryDocument apiDDT in deliveryDocumentsDTO)
        {
            LogHelper.LogInfo($"Saving Delivery Document: {apiDDT.DocumentNumber} Date: {apiDDT.CreateTime.Date.ToString("dd/MM/yyyy")}. Source: {apiDDT.SourceStoreCode} Destination: {apiDDT.DestinationStoreCode}");
            var validationResult = ValidateDeliveryDocument(apiDDT);
            if (validationResult.IsDocumentValid == false)
            {
                LogHelper.LogError(validationResult.ValidationMessage);
            }
            else
            {
                DeliveryDocuments deliveryDocument = CreateDocumentHeader(apiDDT, validationResult.SourceStore, validationResult.DestinationStore);
                try
                {
                    CreateDeliveryDocumentDetails(apiDDT, validationResult.SourceStore, deliveryDocument);
                    // The commit comes first so the header and rows exist in the database when the
                    // stored procedures run on the document id. If certification then throws, the
                    // committed document stays. A later import of the same document is then
                    // rejected by ValidateDeliveryDocument as already existing.
                    unitOfWork.CommitChanges();
                    CertifyDeliveryDocument(deliveryDocument);
                }
                catch (Exception ex)
                {
                    LogHelper.LogError("Skipping document number: " + apiDDT.DocumentNumber + "." + ex.Message);
                    unitOfWork.ReloadChangedObjects();
                }
            }
        }
    }

    /// <summary>
    /// Runs the certification procedure with the document's id, number and CreateTime passed as
    /// explicit inputs. When the destination store's company id is not 1, a second procedure also
    /// runs, reusing the same id parameter object.
    /// </summary>
    private void CertifyDeliveryDocument(DeliveryDocuments deliveryDocument)
    {
        SprocParameter deliveryDocumentIdParam = new SprocParameter()
        {
            ParameterName = "@DeliveryDocumentId",
            DbType = DBColumnType.Guid,
            Direction = SprocParameterDirection.Input,
            Value = deliveryDocument.DeliveryDocumentId
        };
        SprocParameter explicitDocumentNumberParam = new SprocParameter()
        {
            ParameterName = "@ExplicitDocumentNumber",
            DbType = DBColumnType.String,
            Direction = SprocParameterDirection.Input,
            Value = deliveryDocument.DocumentNumber
        };
        SprocParameter explicitDocumentDateParam = new SprocParameter()
        {
            ParameterName = "@ExplicitDocumentDate",
            DbType = DBColumnType.DateTime,
            Direction = SprocParameterDirection.Input,
            Value = deliveryDocument.CreateTime
        };
        unitOfWork.ExecuteSprocParametrized("DeliveryDocumentsCertify_1_13", deliveryDocumentIdParam, explicitDocumentNumberParam, explicitDocumentDateParam);
        if (deliveryDocument.DestinationStoreId.CompanyId.CompanyId != 1)
        {
            unitOfWork.ExecuteSprocParametrized("DeliveryDocumentsCreateFictiveSupplierPurchaseMovements", deliveryDocumentIdParam);
        }
    }

    /// <summary>
    /// For each DTO detail, resolves the style first. When the default ACQ price list has a price
    /// for that style's product, that price overwrites both the net and gross unit values on the
    /// DTO before the row is built; otherwise the DTO's own values are kept. Any exception here
    /// ends the loop and reaches the caller's catch, so the whole document is skipped.
    /// </summary>
    private void CreateDeliveryDocumentDetails(DeliveryDocument ddt, Stores sourceStore, DeliveryDocuments deliveryDocument)
    {
        foreach(var apiDDTDetail in ddt.DeliveryDocumentDetails)
        {
            Styles style = GetStyle(apiDDTDetail.Barcode, apiDDTDetail.ProductCode, apiDDTDetail.ColorCode, apiDDTDetail.SizeCode);
            PriceListsDetails ACQPriceListDetail = unitOfWork.FindObject<PriceListsDetails>(
                CriteriaOperator.Parse("PriceListId = ? AND ProductId.Code = ?", defaultACQPriceList, style.ProductId.Code)
            );
            if (ACQPriceListDetail != null)
            {
                apiDDTDetail.NetUnitValueVatExcluded = ACQPriceListDetail.Price;
                apiDDTDetail.GrossUnitValueVatExcluded = ACQPriceListDetail.Price;
            }

            CreateDeliveryDocumentDetail(sourceStore, deliveryDocument, apiDDTDetail, style);
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: source store exists, source is a
    /// warehouse, destination store exists, and the document was not imported before. Each failure
    /// throws, and the catch turns the message into ValidationMessage with IsDocumentValid false,
    /// so nothing escapes to the caller. The stores are filled only on success and are reused by
    /// the caller.
    /// </summary>
    protected DeliveryDocumentValidationResult ValidateDeliveryDocument(DeliveryDocument ddt)
    {
        DeliveryDocumentValidationResult result = new DeliveryDocumentValidationResult();
        try
        {
            Stores sourceStore = unitOfWork.FindObject<Stores>(CriteriaOperator.Parse("Code=?", ddt.SourceStoreCode));
            if (sourceStore == null)
            {
                throw new Exception("IMPORT DDT: SourceStore: " + ddt.SourceStoreCode + " non present in IPOS");
            }
            if (sourceStore.IsWarehouse == false)
            {
                throw new Exception($"IMPORT DDT: Source Store: {sourceStore} is not a Warehouse. Skip this document");
            }

            Stores destinationStore = unitOfWork.FindObject<Stores>(CriteriaOperator.Parse("Code=?", ddt.DestinationStoreCode));
            if (destinationStore == null)
            {
                throw new Exception("IMPORT DDT: DestinationStore: " + ddt.DestinationStoreCode + " non present in IPOS");
            }
            DeliveryDocuments? deliveryDocument;
            // With an ExternalId, the duplicate check matches on it alone, whatever the stores.
            // Without one, it matches the store pair plus an ExternalCode equal to the document
            // number.
            if (ddt.ExternalId != null)
            {
                deliveryDocument = unitOfWork.FindObject<DeliveryDocuments>(CriteriaOperator.Parse("ExternalCode=?", ddt.ExternalId));
            }
            else
            {
                deliveryDocument = unitOfWork.FindObject<DeliveryDocuments>(CriteriaOperator.Parse("StoreId = ? AND DestinationStoreId = ? and ExternalCode = ?", sourceStore.StoreId, destinationStore.StoreId, ddt.DocumentNumber));
            }
            if (deliveryDocument != null)
            {
                throw new Exception($"Skipping document number: {deliveryDocument.ExternalCode}. Document number: {deliveryDocument.ExternalCode}, Id: {deliveryDocument.DeliveryDocumentId} already exists in IPOS!");
            }

            result.SourceStore = sourceStore;
            result.DestinationStore = destinationStore;
            result.IsDocumentValid = true;
        }
        catch (Exception ex)
        {
            result.IsDocumentValid = false;
            result.ValidationMessage = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Builds one detail row in the session without committing. The VAT is the CountryVats entry
    /// for the product's VatId in the source store company's country. If no entry is found, the
    /// exception makes SaveDeliveryDocumentsInDb skip the whole document.
    /// </summary>
    private void CreateDeliveryDocumentDetail(Stores sourceStore, DeliveryDocuments deliveryDocument, DeliveryDocumentDetail apiDDTDetail, Styles style)
    {
        // Loads all CountryVats for the in-memory search further down. This happens before the
        // null check on the document.
        XPCollection<CountryVats> countryVats = new XPCollection<CountryVats>(unitOfWork);

        if (deliveryDocument == null)
        {
            return;
        }

        DeliveryDocumentDetails ddtDetail = new DeliveryDocumentDetails(unitOfWork)
        {
            DeliveryDocumentId = deliveryDocument,
            DeliveryDocumentDetailsId = apiDDTDetail.ExternalId,
            StyleId = style
        };
        // A missing quantity becomes 0 for both Quantity and WorkRevealedQuantity, so the row is
        // still created.
        if (apiDDTDetail.Quantity.HasValue)
        {
            ddtDetail.Quantity = apiDDTDetail.Quantity.Value;
            ddtDetail.WorkRevealedQuantity = apiDDTDetail.Quantity.Value;
        }
        else
        {
            ddtDetail.Quantity = decimal.Zero;
            ddtDetail.WorkRevealedQuantity = decimal.Zero;
        }

        if (apiDDTDetail.RowNumber != null)
        {
            ddtDetail.RowId = apiDDTDetail.RowNumber.Value;
        }

        if (apiDDTDetail.SeasonCode != null)
        {
            // An unknown season code leaves SeasonId null instead of failing the row.
            Seasons? season = unitOfWork.FindObject<Seasons>(CriteriaOperator.Parse("Code=?", apiDDTDetail.SeasonCode));
            ddtDetail.SeasonId = season?.SeasonId;
        }

        CountryVats? vat = countryVats.FirstOrDefault(x => (x.VatId == style.ProductId.VatId && x.CountryId == sourceStore.CompanyId.CountryId));
        if (vat == null)
        {
            throw new Exception("Cannot find country vat for country " + sourceStore.CompanyId.CountryId.Name + " and VatId " + style.ProductId.VatId.Name);
        }
        // Rate is a percentage, so a rate of 22 gives 0.22.
        decimal VATRate = Convert.ToDecimal(vat.Rate) / 100m;

        // The gross value and price are filled only for destination companies whose id is not 1;
        // for company 1 they stay unset. Price is the net value plus VAT, rounded to two places.
        // For example, net 9.99 at 0.22 gives 12.1878, which becomes 12.19; Math.Round rounds
        // exact midpoints to even here. If either DTO value is null, .Value throws and the
        // document is skipped.
        if (ddtDetail.DeliveryDocumentId.DestinationStoreId.CompanyId.CompanyId != 1)
        {
            ddtDetail.GrossUnitValueVatExcluded = apiDDTDetail.GrossUnitValueVatExcluded.Value;
            ddtDetail.Price = Math.Round(apiDDTDetail.NetUnitValueVatExcluded.Value * (1m + VATRate), 2); 
        }
    }

    /// <summary>
    /// Builds the header in the session without committing. The cause comes from CauseExternalId;
    /// when that matches nothing, a fixed cause is used, key 8 when the destination company id is 1
    /// and key 4 otherwise. The fallback is loaded even when the external cause is found. CarrierId
    /// stays null when no carrier has the given code.
    /// </summary>
    private DeliveryDocuments CreateDocumentHeader(DeliveryDocument ddt, Stores sourceStore, Stores destStore)
    {
        Causes fallbackCause = destStore.CompanyId.CompanyId == 1
            ? unitOfWork.GetObjectByKey<Causes>(8)
            : unitOfWork.GetObjectByKey<Causes>(4);
        Causes cause = unitOfWork.FindObject<Causes>(CriteriaOperator.Parse("ExternalCode = ?", ddt.CauseExternalId));
        if (cause == null)
        {
            cause = fallbackCause;
        }


        DeliveryDocuments deliveryDocument = new DeliveryDocuments(unitOfWork)
        {
            DeliveryDocumentId = Guid.NewGuid(),
            CertifyTime = null,
            // Without an external id the document number is kept as the external code, the key
            // ValidateDeliveryDocument looks for to reject a second import.
            ExternalCode = ddt.ExternalId ?? ddt.DocumentNumber,
            StoreId = sourceStore,
            DestinationStoreId = destStore,
            DocumentTypeId = 1,
            CauseId = cause,
            PackageCount = ddt.PackageCount,
            CreateTime = ddt.DocumentDate,
            Discount = ddt.Discount,
            DepartDate = DateTime.Now,
            Notes = ddt.Notes,
            CarrierId = unitOfWork.FindObject<Carriers>(CriteriaOperator.Parse("Code=?", ddt.CarrierExternalId))
        };

        // DocumentNumber is set only when the DTO number parses as an integer. For example, "0042"
        // gives 42, while "A-42" leaves the number unassigned here.
        if (int.TryParse(ddt.DocumentNumber, out int documentNumber))
        {
            deliveryDocument.DocumentNumber = documentNumber;
        }
        return deliveryDocument;
    }

    /// <summary>
    /// Resolves the style for a detail row in up to three steps. It tries the barcode first, then
    /// product plus size and color, then the product's default size and color with the product's
    /// first style as a last fallback. Unknown product, size or color codes go to
    /// RaiseEntityNotExists. If nothing is found at the end, the method throws.
    /// </summary>
    private Styles GetStyle(string barcode, string productCode, string colorCode, string sizeCode)
    {
        // Search for Barcode
        Styles? style = null;
        if (barcode != null)
        {
            style = unitOfWork.FindObject<StyleBarcodes>(CriteriaOperator.Parse("Barcode=?", barcode))?.StyleId;
        }
        

        // Search by ( Product, Color, Size )
        if (style == null)
        {
            Products? product = unitOfWork.FindObject<Products>(CriteriaOperator.Parse("Code=?", productCode));
            if (product == null) RaiseEntityNotExists("Product", productCode);

            // The exact lookup needs both codes; if only one is given, it is ignored and the
            // default size and color are used.
            if (colorCode != null && sizeCode != null)
            {
                Sizes? size = unitOfWork.FindObject<Sizes>(CriteriaOperator.Parse("Code=?", sizeCode));
                if (size == null) RaiseEntityNotExists("Size", sizeCode);

                Colors? color = unitOfWork.FindObject<Colors>(CriteriaOperator.Parse("Code=?", colorCode));
                if (color == null) RaiseEntityNotExists("Color", colorCode);
                style = unitOfWork.FindObject<Styles>(CriteriaOperator.Parse("ProductId = ? AND SizeId = ? AND ColorId = ?", product.ProductId, size.SizeId, color.ColorId));
            }
            else
            {
                style = unitOfWork.FindObject<Styles>(CriteriaOperator.Parse("ProductId = ? AND SizeId = ? AND ColorId = ?", product.ProductId, defaultSize, defaultColor));
                // A product with no styles at all leaves style null, which fails below.
                if (style == null) style = product.StylesCollection.FirstOrDefault();
            }

            if (style == null)
                throw new Exception($"No exportData found for this row: Product: {productCode} Color: {colorCode}, Size: {sizeCode}.");
        }
        
        return style;
    }

    public async Task<List<StyleStock>> GetStyleStocks(int storeId, DateTime modifiedAfter) 
    {
        // Only rows of the current calendar year changed after modifiedAfter are returned, so callers pass
        // the last sync time to get a delta.
        string query = @"select 
	                StyleId, 
	                StoreId, 
	                AvailableStockQuantity
                from StyleStockView 
                WHERE 
	                1=1
	                AND Year = YEAR(GETDATE())
	                AND StoreId = @p0
	                AND ModifyTime > @p1";

        // The three columns fill StyleStockRow's fields by position (StyleStock has StoreCode third).
        var stocks = await unitOfWork.GetObjectsFromQueryAsync<StyleStockRow>(query, new object[] { storeId, modifiedAfter });
        
        return stocks.Select(s => new StyleStock(unitOfWork) { StyleId = s.StyleId, StoreId = s.StoreId, AvailableStockQuantity = s.AvailableStockQuantity }).ToList();
    }

    /// <summary>
    /// Shape for the raw query rows only; NonPersistent keeps it from being mapped to a table of
    /// its own. Its fields must stay in the select list's order.
    /// </summary>
    [NonPersistent]
    public class StyleStockRow : XPLiteObject
    {
        public int StyleId;
        public int StoreId;
        public decimal AvailableStockQuantity;

        /// <summary>
        /// XPLiteObject requires this session constructor so the query API can create row objects.
        /// </summary>
        public StyleStockRow(Session session) : base(session)
        {
        }
    }
}
