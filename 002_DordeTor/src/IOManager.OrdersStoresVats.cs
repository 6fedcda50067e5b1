/*
 * Moves data between partner API models and the XPO persistence layer through the shared
 * unitOfWork. SaveOrderDtoAsOrder builds an order with its delivery address, detail rows,
 * gift-card vouchers, discounts and one order action. It uses GetStyleFromOrderDetailDTO to
 * resolve each row's style and does not commit. SaveStoresInDb and SaveVatsInDb upsert stores and
 * VAT records by code and commit once per batch, and order rows later look up VATs by the codes
 * SaveVatsInDb writes. MapKeys upserts one key mapping and commits at once, while GetStores and
 * GetPromotions read stored data back into API models.
 */
using IposCoreXPO.HQR;
using DevExpress.Xpo;
using DevExpress.Data.Filtering;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using DordeTor.Models;
using System.Net.Http;

namespace DordeTor
{
    public partial class IOManager
    {
        /// <summary>
        /// Maps an incoming order DTO onto new Orders, OrderDetails, OrderDetailDiscounts and
        /// OrderActions objects in unitOfWork. It returns the same DTO with OrderId set and
        /// gift-card barcodes filled in. Nothing here commits, so an exception thrown partway
        /// leaves the objects created so far in the unit of work.
        /// </summary>
        private OrderDTO SaveOrderDtoAsOrder(OrderDTO orderDto, Stores createStore, Stores deliveryStore,
            OrderTypes orderType, Contacts contact, Countries deliveryCountry, SecuritySystemUser adminUser,
            Currencies currency)
        {
            var order = new Orders(unitOfWork);
            order.OrderId = Guid.NewGuid();
            order.OrderNumber = orderDto.OrderNumber;
            order.ExternalCode = orderDto.ExternalId;
            order.Barcode = orderDto.Barcode;
            order.CreateTime = orderDto.CreateTime;
            order.CreateContactId = contact;
            order.CreateStoreId = createStore;
            order.DeliveryStoreId = deliveryStore;

            order.OrderTypeId = orderType;
            order.GrossValueVatIncluded = orderDto.GrossValueVatIncluded;
            order.DiscountValue = orderDto.DiscountValue;
            order.NetValueVatIncluded = orderDto.NetValueVatIncluded;
            order.PosAllowAddProducts =  orderDto.PosAllowAddProducts ;
            order.PosAllowModifyContact = orderDto.PosAllowModifyContact;
            order.PosAllowApplyPromotions = orderDto.PosAllowApplyPromotions;
            order.PosAllowChangePrices = orderDto.PosAllowChangePrices;
                       
            order.CreateUserId = adminUser;
            // Orders arrive already received and accounted: ReceivedState is 1 and SaleState is
            // Accounted. Receive and certify times come from the local clock rather than from the
            // DTO.
            order.ReceivedState = 1;
            order.ReceivedTime = DateTime.Now;
            order.CertifyTime = DateTime.Now;
            order.Notes = orderDto.Notes;
            order.TrackingNumber = orderDto.TrackingNumber;
            order.SaleState = OrderSaleState.Accounted;
            order.CurrencyId = currency;

            // The delivery address is upserted by Code, matched against the DTO's ExternalId. An
            // existing record with that code is reused and every field below is overwritten,
            // including its contact, so the address moves to this order's contact.
            if (orderDto.DeliveryAddress != null)
            {
                AlternativeAddresses alternativeAddress = unitOfWork.FindObject<AlternativeAddresses>(CriteriaOperator.Parse("Code = ?", orderDto.DeliveryAddress.ExternalId));
                if (alternativeAddress == null)
                {
                    alternativeAddress = new AlternativeAddresses(unitOfWork);
                    alternativeAddress.Code = orderDto.DeliveryAddress.ExternalId;
                }
                alternativeAddress.ApartmentNumber = orderDto.DeliveryAddress.ApartmentNumber;
                alternativeAddress.ContactId = contact;
                alternativeAddress.CountryId = deliveryCountry;
                alternativeAddress.City = orderDto.DeliveryAddress.City;
                alternativeAddress.Email = orderDto.DeliveryAddress.Email;
                alternativeAddress.Name = orderDto.DeliveryAddress.Name;
                alternativeAddress.PostalCode = orderDto.DeliveryAddress.PostalCode;
                alternativeAddress.RegionCode = orderDto.DeliveryAddress.RegionCode;
                alternativeAddress.StreetName = orderDto.DeliveryAddress.StreetName;
                alternativeAddress.StreetNumber = orderDto.DeliveryAddress.StreetNumber;
                alternativeAddress.Tel = orderDto.DeliveryAddress.Phone;
                order.AlternativeAddressId = alternativeAddress;
            }

            foreach (var orderDetailDto in orderDto.OrderDetails)
            {
                var orderDetail = new OrderDetails(unitOfWork);

                orderDetail.OrderDetailId = Guid.NewGuid();
                orderDetail.OrderId = order;
                orderDetail.OrderDetailRowNumber = orderDetailDto.RowNumber;                
                orderDetail.PrintType = "F";
                orderDetail.OperationType = "V";
                orderDetail.Barcode = null;
               
                orderDetail.UnitOfMeasureName = "NR";
                // Quantity is rounded to two decimals and stored as both ordered and delivered
                // quantity, so every row is saved as fully delivered.
                orderDetail.OrderedQuantity = Math.Round(orderDetailDto.Quantity,2);
                orderDetail.DeliveredQuantity = Math.Round(orderDetailDto.Quantity,2);

                
                //we try to get the style from multiple sources
                var style = GetStyleFromOrderDetailDTO(orderDetailDto);
                // A row whose style cannot be resolved aborts the whole order, because the throw
                // leaves this method before the order action is built.
                if (style == null)
                {
                    throw new Exception("Could not identify the exportData for the order detail with row number " + orderDetailDto.RowNumber);
                }
                
                // HasGiftCard alone picks the row type: "GFT" for gift cards and "OTH" for
                // everything else.
                orderDetail.RowType = orderDetailDto.HasGiftCard ? "GFT" : "OTH";

                //gift cards have to be created with barcode and voucher
                if (orderDetail.RowType == "GFT")
                {
                    var barcodeVoucherList = new List<String>();
                    // One voucher is created per whole unit of quantity, each worth the net row
                    // value of one unit. A quantity of 2.5 yields two vouchers (i = 1, 2), and a
                    // quantity below 1 yields none.
                    for (int i = 1; i <= orderDetailDto.Quantity; i++)
                    {
                        // Example: a net row value of 100 with quantity 2 gives two vouchers worth
                        // 50 each, created for this contact, currency and store.
                        var voucher = CreateVoucher(Math.Round(orderDetailDto.NetRowValueVatIncluded / orderDetailDto.Quantity, 2), currency, contact, createStore, 1);
                        barcodeVoucherList.Add(voucher.VoucherCode);
                    }
                    // Voucher codes are joined with "|", so vouchers A1 and B2 give "A1|B2". With
                    // no vouchers, as for quantity 0.5, the else branch stores an empty string.
                    // The barcode is written to both the entity and the DTO, so the caller sees
                    // the voucher codes in the returned DTO.
                    var barcodes = String.Join("|", barcodeVoucherList);
                    if (barcodeVoucherList.Count == 1)
                    {
                        orderDetailDto.Barcode = barcodeVoucherList[0];
                        orderDetail.Barcode = barcodeVoucherList[0];
                    }
                    else
                    {
                        orderDetailDto.Barcode = barcodes;
                        orderDetail.Barcode = barcodes;
                    }
                                        
                }

                orderDetail.StyleId = style;
                orderDetail.ProductName = orderDetailDto.ProductName;
                orderDetail.ProductCode = orderDetailDto.ProductCode;
                orderDetail.GrossUnitValueVatIncluded = Math.Round(orderDetailDto.GrossUnitValueVatIncluded,2);                
                orderDetail.DiscountValue = Math.Round(orderDetailDto.RowDiscountValue,2);                
                orderDetail.NetRowValueVatIncluded = Math.Round(orderDetailDto.NetRowValueVatIncluded,2);

                // VatCode is matched against CountryVats.Code, the code SaveVatsInDb writes from
                // each API VAT. When nothing matches, VatId is left unset while the rate below is
                // still stored.
                var vat = unitOfWork.FindObject<CountryVats>(CriteriaOperator.Parse("Code = ?", orderDetailDto.VatCode));
                if (vat != null)
                {
                    orderDetail.VatId = vat.VatId;
                }
                // Rates above 1 are read as percentages and scaled to fractions, so 22 becomes
                // 0.22, while a rate of exactly 1 is kept. The DTO itself is changed.
                if (orderDetailDto.VatRate > 1)
                {
                    orderDetailDto.VatRate = orderDetailDto.VatRate / 100;
                }
                orderDetail.VatRate = orderDetailDto.VatRate;
                orderDetail.VatValue = Math.Round(orderDetailDto.VatValue,2);
                orderDetail.SaleState = DetailSaleState.Invoiced;
                orderDetail.Notes = orderDetailDto.Notes;

                // Each discount becomes a row of type "MA" linked to this detail. Its cause is
                // looked up by code and is null when no DiscountCauses row has that code.
                if (orderDetailDto.OrderDetailDiscounts != null)
                {
                    foreach(var detail in orderDetailDto.OrderDetailDiscounts)
                    {
                        var orderDiscountDetail = new OrderDetailDiscounts(unitOfWork);
                        orderDiscountDetail.OrderDiscountId= Guid.NewGuid();
                        orderDiscountDetail.OrderDetailId= orderDetail;
                        orderDiscountDetail.DiscountType= "MA";
                        orderDiscountDetail.DiscountValue= Math.Round(detail.DiscountValue,2);
                        orderDiscountDetail.DiscountCauseId = unitOfWork.FindObject<DiscountCauses>(CriteriaOperator.Parse("Code = ?", detail.DiscountCauseCode));

                        orderDetail.OrderDetailDiscountsCollection.Add(orderDiscountDetail);
                    }
                }


                order.OrderDetailsCollection.Add(orderDetail);
            }


            // Each order gets exactly one action, at index 1, covering the whole net value.
            // ActionType keeps "RVS" and turns any other value, including null, into "RFA".
            // Voucher value and state both start at 0.
            var orderAction = new OrderActions(unitOfWork);
            orderAction.OrderActionId = Guid.NewGuid();
            orderAction.OrderId = order;
            orderAction.ActionIndex = 1;
            orderAction.ActionIndexRowNumber = 1;
            orderAction.ActionType = orderDto.ActionType == "RVS" ? "RVS" : "RFA";            
            orderAction.CreateTime = orderDto.CreateTime;
            orderAction.VoucherValue = 0;
            orderAction.ActionState = 0;
            orderAction.Amount = orderDto.NetValueVatIncluded;
            // The action's user is looked up by the user name 'Admin'. The adminUser argument sets
            // only the order's CreateUserId.
            orderAction.CreateUserId = unitOfWork.FindObject<SecuritySystemUser>(CriteriaOperator.Parse("UserName = 'Admin'"));
           
            // Only the first payment is used, both as the action's payment type code and, looked
            // up by that code, as the order's payment type. Later payments are ignored, and a null
            // or empty list leaves both unset.
            if (orderDto.OrderPayments != null && orderDto.OrderPayments.Count > 0)
            {
                orderAction.PaymentTypeCode = orderDto.OrderPayments[0].PaymentTypeCode;
                order.PaymentTypeId = unitOfWork.FindObject<PaymentTypes>(CriteriaOperator.Parse("Code = ?", orderDto.OrderPayments[0].PaymentTypeCode));
            }

            order.OrderActionsCollection.Add(orderAction);
            // LastActionIndex and every detail's action indexes are set to 1, matching the single
            // action created above.
            order.LastActionIndex = 1;
            foreach (var detail in order.OrderDetailsCollection)
            {
                detail.ActionIndex = 1;
                detail.ActionIndexRowNumber = 1;
            }

            orderDto.OrderId = order.OrderId;
            return orderDto;
        }
        /// <summary>
        /// Copies the fulfillment's detail rows into a new list, so adding or removing items there
        /// does not touch the fulfillment. ToList throws an ArgumentNullException when
        /// FulfillementOrderDetails is null.
        /// </summary>
        private List<OrderDetailDTO> GetFulfillementOrderDetails(FulfillmentDto fulfillment)
        {
            var fulfillmentDetails = new List<OrderDetailDTO>();
            var orderDetailsNotFullfilledNeeded = fulfillment.FulfillementOrderDetails.ToList();
            fulfillmentDetails.AddRange(orderDetailsNotFullfilledNeeded);
            return fulfillmentDetails;
        }
        /// <summary>
        /// Tries each source in turn, stopping at the first match: style key, style code, an
        /// enabled barcode, then the first style of the product with that code. Returns null if
        /// none match, including when no product has that code or the product has no style.
        /// </summary>
        private Styles GetStyleFromOrderDetailDTO(OrderDetailDTO orderDetailDto)
        {
            Styles style = null;
            if (orderDetailDto.StyleId.HasValue)
            {
                style = unitOfWork.GetObjectByKey<Styles>(orderDetailDto.StyleId);
            }
            if (style == null && orderDetailDto.StyleCode != null)
            {
                style = unitOfWork.FindObject<Styles>(CriteriaOperator.Parse("Code= ?", orderDetailDto.StyleCode));
            }
            if (style == null && orderDetailDto.Barcode != null)
            {
                // Only enabled barcodes count, so a disabled one falls through to the product-code
                // lookup.
                var styleBarcode = unitOfWork.FindObject<StyleBarcodes>(CriteriaOperator.Parse("Barcode = ? AND IsEnabled = 1", orderDetailDto.Barcode));

                if (styleBarcode != null)
                {  
                    style = styleBarcode.StyleId;
                }
            }
            if (style == null && orderDetailDto.ProductCode != null)
            {
                style = unitOfWork.FindObject<Products>(CriteriaOperator.Parse("Code = ?", orderDetailDto.ProductCode))?.StylesCollection.FirstOrDefault();
            }
            return style;
        }

