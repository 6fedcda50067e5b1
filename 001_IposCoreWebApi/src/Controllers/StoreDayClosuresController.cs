/*
 * Builds a nested report of store day closures certified inside a time window, optionally limited
 * to one store, by reading HQR entities through the injected UnitOfWork. Each closure gets its VAT
 * lines and money movements. It also gets the receipts of the same store and cash register created
 * between the previous closure's certify time and its own, with rows, row discounts and payments.
 * GetPreviousStoreDayClose supplies that lower bound. Rows are fetched with one query per receipt,
 * and row discounts and barcode checks with queries per row.
 */
using IposCoreXPO.HQR;
using IposCoreWebApi.Models;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class StoreDayClosuresController : ControllerBase
    {
        private UnitOfWork unitOfWork;

        public StoreDayClosuresController(UnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Both dates and the optional storeId come from the query string; when storeId is omitted,
        /// closures of all stores are returned.
        /// </summary>
        [HttpGet]
        public List<StoreDayClosure> Get(DateTime fromDate, DateTime toDate, int? storeId)
        {
            return GetStoreDayClosures(fromDate, toDate, storeId);
        }

        /// <summary>
        /// Returns an empty list when no closure has a certify time strictly between fromDate and
        /// toDate.
        /// </summary>
        private List<StoreDayClosure> GetStoreDayClosures(DateTime fromDate, DateTime toDate, int? storeId = default)
        {
            List<StoreDayClosure> dayClosures = new List<StoreDayClosure>();

            // Both bounds are exclusive, so a closure certified exactly at fromDate or toDate is
            // left out; with fromDate 00:00 and toDate 23:59:59, a closure at 23:59:59 is missed.
            var queryStoreDayCloses = unitOfWork.Query<IposCoreXPO.HQR.StoreDayCloses>().Where(x=>x.CertifyTime>fromDate && x.CertifyTime < toDate);

            // The store filter compares the referenced store's key and is added only when a value
            // is supplied.
            if (storeId.HasValue)
                queryStoreDayCloses = queryStoreDayCloses.Where(x => x.StoreId.StoreId == storeId);
            foreach (var sdc in queryStoreDayCloses)
            {
                // The child lists start empty so they are never null in the output; StoreId and
                // UserId are dereferenced here, so a closure without a store or user raises
                // NullReferenceException.
                var sdcToAdd = new StoreDayClosure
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

                // Each stored VAT line is copied in collection order, with its VAT reduced to id
                // and code plus the stored rate and totals.
                foreach (var v in sdc.StoreDayCloseVatsCollection)
                {
                    var svToAdd = new StoreDayClosureVats()
                    {
                        VatId = v.VatId.VatId,
                        VatCode = v.VatId.Code,
                        VatRate = v.VatRate,
                        VatValue = v.VatValue,
                        ValueVatExcluded = v.ValueVatExcluded,
                        ValueVatIncluded = v.ValueVatIncluded,
                        DocumentType = v.DocumentType
                    };

                    sdcToAdd.Vats.Add(svToAdd);
                }
                
                // Each money movement's cause and payment type references are reduced to their
                // codes, so both references must be set.
                foreach (var mov in sdc.MoneyMovementsCollection)
                {
                    var movToAdd = new Models.MoneyMovements()
                    {
                        MoneyMovementId = mov.MoneyMovementId,
                        CreateTime = mov.CreateTime,
                        Amount = mov.Amount,
                        CauseCode=mov.CauseAccountantKeyId.Code,
                        PaymentTypeCode = mov.PosPaymentTypeId.Code,
                        Notes = mov.Notes
                    };

                    sdcToAdd.MoneyMovements.Add(movToAdd);
                }

                // The closest earlier closure of the same store and cash register marks where this
                // closure's receipts begin.
                var previousSDC = GetPreviousStoreDayClose(sdc);
                // With no earlier closure, DateTime.MinValue leaves no lower limit, so every
                // earlier receipt of that register counts.
                var previousCertifyTime = previousSDC != null ? previousSDC.CertifyTime : DateTime.MinValue;

                // Both bounds are exclusive. With a previous close at 20:00 and this one at 21:00,
                // a receipt at 20:30 is included, but receipts at exactly 20:00 or 21:00 fall in
                // neither closure. Store and cash register must both match.
                var receipts = unitOfWork.Query<IposCoreXPO.HQR.Receipts>().Where(x => x.CreateTime > previousCertifyTime && x.CreateTime < sdc.CertifyTime && x.StoreId.StoreId==sdc.StoreId.StoreId && x.CashRegister==sdc.CashRegister);

                foreach (var receipt in receipts)
                {
                    var recToAdd = new Receipt()
                    {
                        ReceiptId = receipt.ReceiptId,
                        StoreId = receipt.StoreId.StoreId,
                        StoreCode=receipt.StoreId.Code,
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
                        Vats = new List<ReceiptVat>()
                    };

                    // Only the first linked invoice's id is kept; with no invoice, InvoiceId keeps
                    // its default value.
                    if (receipt.InvoicesCollection.Count > 0)
                        recToAdd.InvoiceId = receipt.InvoicesCollection[0].InvoiceId;

                    // Rows come from a separate Movements query keyed by receipt id and replace
                    // the empty list set above. Quantities and money values go through Math.Abs,
                    // so a stored quantity of -2 is reported as 2, while VatRate is copied as is
                    // and direction stays with the receipt's TransactionSign.
                    recToAdd.Rows = unitOfWork.Query<IposCoreXPO.HQR.Movements>()
                        .Where(m => m.ReceiptId.ReceiptId == receipt.ReceiptId)
                        .Select(mov => new ReceiptRow
                        {
                            ReceiptRowId = mov.MovementId,
                            Quantity = Math.Abs(mov.Quantity),
                            Barcode = mov.Barcode,
                            RowIndex = mov.ReceiptRowIndex,
                            ProductCode = mov.StyleId.ProductId.Code,
                            ProductId = mov.StyleId.ProductId.ProductId,
                            StyleId = mov.StyleId.StyleId,
                            StyleCode = mov.StyleId.Code,
                            ProductFamilyCode = mov.StyleId.ProductId.ProductSubfamilyId.ProductFamilyId.Code,
                            ProductSubfamilyCode = mov.StyleId.ProductId.ProductSubfamilyId.Code,
                            GrossUnitValueVatIncluded = Math.Abs(mov.GrossUnitValueVatIncluded),
                            RowDiscountValue = Math.Abs(mov.RowDiscountValue),
                            NetRowValueVatIncluded = Math.Abs(mov.NetRowValueVatIncluded),
                            NetUnitValueVatExcluded = Math.Abs(mov.NetUnitValueVatExcluded),
                            VatCode = mov.VatId.Code,
                            VatRate = mov.VatRate,
                            Notes = mov.Notes
                        }).ToList();

                    // When a row's barcode is absent from StyleBarcodes, FirstOrDefault takes an
                    // unordered match among the style's barcodes, or null if the style has none.
                    foreach(var row in recToAdd.Rows)
                    {
                        if (!unitOfWork.Query<IposCoreXPO.HQR.StyleBarcodes>().Any(x => x.Barcode == row.Barcode))
                        {
                            row.Barcode = unitOfWork.Query<IposCoreXPO.HQR.StyleBarcodes>().FirstOrDefault(x => x.StyleId.StyleId == row.StyleId)?.Barcode;
                        }

                        // Each row's discounts are loaded by movement id. The cause code is the
                        // promotion's code when a promotion is linked, and otherwise the discount
                        // cause's code. DiscountValue is made non-negative; the percentage is
                        // copied unchanged.
                        row.Discounts = unitOfWork.Query<IposCoreXPO.HQR.MovementDiscounts>()
                            .Where(x => x.MovementId.MovementId == row.ReceiptRowId)
                            .Select(x => new ReceiptRow.ReceiptDiscountRow
                            {
                                ReceiptDiscountRowId = x.MovementDiscountId,
                                DiscountCauseCode = x.PromotionId != null ? x.PromotionId.Code : x.DiscountCauseId.Code,
                                DiscountValue = Math.Abs(x.DiscountValue),
                                DiscountPercentage = x.DiscountPercentage
                            }).ToList();
                    }

                    // Payment amounts are also taken as absolute values, and the payment type is
                    // given both as id and as code.
                    foreach (var pay in receipt.ReceiptPaymentsCollection)
                    {
                        var recPayToAdd = new ReceiptPayment
                        {
                            ReceiptPaymentId = pay.ReceiptPaymentId,
                            PaymentTypeId = pay.PosPaymentTypeId.PosPaymentTypeId,
                            PaymentTypeCode = pay.PosPaymentTypeId.Code,
                            Amount = Math.Abs(pay.Amount),
                            VoucherCode = pay.VoucherCode
                        };

                        recToAdd.Payments.Add(recPayToAdd);
                    }

                    sdcToAdd.Receipts.Add(recToAdd);
                }

                foreach (var reg in sdc.AccountantRegistrationsCollection)
                {
                    var registrationToAdd = new AccountantRegistration
                    {
                        InternalId = reg.AccountantRegistrationGuid,
                        CompanyId = reg.CompanyId.CompanyId,
                        CompanyCode = reg.CompanyId.Code,
                        StoreId = reg.StoreId.StoreId,
                        StoreCode = reg.StoreId.Code,
                        RegistrationNumber = reg.RegistrationNumber,
                        RowNumber = reg.RowNumber,
                        RegistrationDate = reg.Date,
                        AccountantCause = reg.AccountantCause,
                        AccountantCode = reg.AccountantCode,
                        DocumentNumber = reg.DocumentNumber,
                        DocumentDate = reg.DocumentDate,
                        Debit = reg.Debit,
                        Credit = reg.Credit,
                        DebitCreditSign = reg.DebitCreditSign,
                        ValueVatExcluded = reg.ValueVatExcluded,
                        VatCode = reg.VatCode,
                        VatRate = reg.VatRate,
                        VatValue = reg.VatValue,
                        Notes = reg.Notes,
                        CreateTime = reg.CreateTime,
                        RegistrationType = reg.RegistrationType,
                        TotalDocumentValue = reg.TotalDocumentValue,
                        TotalDocumentVatValue = reg.TotalDocumentVatValue
                    };
                }

                // The closure is added only after its VATs, movements and receipts are all filled.
                dayClosures.Add(sdcToAdd);
            }

            return dayClosures;
        }

        /// <summary>
        /// Returns the latest closure of the same store and cash register certified strictly before
        /// sdc, or null when sdc is the first.
        /// </summary>
        private IposCoreXPO.HQR.StoreDayCloses GetPreviousStoreDayClose(IposCoreXPO.HQR.StoreDayCloses sdc)
        {
            XPQuery<IposCoreXPO.HQR.StoreDayCloses> query = new XPQuery<IposCoreXPO.HQR.StoreDayCloses>(unitOfWork);

            // Sorting descending by CertifyTime and taking one yields the immediate predecessor;
            // the store here is matched on the referenced object itself rather than on its key.
            return query.Where(x => x.CertifyTime < sdc.CertifyTime && x.StoreId == sdc.StoreId && x.CashRegister == sdc.CashRegister).OrderByDescending(x => x.CertifyTime).Take(1).FirstOrDefault();
        }
    }
}
