/*
 * Reads store day closures and accounting registrations out of the shared unitOfWork and maps them
 * into API model objects, and removes or creates order-related receipt and movement records. For
 * each closure, GetStoreDayClosures gathers its VAT rows, money movements and receipts. The
 * receipts are those created after the previous closure of the same store and cash register, which
 * GetPreviousStoreDayClose finds. GetAccountantRegistrations returns registrations from a start
 * date in a fixed sort order. The order methods work from an OrderDTO: one deletes a matching
 * receipt and its children and commits, and the other two delete or create movements without
 * committing.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DordeTor.Models;
using IposCoreWebApi.Models;
using IposCoreXPO.HQR;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DordeTor
{
    public partial class IOManager
    {
        #region StoreDayClose
        /// <summary>
        /// Builds one StoreDayClosure per closure certified in the given range, optionally for one
        /// store. It nests VAT rows, money movements and the receipts rung up since the previous
        /// closure, each with its rows, row discounts and payments.
        /// </summary>
        public List<StoreDayClosure> GetStoreDayClosures(DateTime fromDate, DateTime toDate, int? storeId = null)
        {
            List<StoreDayClosure> storeDayClosureList = new List<StoreDayClosure>();
            // Both bounds are exclusive, so a closure certified exactly at fromDate or toDate is
            // left out. The query is deferred, so the optional store filter below is added before
            // anything runs.
            var storeDayClosures = (unitOfWork.Query<StoreDayCloses>().Where(x => x.CertifyTime > fromDate && x.CertifyTime < toDate));

            // A null storeId means every store; otherwise the match is on the id of the closure's
            // store.
            if (storeId != null)
            {
                storeDayClosures = storeDayClosures.Where(x => x.StoreId.StoreId == storeId);
            }

            foreach (StoreDayCloses sdc in storeDayClosures)
            {
                // The child lists start empty, so a closure with no VAT rows, movements or
                // receipts yields empty lists, not null.
                StoreDayClosure storeDayClosure = new StoreDayClosure()
                {
                    StoreDayCloseId = sdc.StoreDayCloseId,
                    StoreId = sdc.StoreId.StoreId,
                    StoreCode = sdc.StoreId.Code,
                    CashRegister = sdc.CashRegister,
                    CreateTime = sdc.CertifyTime,
                    Username = sdc.UserId.UserName,
                    Vats = new List<StoreDayClosureVats>(),
                    MoneyMovements = new List<Models.MoneyMovements>(),
                    Receipts = new List<Receipt>()
                };

                foreach (StoreDayCloseVats sdcVat in sdc.StoreDayCloseVatsCollection)
                {
                    StoreDayClosureVats storeDayClosureVats = new StoreDayClosureVats()
                    {
                        VatId = sdcVat.VatId.VatId,
                        VatCode = sdcVat.VatId.Code,
                        VatRate = sdcVat.VatRate,
                        VatValue = sdcVat.VatValue,
                        ValueVatExcluded = sdcVat.ValueVatExcluded,
                        ValueVatIncluded = sdcVat.ValueVatIncluded,
                        DocumentType = sdcVat.DocumentType
                    };

                    storeDayClosure.Vats.Add(storeDayClosureVats);
                }

                // Both the persistent class and the API model are called MoneyMovements and both
                // namespaces are imported, so each is qualified by namespace. The cause and
                // payment codes come from related objects.
                foreach (IposCoreXPO.HQR.MoneyMovements mm in sdc.MoneyMovementsCollection)
                {
                    Models.MoneyMovements moneyMovements = new Models.MoneyMovements()
                    {
                        MoneyMovementId = mm.MoneyMovementId,
                        CreateTime = mm.CreateTime,
                        Amount = mm.Amount,
                        CauseCode = mm.CauseAccountantKeyId.Code,
                        PaymentTypeCode = mm.PosPaymentTypeId.Code,
                        Notes = mm.Notes
                    };
                    storeDayClosure.MoneyMovements.Add(moneyMovements);
                }

                // Takes the most recently certified closure of the same store and cash register
                // before this one. Its time, or the earliest time when there is none, is the lower
                // bound of the receipt window below.
                StoreDayCloses previousSDC = GetPreviousStoreDayClose(sdc);
                DateTime previousCertifyTime = previousSDC != null ? previousSDC.CertifyTime : DateTime.MinValue;

                // The window is open on both sides. For a previous closure at 20:00 on one day and
                // this one at 20:00 the next, only receipts strictly between those times count. A
                // receipt stamped exactly at a certify time falls into neither closure. This query
                // runs once per closure.
                foreach (Receipts receipt in unitOfWork.Query<Receipts>().Where(x => x.CreateTime > previousCertifyTime && x.CreateTime < sdc.CertifyTime && x.StoreId.StoreId == sdc.StoreId.StoreId &&
                                                                                                             x.CashRegister == sdc.CashRegister))
                {

                    Receipt rec = new Receipt()
                    {
                        ReceiptId = receipt.ReceiptId,
                        StoreId = receipt.StoreId.StoreId,
                        StoreCode = receipt.StoreId.Code,
                        CashRegister = receipt.CashRegister,
                        CreateTime = receipt.CreateTime,
                        FiscalPrinterReceiptNumber = receipt.ReceiptFiscalNumber,
                        ReceiptNumber = receipt.ReceiptNumber,
                        ContactId = receipt.ContactId?.ContactId,
                        DiscountValue = receipt.DiscountValue,
                        InvoiceContactId = receipt.InvoiceContactId?.ContactId,
                        InvoiceDate = receipt.InvoiceDate,
                        InvoiceNumber = receipt.InvoiceNumber,
                        ReceiptType = receipt.ReceiptType,
                        AmountVatIncluded = receipt.TotalAmount,
                        TransactionSign = receipt.TransactionSign,
                        Notes = receipt.Notes,
                        FiscalPrinterSerialNumber = receipt.FiscalPrinterSN,
                        FiscalPrinterZReportNumber = receipt.ZReportNumber,
                        Rows = new List<ReceiptRow>(),
                        Payments = new List<ReceiptPayment>(),
                        Discounts = new List<ReceiptDiscount>(),
                        Vats = new List<ReceiptVat>(),
                    };

                    // Only the first invoice linked to the receipt is used. InvoiceId stays unset
                    // when there is none.
                    if (receipt.InvoicesCollection.Count > 0)
                        rec.InvoiceId = receipt.InvoicesCollection[0].InvoiceId;

                    // Rows come from the movements linked to this receipt and are projected in the
                    // query. ReceiptRowId carries the MovementId, which the discount lookup below
                    // relies on.
                    rec.Rows = unitOfWork.Query<Movements>().Where(m => m.ReceiptId.ReceiptId == receipt.ReceiptId).Select(mov => new ReceiptRow()
                    {
                        ReceiptRowId = mov.MovementId,
                        Quantity = mov.Quantity,
                        Barcode = mov.Barcode,
                        RowIndex = mov.ReceiptRowIndex,
                        ProductCode = mov.StyleId.ProductId.Code,
                        ProductId = mov.StyleId.ProductId.ProductId,
                        StyleId = mov.StyleId.StyleId,
                        StyleCode = mov.StyleId.Code,
                        ProductFamilyCode = mov.StyleId.ProductId.ProductSubfamilyId.ProductFamilyId.Code,
                        ProductSubfamilyCode = mov.StyleId.ProductId.ProductSubfamilyId.Code,
                        GrossUnitValueVatIncluded = mov.GrossUnitValueVatIncluded,
                        RowDiscountValue = mov.RowDiscountValue,
                        NetRowValueVatIncluded = mov.NetRowValueVatIncluded,
                        NetUnitValueVatExcluded = mov.NetUnitValueVatExcluded,
                        VatCode = mov.VatId.Code,
                        VatRate = mov.VatRate,
                        Notes = mov.Notes
                    }).ToList();

                    foreach (ReceiptRow row in rec.Rows)
                    {
                        // When the movement's barcode is not a known style barcode, a barcode of
                        // the same style is used instead, or null if the style has none. No
                        // ordering is applied, so which barcode is taken is not fixed here.
                        if (!unitOfWork.Query<StyleBarcodes>().Any(x => x.Barcode == row.Barcode))
                        {
                            row.Barcode = unitOfWork.Query<StyleBarcodes>().FirstOrDefault(x => x.StyleId.StyleId == row.StyleId)?.Barcode;
                        }

                        // Each row discount's cause code is the promotion code when a promotion is
                        // set, otherwise the discount cause code.
                        row.Discounts = unitOfWork.Query<MovementDiscounts>().Where(x => x.MovementId.MovementId == row.ReceiptRowId).Select(x => new ReceiptRow.ReceiptDiscountRow()
                        {
                            ReceiptDiscountRowId = x.MovementDiscountId,
                            DiscountCauseCode = x.PromotionId != null ? x.PromotionId.Code : x.DiscountCauseId.Code,
                            DiscountValue = x.DiscountValue,
                            DiscountPercentage = x.DiscountPercentage
                        }).ToList();
                    }

                    // Payments are taken from the receipt's own collection, with the payment type
                    // given both as id and as code.
                    foreach (ReceiptPayments rp in receipt.ReceiptPaymentsCollection)
                    {
                        ReceiptPayment pay = new ReceiptPayment()
                        {
                            ReceiptPaymentId = rp.ReceiptPaymentId,
                            PaymentTypeId = rp.PosPaymentTypeId.PosPaymentTypeId,
                            PaymentTypeCode = rp.PosPaymentTypeId.Code,
                            Amount = rp.Amount,
                            VoucherCode = rp.VoucherCode
                        };
                        rec.Payments.Add(pay);
                    }
                    storeDayClosure.Receipts.Add(rec);
                }

                foreach (AccountantRegistrations ar in sdc.AccountantRegistrationsCollection)
                {
                    AccountantRegistration accountantRegistration = new AccountantRegistration()
                    {
                        InternalId = ar.AccountantRegistrationGuid,
                        CompanyId = ar.CompanyId.CompanyId,
                        CompanyCode = ar.CompanyId.Code,
                        StoreId = ar.StoreId.StoreId,
                        StoreCode = ar.StoreId.Code,
                        RegistrationNumber = ar.RegistrationNumber,
                        RowNumber = ar.RowNumber,
                        RegistrationDate = ar.Date,
                        AccountantCause = ar.AccountantCause,
                        AccountantCode = ar.AccountantCode,
                        DocumentNumber = ar.DocumentNumber,
                        DocumentDate = ar.DocumentDate,
                        Debit = ar.Debit,
                        Credit = ar.Credit,
                        DebitCreditSign = ar.DebitCreditSign,
                        ValueVatExcluded = ar.ValueVatExcluded,
                        VatCode = ar.VatCode,
                        VatRate = ar.VatRate,
                        VatValue = ar.VatValue,
                        Notes = ar.Notes,
                        CreateTime = ar.CreateTime,
                        RegistrationType = ar.RegistrationType,
                        TotalDocumentValue = ar.TotalDocumentValue,
                        TotalDocumentVatValue = ar.TotalDocumentVatValue
                    };
                }
                storeDayClosureList.Add(storeDayClosure);
            }

            return storeDayClosureList;
        }


        /// <summary>
        /// Returns the closure with the latest CertifyTime strictly before this one's, for the same
        /// store object and cash register, or null when none exists. The caller then starts the
        /// receipt window at DateTime.MinValue.
        /// </summary>
        private StoreDayCloses GetPreviousStoreDayClose(StoreDayCloses sdc)
        {
            return unitOfWork.Query<StoreDayCloses>().Where(x => x.CertifyTime < sdc.CertifyTime && x.StoreId == sdc.StoreId && x.CashRegister == sdc.CashRegister).OrderByDescending(x => x.CertifyTime).FirstOrDefault();
        }
        #endregion
        #region AccountantRegistrations
        /// <summary>
        /// Returns registrations whose DocumentDate is on or after fromDate, for company id 1 only
        /// and optionally one store. They are sorted by document date, store, registration number
        /// and row number, so the rows of a registration stay together.
        /// </summary>
        public IList<AccountantRegistration> GetAccountantRegistrations(DateTime fromDate, int? storeId = null)
        {
            IList<AccountantRegistration> registrations = new List<AccountantRegistration>();
            // The lower bound is inclusive and there is no upper bound, so everything from
            // fromDate onward is returned.
            var data = unitOfWork.Query<AccountantRegistrations>().Where(x => x.DocumentDate >= fromDate && x.CompanyId.CompanyId == 1);
            if (storeId != null)
            {
                data = data.Where(x => x.StoreId.StoreId == storeId);
            }

            data = data.OrderBy(x => x.DocumentDate).ThenBy(x => x.StoreId).ThenBy(x => x.RegistrationNumber).ThenBy(x => x.RowNumber);

            foreach (AccountantRegistrations ar in data)
            {
                // CurrencyId is reached through the store's country. CountryVatCode is filled from
                // the same VatCode field as VatCode, so the two always hold the same value here.
                AccountantRegistration accountantRegistration = new AccountantRegistration()
                {
                    InternalId = ar.AccountantRegistrationGuid,
                    AccountantRegistrationId = ar.AccountantRegistrationId,
                    CompanyId = ar.CompanyId.CompanyId,
                    CompanyCode = ar.CompanyId.Code,
                    StoreId = ar.StoreId.StoreId,
                    StoreCode = ar.StoreId.Code,
                    RegistrationNumber = ar.RegistrationNumber,
                    RowNumber = ar.RowNumber,
                    RegistrationDate = ar.Date,
                    AccountantCause = ar.AccountantCause,
                    AccountantCode = ar.AccountantCode,
                    DocumentNumber = ar.DocumentNumber,
                    DocumentDate = ar.DocumentDate,
                    Debit = ar.Debit,
                    Credit = ar.Credit,
                    DebitCreditSign = ar.DebitCreditSign,
                    ValueVatExcluded = ar.ValueVatExcluded,
                    VatCode = ar.VatCode,
                    VatRate = ar.VatRate,
                    VatValue = ar.VatValue,
                    Notes = ar.Notes,
                    CreateTime = ar.CreateTime,
                    RegistrationType = ar.RegistrationType,
                    TotalDocumentValue = ar.TotalDocumentValue,
                    TotalDocumentVatValue = ar.TotalDocumentVatValue,
                    CurrencyId = ar.StoreId.CountryId.CurrencyId.CurrencyId,
                    StoreExternalCode = ar.StoreId.ExternalCode,
                    CountryVatCode = ar.VatCode
                };
                // ContactId is optional on the registration and keeps its default when no contact
                // is linked.
                if (ar.ContactId != null)
                {
                    accountantRegistration.ContactId = ar.ContactId.ContactId;
                }

                registrations.Add(accountantRegistration);
            }
            return registrations;
        }
        #endregion
        #region Order
        #region Order Create
        /// <summary>
        /// Deletes the receipt recorded for an order, with its payments, movements and movement
        /// discounts, and then commits the unit of work.
        /// </summary>
        public void DeleteTransactionForCancelOrders(OrderDTO order)
        {
            Stores store = unitOfWork.FindObject<Stores>(CriteriaOperator.Parse("Code= ?", order.CreateStoreCode));
            // The receipt is matched when its fiscal number equals the order number, its Day
            // equals the date part of the order's CreateTime, and its store is the one found by
            // CreateStoreCode.
            Receipts receipt = unitOfWork.FindObject<Receipts>
           (CriteriaOperator.Parse("ReceiptFiscalNumber = ? AND Day = ? AND StoreId = ?", order.OrderNumber, order.CreateTime.Date, store));
            if (receipt != null)
            {
                // Children are deleted before their parents: payments first, then each movement's
                // discounts, then the movements, and the receipt last.
                unitOfWork.Delete(receipt.ReceiptPaymentsCollection);
                foreach (var movement in receipt.MovementsCollection)
                {
                    unitOfWork.Delete(movement.MovementDiscountsCollection);
                }
                unitOfWork.Delete(receipt.MovementsCollection);
                unitOfWork.Delete(receipt);
            }
            // The commit runs even when no receipt was found, so any other pending changes in the
            // unit of work are saved either way.
            unitOfWork.CommitChanges();
        }

        private void DeleteMovementReservationForOrders(OrderDTO orderDto, Stores store)
        {

            // Matches movements at cash register 0 with cause id 111 whose MovementTime equals the
            // order's CreateTime exactly and whose Notes equal the order number as text.
            IQueryable<Movements> movements = unitOfWork.Query<Movements>()
               .Where(x => x.StoreId == store && x.CashRegister == 0 && x.CauseId.CauseId == 111 && x.MovementTime == orderDto.CreateTime && x.Notes == orderDto.OrderNumber.ToString());
            // The list is materialized before deletion. Nothing is committed here, so the caller's
            // commit decides whether the delete persists.
            unitOfWork.Delete(movements.ToList());
        }

        /// <summary>
        /// For each order detail, works out the quantity neither fulfilled nor refunded and passes
        /// it to CreateReservationMovement when it is positive. Nothing is committed here.
        /// </summary>
        private void SaveMovementsReservationForOrders(OrderDTO orderDto, Currencies currency, Stores store)
        {
            foreach (OrderDetailDTO orderDetail in orderDto.OrderDetails)
            {
                decimal fulfilled = 0;
                decimal refunded = 0;
                if (orderDto.FulfillmentsDto != null)
                {
                    foreach (FulfillmentDto fulfillment in orderDto.FulfillmentsDto)
                    {
                        // Fulfilled quantity is summed across every fulfillment for lines with the
                        // same row number. A null fulfillment list counts as zero, and refunds are
                        // summed the same way below.
                        fulfilled += fulfillment.FulfillementOrderDetails.Where(x => x.RowNumber == orderDetail.RowNumber).Sum(x => x.Quantity);
                    }
                }

                if (orderDto.RefundsDto != null)
                {
                    foreach (RefundsDTO refund in orderDto.RefundsDto)
                    {
                        refunded += refund.RefundOrderDetails.Where(x => x.RowNumber == orderDetail.RowNumber).Sum(x => x.Quantity);
                    }
                }

                // For example, a row ordered with quantity 5, with 2 fulfilled and 1 refunded,
                // leaves 2 missing.
                decimal missing = orderDetail.Quantity - fulfilled - refunded;
                // A result of zero or below, as when a row is fully fulfilled or more was refunded
                // than ordered, creates no movement.
                if (missing > 0)
                {
                    CreateReservationMovement(orderDetail, missing, orderDto, store, currency);
                }
            }
        }
        #endregion
        #endregion
    }
}