        /// <summary>
        /// Upserts stores by Code. Stores and companies are each loaded once into collections and
        /// searched in memory. A single CommitChanges after the loop saves the whole batch, so an
        /// exception on any store means none of them are saved here.
        /// </summary>
        public virtual void SaveStoresInDb(IList<Models.Store> apiStores)
        {
            var dbStores = new XPCollection<Stores>(unitOfWork);
            var dbCompanies = new XPCollection<Companies>(unitOfWork);

            foreach (Models.Store apiStore in apiStores)
            {
                //find company
                Companies company = null;
                // A company external id takes priority over a company code, and a store with
                // neither throws.
                if (!string.IsNullOrEmpty(apiStore.CompanyExteralId))
                {
                    company = dbCompanies.FirstOrDefault(x => x.ExternalCode == apiStore.CompanyExteralId);
                    if (company == null)
                    {
                        RaiseEntityNotExists("Company.ExternalCode", apiStore.CompanyExteralId);
                    }
                }
                else if (!string.IsNullOrEmpty(apiStore.CompanyCode))
                {
                    company = dbCompanies.FirstOrDefault(x => x.Code == apiStore.CompanyCode);
                    if (company == null)
                    {
                        RaiseEntityNotExists("Company.Code", apiStore.CompanyCode);
                    }
                }
                else
                {
                    throw new Exception("The CompanyExteralId or CompanyCode is mandatory for each store");
                }

                //find store
                Stores dbStore = dbStores.FirstOrDefault(x => x.Code == apiStore.Code);

                // New stores are added to dbStores so that a later API store with the same code in
                // this batch updates that object rather than creating a second one; the last one
                // wins.
                if (dbStore == null)
                {
                    dbStore = new Stores(unitOfWork);                    
                    dbStores.Add(dbStore);
                }

                dbStore.Code = apiStore.Code;
                dbStore.Name = apiStore.Name;
                dbStore.CompanyId = company;
                dbStore.Description = apiStore.Description;
                dbStore.Address = apiStore.Address;
                dbStore.PostalCode = apiStore.PostalCode;
                dbStore.City = apiStore.City;
                dbStore.RegionCode = apiStore.RegionCode;
                // A null CountryCode falls back to defaultCountry. A code with no Countries row
                // whose CodeISO2 matches sets CountryId to null.
                if (apiStore.CountryCode != null)            
                {
                    dbStore.CountryId = unitOfWork.FindObject<Countries>(CriteriaOperator.Parse("CodeISO2 = ?", apiStore.CountryCode));
                }
                else
                {
                    dbStore.CountryId = defaultCountry;                   
                }
                dbStore.Tel = apiStore.PhoneNumber;
                dbStore.Email = apiStore.Email;
                // A missing open date defaults to now. The laboratory flag and register count are
                // fixed at false and 1 on every save, which overwrites earlier values on existing
                // stores.
                dbStore.OpenDate = apiStore.OpenDate ?? DateTime.Now;
                dbStore.CloseDate = apiStore.CloseDate;
                dbStore.IsWarehouse = apiStore.IsWarehouse;
                dbStore.IsLaboratory = false;
                dbStore.CashRegisterCount = 1;
            }

            unitOfWork.CommitChanges();
        }


