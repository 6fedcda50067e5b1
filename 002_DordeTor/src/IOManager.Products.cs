/*
 * Synchronises product master data between the API model objects and the HQR tables through the
 * shared XPO unitOfWork. GetPurchaseOrders reads purchase orders out into API models. The other
 * methods write incoming colours, units of measure, seasons, product groups and products into HQR.
 * The Save… methods match each incoming item on its code, create it when missing and commit once
 * at the end. CreateOrUpdateProduct resolves references through lookup collections and default
 * objects held on the class, and leaves its changes pending in unitOfWork without committing.
 * GenerateProductId and GetNextProgressiveAndIncrement call stored procedures through that same
 * unitOfWork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DordeTor.Models;
using IposCoreXPO.HQR;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Data;
using DevExpress.Xpo;
using NLog;
using HQR = IposCoreXPO.HQR;
using Vat = IposCoreXPO.HQR.Vats;
using System.Data.Common;

namespace DordeTor {
public partial class IOManager {
    
    


	#region PurchaseOrder - Get


	/// <summary>
	/// Returns orders whose ModifyTime lies from updateAfter (included) up to updateBefore (left
	/// out), so consecutive windows should share their boundary value.
	/// </summary>
	public List<PurchaseOrder> GetPurchaseOrders(DateTime updateAfter, DateTime updateBefore)
	{
	    List<PurchaseOrder> purchaseOrders = new List<PurchaseOrder>();

	    // The window is evaluated by the query, so only orders changed inside it are loaded. An
	    // empty window, where updateAfter >= updateBefore, returns an empty list.
	    foreach (HQR.PurchaseOrders hqrPurchaseOrder in new XPQuery<HQR.PurchaseOrders>(unitOfWork)
				 .Where(x => x.ModifyTime >= updateAfter && x.ModifyTime < updateBefore))
	    {


		// DeliveryStartDate is nullable, and .Value throws InvalidOperationException for an order
		// without one, which aborts the whole call. CreateTime, by contrast, is copied
		// unconditionally.
		PurchaseOrder purchaseOrder = new PurchaseOrder()
		{
		    PurchaseOrderID = hqrPurchaseOrder.PurchaseOrderGuid,
		    OrderDate = hqrPurchaseOrder.DeliveryStartDate.Value,
		    CreateDate = hqrPurchaseOrder.CreateTime,
		    OrderNumber = hqrPurchaseOrder.PurchaseOrderId,
		    SupplierCode = hqrPurchaseOrder.SupplierId.Code,
		    PurchaseOrdersRows = new List<PurchaseOrderRows>()
		};
			 
		// Each order line becomes one row. Quantity and product code come from the line, and the
		// line's own key serves as the row index.
		foreach (HQR.PurchaseOrderProducts line in hqrPurchaseOrder.PurchaseOrderProductsCollection)
		{
		    PurchaseOrderRows row = new PurchaseOrderRows()
		    {
				Quantity = line.Quantity,
				RowIndex = line.PurchaseOrderProductId,
				ProductCode = line.ProductId.Code
		    };
				 
		    // FindObject returns a single style of the line's product, so a product with several
		    // styles contributes only one of them. A product with no style keeps the line's code
		    // and gets no barcode.
		    HQR.Styles style = unitOfWork.FindObject<HQR.Styles>(CriteriaOperator.Parse("ProductId=?",line.ProductId.ProductId));
		    if(style != null)
		    {
				// The style belongs to the same product the criteria matched on, so this normally
				// restates the code already set from the line.
				row.ProductCode = style.ProductId.Code;
				// Only one barcode of that style is taken, even when the style has several.
				// Row.Barcode stays unset when none exists.
				HQR.StyleBarcodes barcode = unitOfWork.FindObject<HQR.StyleBarcodes>(CriteriaOperator.Parse("StyleId=?",style.StyleId));
				if(barcode != null)
				{
					row.Barcode = barcode.Barcode;
				}
		    }
			purchaseOrder.PurchaseOrdersRows.Add(row);
		}
		// Orders are added after all their rows are built. An order with no lines is still
		// returned, with an empty row list.
		purchaseOrders.Add(purchaseOrder);
	    }
	    return purchaseOrders;
	}


	#endregion
	
	
	#region Color
       
        public virtual void SaveColorsInDB(IList<Color> apiColors)
        {
            // Loads every existing colour once. Each incoming colour is then matched in memory
            // rather than with a query per item.
            var colors = new XPCollection<HQR.Colors>(unitOfWork);

            foreach (var apiColor in apiColors)
            {
	            // Matching is on Code, an exact, case-sensitive string comparison in memory.
	            var hqrColor = colors.FirstOrDefault(x => x.Code == apiColor.Code);
				
				if(hqrColor == null)
				{
					hqrColor = new HQR.Colors(unitOfWork);
					// Adding the new colour to the collection means a later item in the same batch
					// with the same code finds and updates it, instead of creating a duplicate.
					colors.Add(hqrColor);
				}
			
	            hqrColor.Code = apiColor.Code;
	            hqrColor.Name = apiColor.Name;

	            // An unknown or empty group code makes FindObject return null, so the colour's
	            // group link is cleared rather than kept.
	            hqrColor.ColorGroupId = unitOfWork.FindObject<HQR.ColorGroups>(CriteriaOperator.Parse("Code = ?", apiColor.ColorGrupCode));
            }

            // Commits once after the loop, so every colour in the batch is written by this single
            // commit.
            unitOfWork.CommitChanges();
        }

		
		
		#endregion
		
		#region Product

		 /// <summary>
		 /// Resolves each optional reference by its external code, then creates or updates the
		 /// product found by ExternalCode. Next it writes its styles, barcodes and purchase price.
		 /// Nothing here commits, so the changes stay in unitOfWork until a caller commits it.
		 /// </summary>
		 private void CreateOrUpdateProduct(CreateUpdateProductDTO apiProduct)
        {
            HQR.ProductSubfamilies subfamily = null;
            // A null or empty external id skips the lookup and leaves the variable null, which
            // later means "keep the product's current value".
            if (!string.IsNullOrEmpty(apiProduct.SubfamilyExternalId))
            {
                // A non-empty id with no match is reported through RaiseEntityNotExists. If that
                // returns, the variable stays null and this reference on the product is left
                // unchanged.
                subfamily = productSubfamilies.FirstOrDefault(x => x.Code == apiProduct.SubfamilyExternalId);

                if (subfamily == null)
                {
                    RaiseEntityNotExists("Subfamily", apiProduct.SubfamilyExternalId);
                }
            }
            
            HQR.Vats vat = null;
            if (!string.IsNullOrEmpty(apiProduct.VatExternalId))
            {
                // VAT is the only reference matched on ExternalCode; every other lookup in this
                // method compares against Code.
                vat = vats.FirstOrDefault(x => x.ExternalCode == apiProduct.VatExternalId);
                
                if (vat == null)
                {
                    RaiseEntityNotExists("Vats", apiProduct.VatExternalId);
                }
            }
            
            HQR.SizeClasses sizeClass = null;
            if (!string.IsNullOrEmpty(apiProduct.SizeClassExternalId))
            {
                sizeClass = sizeClasses.FirstOrDefault(x => x.Code == apiProduct.SizeClassExternalId);
                
                if (sizeClass == null)
                {
                    RaiseEntityNotExists("SizeClass", apiProduct.SizeClassExternalId);
                }
            }
            
            HQR.Seasons season = null;
            if (!string.IsNullOrEmpty(apiProduct.SeasonExternalId))
            {
                season = seasons.FirstOrDefault(x => x.Code == apiProduct.SeasonExternalId);
                
                if (season == null)
                {
                    RaiseEntityNotExists("Season", apiProduct.SeasonExternalId);
                }
            }

            HQR.ProducerLines producerLine = null;
            if (!string.IsNullOrEmpty(apiProduct.ProducerLineExternalId))
            {
                producerLine = producerLines.FirstOrDefault(x => x.Code == apiProduct.ProducerLineExternalId);
                
                if (producerLine == null)
                {
                    RaiseEntityNotExists("Producer Line", apiProduct.ProducerLineExternalId);
                }
            }
            
            HQR.UnitsOfMeasure unitOfMeasure = null;
            if (!string.IsNullOrEmpty(apiProduct.UnitOfMeasureExternalId))
            {
                unitOfMeasure = unitsOfMeasures.FirstOrDefault(x => x.Code == apiProduct.UnitOfMeasureExternalId);
                
                if (unitOfMeasure == null)
                {
                    RaiseEntityNotExists("Unit of Measure", apiProduct.UnitOfMeasureExternalId);
                }
            }
            
           

            HQR.ProductTypes productType = null;
            if (!string.IsNullOrEmpty(apiProduct.ProductTypeExternalId))
            {
                productType = productTypes.FirstOrDefault(x => x.Code == apiProduct.ProductTypeExternalId);

                if (productType == null)
                {
                    RaiseEntityNotExists("Product Type", apiProduct.ProductTypeExternalId);
                }
            }
            
            HQR.ProductGroups productGroup = null;
            if (!string.IsNullOrEmpty(apiProduct.ProductGroupExternalId))
            {
                productGroup = productGroups.FirstOrDefault(x => x.Code == apiProduct.ProductGroupExternalId);

                if (productGroup == null)
                {
                    RaiseEntityNotExists("Product Group", apiProduct.ProductGroupExternalId);
                }
            }

            // The nine attribute lookups follow the same pattern, each against its own collection
            // and each written to the matching AttributeNId further down.
            HQR.ProductAttributes1 productAttribute1 = null;
		    if (!string.IsNullOrEmpty(apiProduct.ProductAttribute1ExternalId))
		    {
			    productAttribute1 = productAttributes1.FirstOrDefault(x => x.Code ==  apiProduct.ProductAttribute1ExternalId);
			    if (productAttribute1 == null)
			    {
				    RaiseEntityNotExists("ProductAttributes1", apiProduct.ProductAttribute1ExternalId);
			    }
		    }
		    
		    HQR.ProductAttributes2 productAttribute2 = null;
		    if (!string.IsNullOrEmpty(apiProduct.ProductAttribute2ExternalId))
		    {
			    productAttribute2 = productAttributes2.FirstOrDefault(x => x.Code ==  apiProduct.ProductAttribute2ExternalId);
			    if (productAttribute2 == null)
			    {
				    RaiseEntityNotExists("ProductAttributes2", apiProduct.ProductAttribute2ExternalId);
			    }
		    }
		    
		    HQR.ProductAttributes3 productAttribute3 = null;
		    if (!string.IsNullOrEmpty(apiProduct.ProductAttribute3ExternalId))
		    {
			    productAttribute3 = productAttributes3.FirstOrDefault(x => x.Code ==  apiProduct.ProductAttribute3ExternalId);
			    if (productAttribute3 == null)
			    {
				    RaiseEntityNotExists("ProductAttributes3", apiProduct.ProductAttribute3ExternalId);
			    }
		    }
		    
		    HQR.ProductAttributes4 productAttribute4 = null;
		    if (!string.IsNullOrEmpty(apiProduct.ProductAttribute4ExternalId))
		    {
			    productAttribute4 = productAttributes4.FirstOrDefault(x => x.Code ==  apiProduct.ProductAttribute4ExternalId);
			    if (productAttribute4 == null)
			    {
				    RaiseEntityNotExists("ProductAttributes4", apiProduct.ProductAttribute4ExternalId);
			    }
		    }
		    
		    HQR.ProductAttributes5 productAttribute5 = null;
		    if (!string.IsNullOrEmpty(apiProduct.ProductAttribute5ExternalId))
		    {
			    productAttribute5 = productAttributes5.FirstOrDefault(x => x.Code ==  apiProduct.ProductAttribute5ExternalId);
			    if (productAttribute5 == null)
			    {
				    RaiseEntityNotExists("ProductAttributes5", apiProduct.ProductAttribute5ExternalId);
			    }
		    }
		    
		    HQR.ProductAttributes6 productAttribute6 = null;
		    if (!string.IsNullOrEmpty(apiProduct.ProductAttribute6ExternalId))
		    {
			     productAttribute6 = productAttributes6.FirstOrDefault(x => x.Code ==  apiProduct.ProductAttribute6ExternalId);
			    if (productAttribute6 == null)
			    {
				    RaiseEntityNotExists("ProductAttributes6", apiProduct.ProductAttribute6ExternalId);
			    }
		    }
		    
		    HQR.ProductAttributes7 productAttribute7 = null;
		    if (!string.IsNullOrEmpty(apiProduct.ProductAttribute7ExternalId))
		    {
			    productAttribute7 = productAttributes7.FirstOrDefault(x => x.Code ==  apiProduct.ProductAttribute7ExternalId);
			    if (productAttribute7 == null)
			    {
				    RaiseEntityNotExists("ProductAttributes7", apiProduct.ProductAttribute7ExternalId);
			    }
		    }
		    
		    HQR.ProductAttributes8 productAttribute8 = null;
		    if (!string.IsNullOrEmpty(apiProduct.ProductAttribute8ExternalId))
		    {
			    productAttribute8 = productAttributes8.FirstOrDefault(x => x.Code ==  apiProduct.ProductAttribute8ExternalId);
			    if (productAttribute8 == null)
			    {
				    RaiseEntityNotExists("ProductAttributes8", apiProduct.ProductAttribute8ExternalId);
			    }
		    }
		    
		    HQR.ProductAttributes9 productAttribute9 = null;
		    if (!string.IsNullOrEmpty(apiProduct.ProductAttribute9ExternalId))
		    {
			    productAttribute9 = productAttributes9.FirstOrDefault(x => x.Code ==  apiProduct.ProductAttribute9ExternalId);
			    if (productAttribute9 == null)
			    {
				    RaiseEntityNotExists("ProductAttributes9", apiProduct.ProductAttribute9ExternalId);
			    }
		    }

            // Products are identified by ExternalCode, not by Code, so Code and Name can change
            // between calls without creating a new product.
            HQR.Products product = unitOfWork.FindObject<HQR.Products>(CriteriaOperator.Parse("ExternalCode=?", apiProduct.ExternalId));
            if (product == null)
            {
                // A new product gets a generated ProductId and the default subfamily, VAT, size
                // class and season. Any reference resolved above replaces these defaults
                // immediately below.
                product = new HQR.Products(unitOfWork)
                {
                    ProductId = GenerateProductId(),
                    ExternalCode = apiProduct.ExternalId,
                    ProductSubfamilyId = defaultProductSubfamily,
                    VatId = defaultVat,
                    SizeClassId = defaultSizeClass,
                    SeasonId = defaultSeason
                };
                // CreateTime is only set on creation, from the input or the current local time.
                // Later updates never change it, and the same goes for the flags below.
                product.CreateTime = apiProduct.CreateTime ?? DateTime.Now;
                product.IsPosSaleEnabled = true;
                product.IsWorkOrderSaleEnabled = true;
                product.IsDiscountEnabled = true;
                product.IsEcommerceEnabled = false;
                product.IsManualVoucher = false;
                product.IsOutOfStockSaleEnabled = true;
                product.IsSyncEnabled = true;
                product.HasLotNumber = false;
                product.HasSerialNumber = false;
                product.MedicalDevice = false;
            }

            // These three fields are overwritten on every call, including with null when the input
            // carries null.
            product.IsPriceChangeRequired = apiProduct.IsPriceChangeRequired;
            product.Code = apiProduct.Code;
            product.Name = apiProduct.Name;

            // Each reference is assigned only when it was resolved. An empty id in the input
            // therefore never clears an existing link.
            if (subfamily != null)
            {
                product.ProductSubfamilyId = subfamily;
            }
            
            if (vat != null)
            {
                product.VatId = vat;
            }
            
            if (sizeClass != null)
            {
                product.SizeClassId = sizeClass;
            }
            
            if (season != null)
            {
                product.SeasonId = season;
            }
            
            if (producerLine != null)
            {
                product.ProducerLineId = producerLine;
            }
            
            if (productType != null)
            {
                product.ProductTypeId = productType;
            }
            
            if (productGroup != null)
            {
                product.ProductGroupId = productGroup;
            }
            
            if (productAttribute1 != null)
            {
                product.Attribute1Id = productAttribute1;
            }
            
            if (productAttribute2 != null)
            {
                product.Attribute2Id = productAttribute2;
            }
            
            if (productAttribute3 != null)
            {
                product.Attribute3Id = productAttribute3;
            }
            
            if (productAttribute4 != null)
            {
                product.Attribute4Id = productAttribute4;
            }
            
            if (productAttribute5 != null)
            {
                product.Attribute5Id = productAttribute5;
            }
            
            if (productAttribute6 != null)
            {
                product.Attribute6Id = productAttribute6;
            }
            
            if (productAttribute7 != null)
            {
                product.Attribute7Id = productAttribute7;
            }
            
            if (productAttribute8 != null)
            {
                product.Attribute8Id = productAttribute8;
            }
            
            if (productAttribute9 != null)
            {
                product.Attribute9Id = productAttribute9;
            }
            
            if (unitOfMeasure != null)
            {
                product.UnitOfMeasureId = unitOfMeasure;
            }

            // Without styles in the input, one style is written whose code is the product's
            // ExternalId, with the default colour and size and the product-level barcodes.
            if (apiProduct.Styles == null || apiProduct.Styles.Count == 0)
            {
                CreateOrUpdateStyle(apiProduct.ExternalId, product, defaultColor,defaultSize, apiProduct.Barcodes);
            }
            else
			{
                // With styles present, the product-level Barcodes are not used; each style brings
                // its own.
                foreach (Style apiStyle in apiProduct.Styles)
				{
					// An unmatched colour code is reported; if that returns, the style is saved
					// with a null colour.
					HQR.Colors color = unitOfWork.FindObject<HQR.Colors>(CriteriaOperator.Parse("Code=?",apiStyle.ColorExternalId));
					if(color == null)
						RaiseEntityNotExists("ColorCode", apiStyle.ColorExternalId);
					HQR.Sizes size = null;
					if(apiStyle.SizeExternalId != null)
					{
						// An empty size code is rewritten to "-" on the input object itself before
						// the lookup, so the caller sees the changed value afterwards.
						if(apiStyle.SizeExternalId == "")
                            apiStyle.SizeExternalId = "-";
						size = unitOfWork.FindObject<HQR.Sizes>(CriteriaOperator.Parse("Code=?",apiStyle.SizeExternalId));
					    //Size solo externalid
						if(size == null)
							RaiseEntityNotExists("SizeCode", apiStyle.SizeExternalId);
					}
					else
					{
						// With no size code, the size is found by its Name within the size class
						// whose Code is given. Failing that match throws directly instead of going
						// through RaiseEntityNotExists.
						size = unitOfWork.FindObject<HQR.Sizes>(CriteriaOperator
							.Parse("Name=? AND SizeClassId.Code = ?",apiStyle.SizeName, apiStyle.SizeClassExternalId));
						//Size name e sizeclass code
						if(size == null)
							throw new Exception("Cannot find size " + apiStyle.SizeName + " (in HQR.Sizes.Name) for size class with code "+ apiStyle.SizeClassExternalId);
					}
					CreateOrUpdateStyle(apiStyle.ExternalId, product, color, size, apiStyle.Barcodes);
				}
            }

            // The purchase price is written only when supplied. A null ACQPrice leaves any
            // existing price list row untouched.
            if (apiProduct.ACQPrice != null)
            {
                // One row per default purchase price list and product is kept, and found again
                // here on later calls.
                HQR.PriceListsDetails acqPriceListDetail = unitOfWork.FindObject<HQR.PriceListsDetails>(CriteriaOperator.Parse("PriceListId=? AND ProductId=?", defaultACQPriceList, product));
                if (acqPriceListDetail == null)
                {
                    acqPriceListDetail = new HQR.PriceListsDetails(unitOfWork)
                    {
                        ProductId = product,
                        PriceListId = defaultACQPriceList
                    };
                }
                // Math.Round on a decimal rounds midpoints to even by default, so 2.345 becomes
                // 2.34 and 2.355 becomes 2.36. The discount is reset to zero on every write.
                acqPriceListDetail.Price = Math.Round((decimal)apiProduct.ACQPrice, 2);
                acqPriceListDetail.Discount = 0.00m;
            }
        }

        /// <summary>
        /// Looks the style up by Code alone, so an existing style with this code is reassigned to
        /// the given product, colour and size. It then attaches the barcodes to it and returns the
        /// style.
        /// </summary>
        private Styles CreateOrUpdateStyle(string externalId, Products product, Colors color, Sizes size, IList<StyleBarcode> barcodes)
        {
             HQR.Styles style = unitOfWork.FindObject<HQR.Styles>(CriteriaOperator.Parse("Code=?", externalId));
            if (style == null)
            {
                style = new HQR.Styles(unitOfWork);
            }
            style.ProductId = product;
            style.Code = externalId;
            style.ColorId = color;
            style.SizeId = size;
            style.AttributeId = 1;

            if (barcodes != null)
            {
                foreach (StyleBarcode apiBarcode in barcodes)
                {
                    // The barcode string is the object key. A barcode already stored under another
                    // style is moved to this one rather than duplicated.
                    HQR.StyleBarcodes barcode = unitOfWork.GetObjectByKey<HQR.StyleBarcodes>(apiBarcode.Barcode);
                    if (barcode == null)
                    {
                        barcode = new HQR.StyleBarcodes(unitOfWork);
                    }
                    barcode.Barcode= apiBarcode.Barcode;
                    barcode.BarcodeTypeId = defaultBarcodeType;
                    barcode.IsDefault = apiBarcode.IsDefault;
                    // Barcodes not in the list stay as they are; this loop never removes or
                    // disables any.
                    barcode.StyleId = style;
                    barcode.IsEnabled = true;
                }
            }
            
            return style;
		}
		
		/// <summary>
		/// Asks the HQRProductsGetNextProductId procedure for the next product id. An id that comes
		/// back null throws.
		/// </summary>
		private string GenerateProductId()
		{
			SprocParameter productIdParam = new SprocParameter { Direction = SprocParameterDirection.Output };
			productIdParam.ParameterName = "@ProductId";
			productIdParam.DbType = DBColumnType.String;
			// The output parameter is limited to 4 characters.
			productIdParam.Size = 4;
			// The id is read from the second result set, first row, second column of the
			// procedure's results.
			string productId = (string)unitOfWork.ExecuteSprocParametrized("HQRProductsGetNextProductId", productIdParam).ResultSet[1].Rows[0].Values[1];
			if (productId == null)
			{
                throw new Exception("Cannot generate ProductId");
            }
            return productId;
        }
		
		
		
		/// <summary>
		/// Runs GetNextProgressiveAndIncrement with store, cash register, table name and year. It
		/// returns the procedure's result value as a string.
		/// </summary>
		public string GetNextProgressiveAndIncrement(string tableName, int year, int storeId, int cashRegister)
        {            
            SprocParameter storeIdParam = new SprocParameter { Direction = SprocParameterDirection.Input };
            storeIdParam.ParameterName = "@StoreId";
            storeIdParam.DbType = DBColumnType.Int32;
            storeIdParam.Value = storeId;
            
            SprocParameter cashRegisterParam = new SprocParameter { Direction = SprocParameterDirection.Input };
            cashRegisterParam.ParameterName = "@CashRegister";
            cashRegisterParam.DbType = DBColumnType.Int32;
            cashRegisterParam.Value = cashRegister;
            
            SprocParameter tableNameParam = new SprocParameter { Direction = SprocParameterDirection.Input };
            tableNameParam.ParameterName = "@TableName";
            tableNameParam.DbType = DBColumnType.String;
            tableNameParam.Value = tableName;
            
            SprocParameter yearParam = new SprocParameter { Direction = SprocParameterDirection.Input };
            yearParam.ParameterName = "@Year";
            yearParam.DbType = DBColumnType.Int32;
            yearParam.Value = year;
            
            // Declared as the procedure's return value; the result is then read from the result
            // sets rather than from this parameter.
            SprocParameter nextProgrParam = new SprocParameter { Direction = SprocParameterDirection.ReturnValue };
            nextProgrParam.ParameterName = "@NextProgr";
            nextProgrParam.DbType = DBColumnType.Int32;

            // Reads the first column of the first row of the second result set and turns it into
            // text.
            return unitOfWork.ExecuteSprocParametrized("GetNextProgressiveAndIncrement", storeIdParam,cashRegisterParam, tableNameParam, yearParam, nextProgrParam).ResultSet[1].Rows[0].Values[0].ToString();
        }
		#endregion
		
		#region unit of measure
		/// <summary>
		/// Units are matched and stored on ExternalId in Code, the code products look a unit up by.
		/// </summary>
		public virtual void SaveUnitsOfMeasureInDb(IList<UnitOfMeasure> apiUnitsOfMeasures)
		{
			// Same pattern as the colours: all units are loaded once, new ones are added to the
			// collection, and one commit follows the loop.
			var unitsOfMeasure = new XPCollection<HQR.UnitsOfMeasure>(unitOfWork);

			foreach (var apiUnitOfMeasure in apiUnitsOfMeasures)
			{
				// A repeated ExternalId in one batch updates the unit created earlier in the loop,
				// because new units are added to this collection.
				var hqrUnitOfMeasure = unitsOfMeasure.FirstOrDefault(x => x.Code == apiUnitOfMeasure.ExternalId);
				
				if(hqrUnitOfMeasure == null)
				{
					hqrUnitOfMeasure = new HQR.UnitsOfMeasure(unitOfWork);
					unitsOfMeasure.Add(hqrUnitOfMeasure);
				}
			
				hqrUnitOfMeasure.Code = apiUnitOfMeasure.ExternalId;
				hqrUnitOfMeasure.Name = apiUnitOfMeasure.Name;
			}

			unitOfWork.CommitChanges();
		}
		#endregion

		#region season

		public virtual void SaveSeasonsInDb(IList<Season> apiSeasons)
		{
			// This local collection hides the cached seasons field used by CreateOrUpdateProduct,
			// which is not refreshed here.
			var seasons = new XPCollection<HQR.Seasons>(unitOfWork);

			foreach (var apiSeason in apiSeasons)
			{
				var hqrSeason = seasons.FirstOrDefault(x => x.Code == apiSeason.ExternalId);
				
				if(hqrSeason == null)
				{
					hqrSeason = new HQR.Seasons(unitOfWork);
					// IsEnabled is set only for new seasons, so a season disabled earlier stays
					// disabled when it is updated.
					hqrSeason.IsEnabled = true;
					seasons.Add(hqrSeason);
				}
			
				hqrSeason.Code = apiSeason.ExternalId;
				hqrSeason.Name = apiSeason.Name;
			}

			// One commit for the whole batch, after every season has been matched or created.
			unitOfWork.CommitChanges();
		}

		#endregion
		
		#region Product Group

		/// <summary>
		/// Product groups follow the same pattern, matched and stored on ExternalId in Code. The
		/// local collection hides the cached productGroups field.
		/// </summary>
		public virtual void SaveProductGroupsInDb(IList<ProductGroup> apiProductGroups)
		{
			var productGroups = new XPCollection<HQR.ProductGroups>(unitOfWork);

			foreach (var apiProductGroup in apiProductGroups)
			{
				var hqrProductGroup = productGroups.FirstOrDefault(x => x.Code == apiProductGroup.ExternalId);
				
				if(hqrProductGroup == null)
				{
					hqrProductGroup = new HQR.ProductGroups(unitOfWork);
					productGroups.Add(hqrProductGroup);
				}
			
				hqrProductGroup.Code = apiProductGroup.ExternalId;
				hqrProductGroup.Name = apiProductGroup.Name;
			}

			// Commits all created and updated product groups together, after the loop.
			unitOfWork.CommitChanges();
		}

		#endregion

    }
    

    
}
