/*
 * Imports one web order into the database through the shared unitOfWork and commits it once at the
 * end. SaveOrderInDb first checks the whole DTO against stores, contacts, countries, currencies,
 * payment types, products, VAT rates and discount causes, so a bad value anywhere stops the import
 * before anything is written. It then stores the order once per order number and create store and
 * removes that order's stock reservations. Next it writes one receipt per fulfillment and per
 * refund that shares a row with a fulfillment, and finally saves the reservations again. Receipts
 * are keyed by the fulfillment or refund id, so sending the same order again adds only the
 * receipts that are new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Text.Json;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DordeTor.Models;
using IposCoreXPO;
using IposCoreXPO.HQR;
using NLog;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;

namespace DordeTor
{
    /// <summary>
    /// Class handling data retrieval from the database
    /// </summary>
    public partial class IOManager
    {
        /// <summary>
        /// Validates an incoming web order, stores it once per order number and create store, and
        /// writes one receipt per fulfillment or refund, with sale movements, discounts, points,
        /// payments and stock reservations. It returns the same DTO, with its defaults, OrderId
        /// and SaleState filled in.
        /// </summary>
        public OrderDTO SaveOrderInDb(OrderDTO orderDto)
        {
            
            #region Validation region

            // A zero OrderNumber is rejected at the start, because the number later keys the
            // stored order (with the create store) and becomes every receipt's fiscal number.
            if (orderDto.OrderNumber == 0)
            {
                throw new AppException(errorCode: "ERR_ORD_NUMBER_MANDATORY", message: "Orders.OrderNumber is mandatory!");
            }

            if (orderDto.CreateStoreCode == null)
            {
                throw new AppException(errorCode: "ERR_ORD_CODE_MANDATORY", message: "Orders.CreateStoreCode is mandatory");
            }

            // The create store found here is used again further on: as the key for finding an
            // existing order, as the source of the VAT country in the row checks, and as the store
            // on every receipt.
            var createStore = unitOfWork.FindObject<Stores>(CriteriaOperator.Parse("Code= ?", orderDto.CreateStoreCode));

            if (createStore == null)
            {
                throw new AppException(errorCode: "ERR_ORD_STORECODE_NOTFOUND", message: $"Orders.CreateStoreCode {orderDto.CreateStoreCode} not found in IPOS!");
            }

            // An empty ActionType becomes "RVS". The action type decides which payment-type table
            // the payment code is checked against further down.
            if (string.IsNullOrEmpty(orderDto.ActionType))
            {
                orderDto.ActionType = "RVS";
            }

            if (orderDto.OrderNumber == 0)
            {
                throw new AppException(errorCode: "ERR_ORD_ORDNUMBER_INVALID", message: $"Orders.OrderNumber is invalid");
            }

            // A missing delivery store falls back to the create store, so the lookup below then
            // always runs against a real code.
            if (orderDto.DeliveryStoreCode == null)
            {
                orderDto.DeliveryStoreCode = orderDto.CreateStoreCode;
            }

            var deliveryStore = unitOfWork.FindObject<Stores>(CriteriaOperator.Parse("Code = ?", orderDto.DeliveryStoreCode));

            if (deliveryStore == null)
            {
                throw new AppException(errorCode: "ERR_ORD_DEL_STORECODE_MANDATORY", message: $"Orders.DeliveryStoreCode {orderDto.DeliveryStoreCode} not found in IPOS!");
            }

            // No null check follows: an unknown or missing OrderType is passed on to the save
            // calls as null.
            var orderType = unitOfWork.FindObject<OrderTypes>(CriteriaOperator.Parse("Code = ?", orderDto.OrderType));
            
            Contacts invoiceContact = null;

            // The invoice contact is found by the first identifier supplied, in this order: id,
            // email, then external id.
            if (orderDto.InvoiceContactId != null)
            {
                invoiceContact = unitOfWork.GetObjectByKey<Contacts>(orderDto.InvoiceContactId.Value);
            }
            else if (!string.IsNullOrEmpty(orderDto.InvoiceContactEmail))
            {
                invoiceContact = unitOfWork.FindObject<Contacts>(CriteriaOperator.Parse("Email=?", orderDto.InvoiceContactEmail));
            }
            else if (!string.IsNullOrEmpty(orderDto.InvoiceContactExternalId))
            {
                invoiceContact = unitOfWork.FindObject<Contacts>(CriteriaOperator.Parse("ExternalCode=?", orderDto.InvoiceContactExternalId));
            }
            else
            {
                throw new AppException(errorCode: "ERR_ORD_INVOICECONTACT_REQUIRED", message: $"Invoice Contact is required. Set ONE of the fields InvoiceContactId or InvoiceContactEmail or InvoiceContactExternalId");
            }

            // Whichever of the three lookups ran, an identifier that matches no contact leaves
            // invoiceContact null and stops the import here.
            if (invoiceContact == null)
            {
                throw new AppException(errorCode: "ERR_ORD_INVOICECONTACT_NOTFOUND", message: $"Orders.InvoiceContactExternalId '{orderDto.DeliveryAddress?.Email}' not found in IPOS!");
            }

            Countries deliveryCountry = null;

            // The delivery address is optional. When it is given, every field checked below is
            // mandatory, and deliveryCountry is set only in this branch; otherwise it stays null.
            if (orderDto.DeliveryAddress != null)
            {
                if (string.IsNullOrEmpty(orderDto.DeliveryAddress.StreetName))
                {
                    throw new AppException(errorCode: "ERR_DELIVERYADDRESS_STREETNAME_MANDATORY", message: $"DeliveryAddressDTO.StreetName is mandatory!");
                }

                if (string.IsNullOrEmpty(orderDto.DeliveryAddress.StreetNumber))
                {
                    throw new AppException(errorCode: "ERR_DELIVERYADDRESS_STREETNUMBER_MANDATORY", message: $"DeliveryAddressDTO.StreetNumber is mandatory!");
                }

                if (string.IsNullOrEmpty(orderDto.DeliveryAddress.PostalCode))
                {
                    throw new AppException(errorCode: "ERR_DELIVERYADDRESS_POSTALCODE_MANDATORY!", message: $"DeliveryAddressDTO.PostalCode is mandatory!");
                }

                if (string.IsNullOrEmpty(orderDto.DeliveryAddress.City))
                {
                    throw new AppException(errorCode: "ERR_DELIVERYADDRESS_CITY_MANDATORY !", message: $"DeliveryAddressDTO.City is mandatory!");
                }

                if (string.IsNullOrEmpty(orderDto.DeliveryAddress.RegionCode))
                {
                    throw new AppException(errorCode: "ERR_DELIVERYADDRESS_REGIONCODE_MANDATORY ", message: $"DeliveryAddressDTO.RegionCode is mandatory!");
                }

                if (string.IsNullOrEmpty(orderDto.DeliveryAddress.CountryCode))
                {
                    throw new AppException(errorCode: "ERR_DELIVERYADDRESS_COUNTRY_MANDATORYY ", message: $"DeliveryAddressDTO.CountryCode is mandatory!");
                }
                // The country is matched on its two-letter ISO code, so a value such as a full
                // country name finds nothing and throws.
                deliveryCountry = this.unitOfWork.FindObject<Countries>(CriteriaOperator.Parse("CodeISO2 = ?", orderDto.DeliveryAddress.CountryCode));

                if (deliveryCountry == null)
                {
                    throw new AppException(errorCode: "ERR_DELIVERYADDRESS_COUNTRY_NOTFOUND ", message: $"DeliveryAddress.Country '{orderDto.DeliveryAddress.CountryCode}' not found in IPOS");
                }
                if (string.IsNullOrEmpty(orderDto.DeliveryAddress.Phone))
                {
                    throw new AppException(errorCode: "ERR_DELIVERYADDRESS_PHONE_MANDATORY ", message: $"DeliveryAddress.Phone is mandatory!");
                }
                if (string.IsNullOrEmpty(orderDto.DeliveryAddress.Email))
                {
                    throw new AppException(errorCode: "ERR_DELIVERYADDRESS_EMAIL_MANDATORY", message: $"DeliveryAddress.Email is mandatory!");
                }
            }

            // A non-zero gross value is also needed later as the divisor when receipts work out
            // the discount share for fidelity points.
            if (orderDto.GrossValueVatIncluded == 0)
            {
                throw new AppException(errorCode: "ERR_ORD_GROSSVALUE_INVALIDVALUE", message: $"Orders.GrossValueVatIncluded cannot be 0!");
            }

            decimal sumNetVatInclude = 0;
            foreach (OrderDetailDTO orderDetailDto in orderDto.OrderDetails)
            {
                sumNetVatInclude += orderDetailDto.NetRowValueVatIncluded;
               
            }
            // An empty currency code defaults to "EUR". A code that is given must exist after
            // trimming.
            if (!string.IsNullOrEmpty(orderDto.CurrencyCode))
            {
                var currency = this.unitOfWork.FindObject<Currencies>(CriteriaOperator.Parse("CurrencyId = ?", orderDto.CurrencyCode.Trim()));
                if (currency == null)
                {
                    throw new AppException(errorCode: "RR_ORD_CURRENCYCODE_NOTFOUND", message: $"Orders.CurrencyCode: '{orderDto.CurrencyCode}' not found in IPOS");
                }
            }
            else
            {
                orderDto.CurrencyCode = "EUR";
            }

            // At most one payment is accepted. SaveOrderDtoAsReceipt relies on this, because it
            // gives each payment the receipt's full total.
            if (orderDto.OrderPayments?.Count > 1)
            {
                throw new AppException(errorCode: "ERR_MAX_ONE_PAYMENT_ALLOWED", message: $"Orders.OrderPayments can't contain more than one Payment!");
            }
            // For "RVS" the code must exist in PosPaymentTypes, and for "RFA" in PaymentTypes. Any
            // other action type gets no payment-code check, although receipts still look the code
            // up in PosPaymentTypes.
            if (orderDto.OrderPayments?.Count > 0 && orderDto.ActionType == "RVS")
            {
                var posPayment = this.unitOfWork.FindObject<PosPaymentTypes>(CriteriaOperator.Parse("Code= ?", orderDto.OrderPayments[0].PaymentTypeCode));
                if (posPayment == null)
                {
                    throw new AppException(errorCode: "ERR_ORD_CODE_MANDATORY", message: $"Payment code: '{orderDto.OrderPayments[0].PaymentTypeCode}' not found!");
                }
            }
            else if (orderDto.OrderPayments?.Count > 0 && orderDto.ActionType == "RFA")
            {
                var payment = this.unitOfWork.FindObject<PaymentTypes>(CriteriaOperator.Parse("Code= ?", orderDto.OrderPayments[0].PaymentTypeCode));
                if (payment == null)
                {
                    throw new AppException(errorCode: "ERR_PAYMENT_CODE_NOTFOUND", message: $"Payment code: '{orderDto.OrderPayments[0].PaymentTypeCode}' not found!");
                }
            }

            if (orderDto.OrderPayments?.Count > 0)
            {
                decimal sumPayments = 0;
                foreach (PaymentDTO p in orderDto.OrderPayments)
                {
                    sumPayments += p.Amount;
                }
                // A given payment's amount must match NetValueVatIncluded exactly, with no rounding
                // tolerance; an order without payments skips this check.
                if (sumPayments != orderDto.NetValueVatIncluded)
                {
                    throw new AppException(errorCode: "ERR_PAYMENTS_VALUE_NOTVALID", message: $"Orders.OrderPayments value must be equal with the value of the order!");
                }
            }

            // Every fulfillment and refund row is checked before any write. A bad row in the last
            // refund therefore still stops the whole order, and nothing from it is saved.
            if (orderDto.FulfillmentsDto != null)
            {
                foreach (var fulfillmentDTO in orderDto.FulfillmentsDto)
                {
                    CheckOrderDetails(fulfillmentDTO.FulfillementOrderDetails, createStore);
                }
            }

            if (orderDto.RefundsDto != null)
            {
                foreach (RefundsDTO refundDTO in orderDto.RefundsDto)
                {
                    CheckOrderDetails(refundDTO.RefundOrderDetails, createStore);
                }
            }
            #endregion

            #region Convert ordersDTO as DataBase entities
            // This user is set as cashier on every receipt written by this import.
            var adminUser = this.unitOfWork.FindObject<SecuritySystemUser>(CriteriaOperator.Parse("UserName = 'Admin'"));
            var orderCurrency = this.unitOfWork.FindObject<Currencies>(CriteriaOperator.Parse("CurrencyId = ?", orderDto.CurrencyCode));

            // An order is identified by OrderNumber together with the create store. When one
            // already exists, only its OrderId is copied into the DTO and the stored order is not
            // rewritten from this DTO.
            Orders localOrder = this.unitOfWork.FindObject<Orders>(CriteriaOperator.Parse("OrderNumber = ? AND CreateStoreId = ?", orderDto.OrderNumber, createStore.StoreId));
            if (localOrder == null)
            {
                orderDto = this.SaveOrderDtoAsOrder(orderDto, createStore, deliveryStore, orderType, invoiceContact, deliveryCountry, adminUser, orderCurrency);
            }
            else orderDto.OrderId = localOrder.OrderId;

            // Reservations for the order are removed before any receipt is written. They are saved
            // again below only when fulfillments or refunds are present, so an order with neither
            // ends up with its reservations removed.
            this.DeleteMovementReservationForOrders(orderDto, createStore);

            if (orderDto.FulfillmentsDto != null)
            {
                foreach (var fulfillmentDTO in orderDto.FulfillmentsDto)
                {
                    // Each fulfillment becomes a sale receipt with sign +1. A fulfillment whose
                    // receipt already exists is skipped inside SaveOrderDtoAsReceipt.
                    SaveOrderDtoAsReceipt(orderDto, createStore, deliveryStore, orderType, invoiceContact, deliveryCountry, adminUser, orderCurrency, 1, fulfillmentDTO.Id, fulfillmentDTO.CreateTime,fulfillmentDTO.FulfillementOrderDetails);
                }
                // SaleState becomes Fulfilled whenever the fulfillment list is non-null, even if
                // it is empty.
                orderDto.SaleState = SaleState.Fulfilled;
            }

            if (orderDto.RefundsDto != null)
            {
                foreach (RefundsDTO refundDTO in orderDto.RefundsDto)
                {
                    // A refund is written only if at least one of its row numbers matches a row of
                    // some fulfillment in this same DTO. Example: refund rows {3} against
                    // fulfillment rows {1, 2} are skipped, and with no fulfillment list no refund
                    // is written at all.
                    if (orderDto.FulfillmentsDto != null && refundDTO.RefundOrderDetails.Any(rod => orderDto.FulfillmentsDto.Any(f => f.FulfillementOrderDetails.Any(fod => fod.RowNumber == rod.RowNumber))))
                    {
                        SaveOrderDtoAsReceipt(orderDto, createStore, deliveryStore, orderType, invoiceContact, deliveryCountry, adminUser, orderCurrency, -1, refundDTO.Id, refundDTO.CreateTime, refundDTO.RefundOrderDetails);
                    }
                }
            }

            if (orderDto.FulfillmentsDto != null || orderDto.RefundsDto != null)
            {
                SaveMovementsReservationForOrders(orderDto, orderCurrency, createStore); 
            }
            #endregion

            // All objects created above stay in the unit of work until this single commit. An
            // exception thrown earlier means this call commits none of them.
            unitOfWork.CommitChanges();

            return orderDto;
        }

        #region Private methods

        /// <summary>
        /// Checks each fulfillment or refund row before anything is written. The product is
        /// identified by the first field present, in this order: style id, style code, enabled
        /// barcode, then product code. A row with none of these gets no product check here.
        /// </summary>
        private void CheckOrderDetails(List<OrderDetailDTO> orderDetailsDTO, Stores createStore)
        {

            // Rows are checked in order and the first failing rule throws. A null list throws when
            // it is iterated.
            foreach (var orderDetailDto in orderDetailsDTO)
            {
                if (orderDetailDto.StyleId != null)
                {
                    var style = this.unitOfWork.GetObjectByKey<Styles>(orderDetailDto.StyleId);
                    if (style == null)
                    {
                        throw new AppException(errorCode: "ERR_ORD_STYLEID_NOTFOUND", message: $"OrderDetails.StyleId: '{orderDetailDto.StyleId}' not found in IPOS!");
                    }
                }
                else if (!string.IsNullOrEmpty(orderDetailDto.StyleCode))
                {
                    var styleByCode = this.unitOfWork.FindObject<Styles>(CriteriaOperator.Parse("Code= ?", orderDetailDto.StyleCode));
                    if (styleByCode == null)
                    {
                        throw new AppException(errorCode: "ERR_ORD_STYLECODE_NOTFOUND", message: $"OrderDetails.StyleCode: '{orderDetailDto.StyleCode}' not found in IPOS!");
                    }
                }
                else if (!string.IsNullOrEmpty(orderDetailDto.Barcode))
                {
                    var styleByBarcode = this.unitOfWork.FindObject<StyleBarcodes>(CriteriaOperator.Parse("Barcode = ? AND IsEnabled = 1", orderDetailDto.Barcode));
                    if (styleByBarcode == null)
                    {
                        throw new AppException(errorCode: "ERR_ORD_BARCODE_NOTFOUND", message: $"OrderDetails.Barcode: '{orderDetailDto.Barcode}' not found in IPOS!");
                    }
                }
                else if (!string.IsNullOrEmpty(orderDetailDto.ProductCode))
                {
                    var productByCode = this.unitOfWork.FindObject<Products>(CriteriaOperator.Parse("Code= ?", orderDetailDto.ProductCode));
                    if (productByCode == null)
                    {
                        throw new AppException(errorCode: "ERR_ORD_PRODUCTCODE_NOTFOUND", $"OrderDetails.ProductCode: '{orderDetailDto.ProductCode}' not found in IPOS!");
                    }
                }

                // A zero unit price is rejected even when the quantity is also zero.
                if (orderDetailDto.GrossUnitValueVatIncluded == 0)
                {
                    throw new AppException(errorCode: "ERR_ORD_GROSSVALUE_INVALIDVALUE", $"OrderDetail.GrossUnitValueVatIncluded cannot be 0!");
                }

                // The row arithmetic must match exactly, with no rounding. Example: 25.00 × 2 −
                // 5.00 = 45.00, so NetRowValueVatIncluded must be 45.00; 44.99 throws.
                if ((orderDetailDto.GrossUnitValueVatIncluded * orderDetailDto.Quantity) - orderDetailDto.RowDiscountValue != orderDetailDto.NetRowValueVatIncluded)
                {
                    throw new AppException(errorCode: "ERR_ORD_CODE_MANDATORY", $"OrderDetail.GrossUnitValueVatIncluded * OrderDetail.Quantity) - OrderDetail.RowDiscountValue must be equal with orderDetailDto.NetRowValueVatIncluded");
                }

                // The VAT code, when given, is looked up within the country of the create store's
                // company. Otherwise the rate is matched within that country, stored as a
                // percentage: a VatRate of 0.19 is searched as 19.
                if (!string.IsNullOrEmpty(orderDetailDto.VatCode))
                {
                    var vatFromVatCode = this.unitOfWork.FindObject<CountryVats>(CriteriaOperator.Parse("Code = ? AND CountryId = ?", orderDetailDto.VatCode, createStore.CompanyId.CountryId));
                    if (vatFromVatCode == null)
                    {
                        throw new AppException(errorCode: "ERR_ORD_VATCODE_NOTFOUND", message: $"OrderDetail.VatCode: '{orderDetailDto.VatCode}' not found in IPOS in CountryVats");
                    }
                }else
                {
                    var vatFromVatRate = this.unitOfWork.FindObject<CountryVats>(CriteriaOperator.Parse("Rate=? AND CountryId=?", orderDetailDto.VatRate*100, createStore.CompanyId.CountryId));
                    if (vatFromVatRate == null)
                    {
                        throw new AppException(errorCode: "ERR_ORD_VATRATE_NOTFOUND", message: $"OrderDetail.VatRate: '{(orderDetailDto.VatRate * 100)}' not found in IPOS in CountryVats");
                    }
                }

                // The sum check runs only when the row has both a non-zero RowDiscountValue and at
                // least one discount line. Example: lines of 3.00 and 2.00 need a RowDiscountValue
                // of 5.00.
                if (orderDetailDto.RowDiscountValue != 0 && orderDetailDto.OrderDetailDiscounts?.Count > 0)
                {
                    decimal sumDiscountValue = 0;
                    foreach (OrderDetailDiscountsDTO detailDiscount in orderDetailDto.OrderDetailDiscounts)
                    {
                        sumDiscountValue += detailDiscount.DiscountValue;
                    }
                    if (sumDiscountValue != orderDetailDto.RowDiscountValue)
                    {
                        throw new AppException(errorCode: "ERR_ORD_PRODUCTDISCOUNT_INVALIDVALUE", message: $"OrderDetail.RowDiscountValue must be equal with sum(orderDetail.OrderDetailDiscounts");
                    }
                }

                // Discount cause codes are checked whenever lines exist, even when
                // RowDiscountValue is zero and the sum check above was skipped.
                if (orderDetailDto.OrderDetailDiscounts != null)
                {
                    foreach (OrderDetailDiscountsDTO detailDiscount in orderDetailDto.OrderDetailDiscounts)
                    {
                        var discountCause = this.unitOfWork.FindObject<DiscountCauses>(CriteriaOperator.Parse("Code=?", detailDiscount.DiscountCauseCode));
                        if (discountCause == null)
                        {
                            throw new AppException(errorCode: "ERR_ORD_DISCOUNTCAUSE_NOTFOUND", message: $"detailDiscount.DiscountCauseCode: '{detailDiscount.DiscountCauseCode}' not found in IPOS!");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one receipt for a fulfillment (transactionSign 1) or a refund (-1). It adds a
        /// movement per row with its discounts, fidelity points from the contact's first card, and
        /// the order's payment, all in the unit of work that the caller commits.
        /// </summary>
        private void SaveOrderDtoAsReceipt(OrderDTO orderDto, Stores createStore, Stores deliveryStore, OrderTypes orderType, Contacts contact, Countries deliveryCountry, SecuritySystemUser adminUser, Currencies currency, int transactionSign, string fulfillmentId, DateTime actionTime, List<OrderDetailDTO> orderDetails)
        {
            // This value is a percentage: orders discounted by more than 12% of their gross value
            // earn half points.
            int maxFullPointsDiscountPercent = 12;
            // A receipt with the same create store, cash register 0, order number and fulfillment
            // or refund id in Notes means this one was already written, so nothing is added and a
            // re-sent order creates no duplicates.
            if (unitOfWork.Query<Receipts>().Any(r => r.StoreId == createStore && r.CashRegister == 0 && r.ReceiptFiscalNumber == orderDto.OrderNumber && r.Notes == fulfillmentId))
            {
                return;
            }
            
            // ReceiptNumber keeps the order number modulo 32767 so that it fits a short. Example:
            // order 40000 gets 7233, while ReceiptFiscalNumber keeps 40000. DiscountValue is the
            // whole order's discount, not this receipt's share.
            var receipt = new Receipts(unitOfWork)
            {
                ReceiptId = System.Guid.NewGuid(),
                StoreId = createStore,
                CashRegister = 0,
                ContactId = contact,
                TransactionSign = transactionSign,
                OrderId = orderDto.OrderId,
                CreateTime = actionTime,
                Day = actionTime.Date,
                ReceiptNumber = (short)(orderDto.OrderNumber % 32767),
                ReceiptFiscalNumber = orderDto.OrderNumber,
                TotalAmount = 0,
                DiscountValue = orderDto.DiscountValue,
                CashierUserId = adminUser,
                ReceiptType = 'E',
                ReceivedTime = DateTime.Now,
                Notes = fulfillmentId
            };

            // The total covers only the rows of this fulfillment or refund, summed as given. The
            // direction is carried by TransactionSign, not by the sign of the amount.
            foreach (OrderDetailDTO orderDetailDTO in orderDetails)
            {
                receipt.TotalAmount += orderDetailDTO.NetRowValueVatIncluded;
            }

            FidelityCards fidelityCard = null;

            // Only the contact's first fidelity card is used. A contact without cards gets no
            // card, no points, and null FidelityCardId on the movements.
            if (contact.FidelityCardsCollection.Count > 0)
            {
                fidelityCard = contact.FidelityCardsCollection[0];
                receipt.FidelityCardId = fidelityCard.ContactId.ContactId;
                decimal gainedPointsFactor = 1;
                // Example: gross 200.00 with discount 30.00 gives 0.15, which is above 0.12, so
                // the factor is 0.5; a receipt total of 170.00 then earns 85 points. The ratio
                // uses order-level values even when the receipt holds only some rows.
                if (orderDto.DiscountValue / orderDto.GrossValueVatIncluded > maxFullPointsDiscountPercent / 100m)
                {
                    gainedPointsFactor = 0.5m;
                }
                // The int cast drops the fraction: 170.90 × 1 earns 170 points.
                receipt.GainedPoints = (int) (receipt.TotalAmount * gainedPointsFactor);
                receipt.UsedPoints = null;  //pana se introduc plati in lei ramane null
            }

            Causes saleCause = unitOfWork.GetObjectByKey<Causes>(3); //Sale Cause

            IQueryable<CountryVats> queryCountryVat = this.unitOfWork.Query<CountryVats>().Where( cv => cv.CountryId == receipt.StoreId.CompanyId.CountryId );

            foreach (OrderDetailDTO orderDetailDTO in orderDetails)
            {
                CountryVats countryVat;
                if (!string.IsNullOrEmpty(orderDetailDTO.VatCode)) //daca e completat vatCode-ul il cautam dupa acela daca nu il cautam dupa vatRate
                {
                    // The VAT lookup repeats the rule from CheckOrderDetails. Since every row
                    // passed that check, countryVat is not null here.
                    countryVat = this.unitOfWork.FindObject<CountryVats>(CriteriaOperator.Parse("Code=? AND CountryId=?", orderDetailDTO.VatCode, createStore.CompanyId.CountryId));
                }
                else
                {
                    countryVat = this.unitOfWork.FindObject<CountryVats>(CriteriaOperator.Parse("Rate=? AND CountryId=?", orderDetailDTO.VatRate * 100, createStore.CompanyId.CountryId));
                }
                // The movement is created as a sale with a positive quantity; refunds are adjusted
                // right after.
                Movements salesMovement = this.CreateSalesMovement(currency, receipt, fidelityCard, saleCause, countryVat, orderDetailDTO, orderDto.OrderNumber);
                // For refunds the cause becomes the one with key 11 and the quantity is negated.
                // Example: 2 returned items are stored as -2.
                if (transactionSign < 0)
                {
                    Causes cause = unitOfWork.GetObjectByKey<Causes>(11); //Cause type reservation return
                    salesMovement.CauseId = cause;
                    salesMovement.Quantity = -1 * orderDetailDTO.Quantity;
                }
                receipt.MovementsCollection.Add(salesMovement);
                // Each discount line is tied to its movement through MovementId and looks up its
                // cause by code, which CheckOrderDetails has already confirmed exists.
                if (orderDetailDTO.OrderDetailDiscounts != null)
                {
                    foreach (OrderDetailDiscountsDTO orderDetailDiscountDTO in orderDetailDTO.OrderDetailDiscounts)
                    {
                        var movementDiscounts = new MovementDiscounts(this.unitOfWork);
                        movementDiscounts.MovementId = salesMovement;
                        movementDiscounts.DiscountCauseId = this.unitOfWork.FindObject<DiscountCauses>(CriteriaOperator.Parse("Code = ?", orderDetailDiscountDTO.DiscountCauseCode));
                        movementDiscounts.DiscountValue = orderDetailDiscountDTO.DiscountValue;
                    }
                }
            }

            // Select is lazy, so the ReceiptPayments objects are only created when AddRange
            // enumerates them below. Each payment takes the receipt's own TotalAmount rather than
            // the payment's Amount, so a partial fulfillment's payment covers only its rows.
            IEnumerable<ReceiptPayments> receiptPayments = (orderDto.OrderPayments ?? new List<PaymentDTO>()).Select(op =>
            {
                ReceiptPayments payment = new ReceiptPayments(this.unitOfWork);
                payment.ReceiptId = receipt;
                payment.ReceiptPaymentId = Guid.NewGuid();
                payment.PosPaymentTypeId = this.unitOfWork.FindObject<PosPaymentTypes>(CriteriaOperator.Parse("Code = ?", op.PaymentTypeCode));
                payment.Amount = receipt.TotalAmount;
                return payment;
            });

            // With at most one payment allowed by validation, each receipt gets zero or one
            // payment row.
            receipt.ReceiptPaymentsCollection.AddRange(receiptPayments);
        }

        
        /// <summary>
        /// Builds one sale movement for a receipt row, copying store, cash register, time, contact
        /// and cashier from the receipt so that the movement and its receipt agree.
        /// </summary>
        private Movements CreateSalesMovement(Currencies currency, Receipts receipt, FidelityCards fidelityCard, Causes saleCause, CountryVats countryVat, OrderDetailDTO orderDetailDTO, int orderNumber)
        {
            // NetUnitValueVatIncluded is the row net divided by quantity, rounded to 2 places:
            // 45.00 over 2 gives 22.50, and 10.00 over 3 gives 3.33. A zero quantity makes this
            // decimal division throw. VatRate is stored as a percentage (0.19 becomes 19), and
            // VatId comes from the VAT row matched by the caller.
            var movement = new Movements(this.unitOfWork)
            {
                MovementNumber = 0,
                StoreId = receipt.StoreId,
                CashRegister = receipt.CashRegister,
                Year = (short)receipt.CreateTime.Year,
                MovementTime = receipt.CreateTime,
                SystemTime = DateTime.Now,
                CauseId = saleCause,
                StyleId = GetStyleFromOrderDetailDTO(orderDetailDTO),
                Quantity = orderDetailDTO.Quantity,
                CurrencyId = currency,
                CSO = 'C',
                RelatedClientId = receipt.ContactId,
                FidelityCardId = fidelityCard,
                GrossUnitValueVatIncluded = orderDetailDTO.GrossUnitValueVatIncluded,
                NetUnitValueVatIncluded = Math.Round(orderDetailDTO.NetRowValueVatIncluded / orderDetailDTO.Quantity, 2),
                NetRowValueVatIncluded = orderDetailDTO.NetRowValueVatIncluded,
                RowDiscountValue = orderDetailDTO.RowDiscountValue,
                VatRate = Convert.ToSingle(orderDetailDTO.VatRate * 100),
                VatId = countryVat.VatId,
                CashierUserId = receipt.CashierUserId,
                ReceiptId = receipt,
                ReceiptNumber = (short)(orderNumber % 32767),
                ReceiptRowIndex = orderDetailDTO.RowNumber,
                Barcode = orderDetailDTO.Barcode
            };
            return movement;
        }

        /// <summary>
        /// Builds a reservation movement for one order row in the given store and currency, with a
        /// caller-supplied quantity. It is dated at the order's creation time rather than at the
        /// time of the fulfillment or refund.
        /// </summary>
        private Movements CreateReservationMovement(OrderDetailDTO orderDetailDTO, decimal quantity, OrderDTO orderDTO, Stores store, Currencies currency)
        {
            DateTime orderCreateDate = orderDTO.CreateTime.Date;
            
            // The cause is the one with key 111, and Notes holds the order number as text, so
            // reservation movements carry the order number only in Notes.
            var movement = new Movements(unitOfWork)
            {
                MovementNumber = 0,
                StoreId =  store,
                CashRegister = 0,
                Year = (short)orderCreateDate.Year,
                MovementTime = orderDTO.CreateTime,
                SystemTime = DateTime.Now,
                CauseId =  unitOfWork.GetObjectByKey<Causes>(111),
                StyleId = GetStyleFromOrderDetailDTO(orderDetailDTO),
                Quantity = quantity,
                CurrencyId = currency,
                CSO = 'C',
                Notes = orderDTO.OrderNumber.ToString()
            };

            return movement;
        }

        #endregion
    }
}