        /// <summary>
        /// Projects every store into the API model in one XPQuery. CountryCode here comes from the
        /// country's Code, whereas SaveStoresInDb matches incoming codes against CodeISO2.
        /// </summary>
        public List<Models.Store> GetStores()
        {
            return new XPQuery<Stores>(unitOfWork).Select(x => new Store
            {
                Code = x.Code,
                ExternalId = x.ExternalCode,
                Name = x.Name,
                Description = x.Description,
                CompanyCode = x.CompanyId.Code,
                CompanyName = x.CompanyId.Name,
                CompanyExteralId = x.CompanyId.ExternalCode,
                FiscalCode = x.FiscalCode,
                VatCode = x.VatCode,
                Email = x.Email,
                PhoneNumber = x.Tel,
                CountryCode = x.CountryId.Code,
                RegionCode = x.RegionCode,
                City = x.City,
                Address = x.Address,
                StreetNumber = x.StreetNumber,
                ApartmentNumber = x.ApartmentNumber,
                PostalCode = x.PostalCode,
                OpenDate = x.OpenDate,
                CloseDate = x.CloseDate,
                BusinessHours = x.BusinessHours,
                IsWarehouse = x.IsWarehouse,
                Notes = x.Notes
            }).ToList();
        }
       
        /// <summary>
        /// Upserts each API VAT into both Vats and CountryVats, matching both tables by the same
        /// Code, and commits once after the loop. New objects are added to the in-memory
        /// collections, so duplicate codes within a batch update the same pair.
        /// </summary>
        public virtual void SaveVatsInDb(IList<Models.Vat> apiVats)
        {
            var dbVats = new XPCollection<Vats>(unitOfWork);
            var dbCountryVats = new XPCollection<CountryVats>(unitOfWork);

            foreach (Models.Vat apiVat in apiVats)
            {   
                Vats dbVat = dbVats.FirstOrDefault(x => x.Code == apiVat.Code);

                if (dbVat == null)
                {
                    dbVat = new Vats(unitOfWork);
                    dbVats.Add(dbVat);
                }

                dbVat.Code = apiVat.Code;
                dbVat.Name = apiVat.Name;

                dbVat.ExternalCode = apiVat.ExternalId.ToString();

                var dbCountryVat = dbCountryVats.FirstOrDefault(x => x.Code == apiVat.Code);

                if (dbCountryVat == null)
                {
                    dbCountryVat = new CountryVats(unitOfWork);
                    dbCountryVats.Add(dbCountryVat);

                    // FiscalPrinterDepartment is set to 0 only when the record is created, so an
                    // existing value survives later updates.
                    dbCountryVat.FiscalPrinterDepartment = 0;
                }

                dbCountryVat.VatId = dbVat;
                dbCountryVat.Code = apiVat.Code;
                dbCountryVat.Name = apiVat.Name;
                // The rate is stored as a float, and every record is attached to defaultCountry.
                dbCountryVat.Rate = Convert.ToSingle(apiVat.Rate);                
                dbCountryVat.CountryId = defaultCountry;
            }

            unitOfWork.CommitChanges();
        }

        /// <summary>
        /// Upserts the link between an internal key and a partner's key, grouped under an export
        /// type made of Partner, a dash and the entity name. When iPos owns the entity, the row is
        /// found by internal key and its external key is replaced. Otherwise it is found by
        /// external key and its internal key is replaced.
        /// </summary>
        public void MapKeys(ApiEntity apiEntity, string internalKey, string externalKey, bool isEntityOwnedByIPos = true)
        {
            var exportType = Partner + "-" + apiEntity.ToString();
            ExportData exportData = null;
            if (!isEntityOwnedByIPos)
            {
                exportData = new XPQuery<ExportData>(unitOfWork).FirstOrDefault(x => x.ExportType == exportType && x.ExportKey == externalKey);
            }
            else
            {
                exportData = new XPQuery<ExportData>(unitOfWork).FirstOrDefault(x => x.ExportType == exportType && x.InternalKey == internalKey);
            }

            if (exportData == null)
            {
                // ExportTime is set only when the mapping is first created, so remapping keeps the
                // original time.
                exportData = new ExportData(unitOfWork);
                exportData.ExportType = exportType;
                exportData.ExportTime = DateTime.Now;
            }

            exportData.InternalKey = internalKey;
            exportData.ExportKey = externalKey;
            LogHelper.LogInfo("The map was created BETWEEN Internal Key :  " + internalKey+ " and  Export Key " + externalKey);

            // CommitChanges saves every pending change in the shared unitOfWork, not just this
            // mapping, including any objects SaveOrderDtoAsOrder created before this call.
            unitOfWork.CommitChanges();

        }

        /// <summary>
        /// Builds API promotions for promotions with type code "VLT" that were updated strictly
        /// after fromDate. Each promotion gets one detail per product row and one entry per linked
        /// store.
        /// </summary>
        public List<Promotion> GetPromotions(DateTime fromDate)
        {
            var result = new List<Promotion>();
           
            var promotions = new XPQuery<Promotions>(unitOfWork).Where(x => x.LastUpdateTime > fromDate && x.PromotionTypeId.Code == "VLT");            
            // Catalog prices come from price-list rows with PriceListId 1, loaded once and
            // searched in memory for each product. A product without such a row gets a unit price
            // of 0.
            var priceListDetails = new XPCollection<PriceListsDetails>(unitOfWork, CriteriaOperator.Parse("PriceListId = 1"));
            
            foreach (var p in promotions)
            {
                var resultPromotion = new Promotion
                {
                    InternalId = p.PromotionGuid,
                    Code = p.Code,
                    Description = p.Name,
                    StartDate = p.StartDate,
                    EndDate = p.EndDate,
                    LastUpdateTime = p.LastUpdateTime,
                };

                resultPromotion.PromotionDetails = new List<PromotionDetail>();
                decimal discountAmount = 0;
                foreach (var pDetail in p.PromotionDetailsCollection)
                {
                    // Rows without a product are skipped entirely.
                    if (pDetail.ProductId != null)
                    {
                        var priceListDetail = priceListDetails.FirstOrDefault(x => x.ProductId == pDetail.ProductId);
                        decimal catalogPrice = priceListDetail != null ? priceListDetail.Price : 0;
                        var resultPromotionDetail = new PromotionDetail
                        {
                            InternalId = pDetail.PromotionDetailGuid,
                            RowNumber = pDetail.RowNumber,
                            ProductCode = pDetail.ProductId.Code,
                            UnitPrice = catalogPrice
                        };

                        // With a fixed new price, the percentage is (unit − new) / unit × 100,
                        // rounded by Convert.ToInt32 to the nearest integer with halves going to
                        // even. A unit price of 50 with a new price of 40 gives 20; a unit price
                        // of 8 with a new price of 7 gives 12.5, which becomes 12.
                        if (p.EffectCategory == "PNP")
                        {
                            resultPromotionDetail.DiscountedPrice = pDetail.Price;
                            discountAmount = resultPromotionDetail.UnitPrice - resultPromotionDetail.DiscountedPrice;
                            if (resultPromotionDetail.UnitPrice != 0)
                            {
                                resultPromotionDetail.DiscountPercentage = Convert.ToInt32((discountAmount / resultPromotionDetail.UnitPrice) * 100);
                            }
                            else
                            {
                                resultPromotionDetail.DiscountPercentage = 0;
                            }
                           
                        }
                        else if (p.EffectCategory == "PD%")
                        {
                            // Here Discount is a fraction. For example, 0.25 on a unit price of
                            // 19.99 gives 25 percent, and 19.99 × 0.75 = 14.9925, which rounds to
                            // 14.99.
                            resultPromotionDetail.DiscountPercentage = pDetail.Discount * 100;
                            resultPromotionDetail.DiscountedPrice = Math.Round(resultPromotionDetail.UnitPrice * (1 - pDetail.Discount),2);
                        }
                        else if (p.EffectCategory == "PDV")
                        {
                            // With a fixed amount off, a unit price of 80 minus 12 gives 68, and
                            // 12 / 80 × 100 gives 15 percent. A zero unit price yields 0 percent
                            // and a discounted price equal to minus the discount value.
                            resultPromotionDetail.DiscountedPrice = resultPromotionDetail.UnitPrice - pDetail.DiscountValue;
                            if (resultPromotionDetail.UnitPrice != 0)
                            {
                                resultPromotionDetail.DiscountPercentage = Convert.ToInt32((pDetail.DiscountValue / resultPromotionDetail.UnitPrice) * 100);
                            }
                            else
                            {
                                resultPromotionDetail.DiscountPercentage = 0;
                            }
                        }
                        else
                        {
                            // Any other effect category throws, which ends the whole export rather
                            // than skipping that promotion.
                            throw new Exception($"Promotion {p.PromotionId} of type Volantino has an EffectCategory '{p.EffectCategory}' that is not managed by export procedure. ");
                        }


                        resultPromotion.PromotionDetails.Add(resultPromotionDetail);
                    }
                }


                
                resultPromotion.PromotionStores = new List<PromotionStore>();

                // Each linked store is exported with its code and key; a promotion with no stores
                // gets an empty list.
                foreach (var pStore in p.PromotionStoresCollection)
                {
                   resultPromotion.PromotionStores.Add(new PromotionStore
                   {
                       InternalId = pStore.PromotionStoreGuid,
                       StoreCode = pStore.StoreId.Code,
                       StoreId = pStore.StoreId.StoreId
                   });
                }

                result.Add(resultPromotion);
            }

            return result;

        }


    }
}
