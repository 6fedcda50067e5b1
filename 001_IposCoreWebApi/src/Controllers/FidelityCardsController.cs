/*
 * Serves fidelity cards over HTTP. It lists and looks up cards, lists a card's receipts as point
 * transactions, creates a card for an existing contact, and redeems points into a voucher. A
 * card's point balance is never stored; it is summed from Receipts rows on every request, both
 * here and in FidelityCardDTO. Creation and redemption write through the injected UnitOfWork while
 * a second UnitOfWork on the HQR connection holds an explicit transaction around code generation.
 * The main unit of work is committed first, then that transaction, and the second data layer's
 * disposables are released in finally.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using IposCoreWebApi.Controllers;
using IposCoreXPO;
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;


namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class FidelityCardsController : ControllerBase
    {
        /// <summary>
        /// Injected unit of work that backs every query, the DTO constructors and the commits in
        /// this controller.
        /// </summary>
        UnitOfWork uow;
        public FidelityCardsController(UnitOfWork uow) => this.uow = uow;

        /// <summary>
        /// Both bounds are exclusive and compare the linked contact's LastUpdateTime, not a card
        /// field, so updatedAfter=10:00 drops a card whose contact changed at exactly 10:00.
        /// Results come newest first, and each DTO runs its own balance query.
        /// </summary>
        [HttpGet]
        public IEnumerable<FidelityCardDTO> Get(DateTime? updatedAfter = null, DateTime? updatedBefore = null) {
            var q = uow.Query<FidelityCards>().AsQueryable();
            if (updatedAfter.HasValue)
                q = q.Where(fc => fc.ContactId.LastUpdateTime > updatedAfter);
            if (updatedBefore.HasValue)
                q = q.Where(fc => fc.ContactId.LastUpdateTime < updatedBefore);
                
            return q.OrderByDescending(fc => fc.ContactId.LastUpdateTime)
                    .Select(i => new FidelityCardDTO(uow, i)).ToList();
        }

        /// <summary>
        /// Receipts are matched on the contact's id, because a card shares its key with its contact
        /// (see the FidelityCards lookup by contactId below). They are sorted oldest first by Day,
        /// then CreateTime, and capped at 1000, so a longer history returns only its earliest 1000.
        /// </summary>
        [HttpGet("{cardBarcode}/Transactions")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public ActionResult<IEnumerable<FidelityTransactionDTO>> Transactions(string cardBarcode) {
            var fidelityCard = uow.Query<FidelityCards>().FirstOrDefault(x => x.CardBarcode == cardBarcode);
            if(fidelityCard == null) {
                return NotFound();
            }
            var txs = uow.Query<Receipts>().Where(x => x.FidelityCardId == fidelityCard.ContactId.ContactId).OrderBy(x => x.Day).ThenBy(x => x.CreateTime)
                                    .Take(1000)
                                    .Select(x => new FidelityTransactionDTO(uow, x)).ToList();
            return Ok(txs);
        }
        /// <summary>
        /// Returns 404 with no body when the barcode is unknown, unlike the POST actions, which
        /// attach an ErrorResult.
        /// </summary>
        [HttpGet("{cardBarcode}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public ActionResult<FidelityCardDTO> Get(string cardBarcode) {
            var fidelityCard = uow.Query<FidelityCards>().FirstOrDefault(x => x.CardBarcode == cardBarcode);
            if(fidelityCard == null) {
                return NotFound();
            }
            return Ok(new FidelityCardDTO(uow, fidelityCard));
        }

        /// <summary>
        /// Checks run in order (contact, card type, store, existing card) and the first failure
        /// decides the response. Because FidelityCards is keyed by contactId, a contact can hold at
        /// most one card.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(200)]
        [ProducesResponseType(404, Type = typeof(ErrorResult))]
        [ProducesResponseType(409, Type = typeof(ErrorResult))]
        [Route("CreateVirtualFidelityCard")]
        public ActionResult<FidelityCardDTO> CreateVirtualFidelityCard(Guid contactId, int fidelityCardTypeId, int activationStoreId) {

            var contact = uow.GetObjectByKey<Contacts>(contactId);
            if(contact == null) {
                return NotFound(new ErrorResult("ERR_NOTFOUND_CONTACT", $"The Contact with ContactId '{contactId}' does not exist "));
            }
            var cardType = uow.GetObjectByKey<FidelityCardTypes>(fidelityCardTypeId);
            if(cardType == null) {
                return NotFound(new ErrorResult("ERR_NOTFOUND_FIDELITYCARDTYPE", $"The FidelityCardType '{fidelityCardTypeId}' does not exist "));
            }
            var store = uow.GetObjectByKey<Stores>(activationStoreId);
            if(store == null) {
                return NotFound(new ErrorResult("ERR_NOTFOUND_STORE", $"The Store with StoreId '{activationStoreId}' does not exist "));
            }
            var fidelityCard = uow.GetObjectByKey<FidelityCards>(contactId);
            if(fidelityCard != null) {
                return Conflict(new ErrorResult("ERR_FIDELITYCARD_EXISTS", "The Contact already has a Fidelity Card"));
            }

            // The data layer returns its disposables through the out array, and the finally below
            // disposes them whether the commit succeeds or throws.
            var ds = ProgressivesHelper.CreateSimpleDataLayer(out IDisposable[] disposableObjects, ConfigurationHelper.HQRConnectionString);
            using(var uow2 = new UnitOfWork(ds)) {
                try {
                    uow2.ExplicitBeginTransaction();
                    // The barcode is drawn inside uow2's transaction from the card type's prefix
                    // and a counter named after the FidelityCards class.
                    var cardBarcode = ProgressivesHelper.GenerateNewCardBarcodeEAN13(uow2, nameof(FidelityCards), cardType.Prefix);
                    // The card itself is attached to the main uow, not uow2, so card and counter
                    // are saved by different units of work.
                    fidelityCard = new FidelityCards(uow) {
                                            ContactId = contact,
                                            CardBarcode = cardBarcode,
                                            ActivationStoreId = store,
                                            ActivationTime = DateTime.Now,
                                            FidelityCardTypeId = cardType,
                                            IsEnabled = true
                    };
                    // The card is saved before the counter transaction commits. If CommitChanges
                    // throws, the catch rolls back uow2, undoing whatever the barcode generation
                    // wrote there.
                    uow.CommitChanges();
                    uow2.ExplicitCommitTransaction();
                }
                catch {
                    uow2.ExplicitRollbackTransaction();
                    throw;
                }
                finally { 
                    if(disposableObjects != null)
                        foreach(var disposable in disposableObjects) 
                            disposable.Dispose();
                }
            }

            // The returned DTO sums any receipts already linked to the contact's id to fill its
            // balance.
            return Ok(new FidelityCardDTO(uow, fidelityCard));
        }
        
        /// <summary>
        /// Validates in order: card, store, positive points, configured voucher generator, an Admin
        /// user, balance, then a matching redemption step. Only exact step amounts can be redeemed:
        /// with rules of 100 and 200 points, a request for 150 fails with
        /// ERR_REDEMPTION_STEP_NOT_EXISTS even when 500 points are available.
        /// </summary>
        [HttpPost("{cardBarcode}/RedeemPointsToVoucher")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400, Type = typeof(ErrorResult))]
        [ProducesResponseType(404, Type = typeof(ErrorResult))]
        public ActionResult<TransactionResult> RedeemPointsToVoucher(string cardBarcode, int fidelityPoints, int storeId) {
            var fidelityCard = uow.Query<FidelityCards>().FirstOrDefault(x => x.CardBarcode == cardBarcode);
            if(fidelityCard == null) {
                return NotFound(new ErrorResult("ERR_NOTFOUND_CARDBARCODE", "The FidelityCard does not exist"));
            }
            var store = uow.GetObjectByKey<Stores>(storeId);
            if(store == null) {
                return NotFound(new ErrorResult("ERR_NOTFOUND_STOREID", "StoreId is invalid"));
            }
            if(fidelityPoints <= 0) {
                return BadRequest(new ErrorResult("ERR_INVALID_VALUE", "The FidelityPoints must be a positive number"));
            }
            var vchGen = fidelityCard.FidelityCardTypeId.VoucherGeneratorId;
            if(vchGen == null) {
                return BadRequest(new ErrorResult("ERR_CONFIG_FCT_VCH", "Configuration Error. The IPOS system administrator should configure in FidelityCards.VoucherGeneratorId the type of voucher to issue when redeeming the points."));
            }

            // The user named exactly "Admin" becomes the receipt's cashier and the voucher's
            // creator.
            var user = uow.Query<SecuritySystemUser>().FirstOrDefault(x => x.UserName == "Admin");
            if(user == null) {
                return BadRequest(new ErrorResult("ERR_CONFIG_USERADMIN", "Configuration Error. The IPOS system administrator should define a username 'Admin' in Ipos the Users list (db table SecuritySystemUser)"));
            }

            var availableBalance = GetAvailableBalance(fidelityCard.ContactId.ContactId);
            // A null sum is treated as an insufficient balance here.
            if(!availableBalance.HasValue || availableBalance < fidelityPoints) {
                return BadRequest(new ErrorResult("ERR_INSUFFICIENT_BALANCE", $"Insufficient Balance to redeem. Available Points Balance={availableBalance}"));
            }

            // Takes the first rule whose RequiredPoints equals the request, so if two rules share
            // an amount, collection order decides.
            var redemptionStep = fidelityCard.FidelityCardTypeId.FidelityRedemptionTypeId.FidelityRedemptionRulesCollection.Select(x => {
                return new RedemptionStep { RequiredPoints = x.RequiredPoints, RedemptionValue = x.RedemptionValue };
            }).FirstOrDefault(x => x.RequiredPoints == fidelityPoints);

            if(redemptionStep == null) {
                return BadRequest(new ErrorResult("ERR_REDEMPTION_STEP_NOT_EXISTS", $"Cannot redeem {fidelityPoints} fidelity points. There is no redemption step for that amount."));
            }

            //Create Transaction
            byte cashRegister = 0;
            var ds = ProgressivesHelper.CreateSimpleDataLayer(out IDisposable[] disposableObjects, ConfigurationHelper.HQRConnectionString);
            using(var uow2 = new UnitOfWork(ds)) {
                try {
                    uow2.ExplicitBeginTransaction();
                    // The redemption is stored as a receipt of type 'V' with zero totals and
                    // UsedPoints set to the request. The balance formula subtracts UsedPoints
                    // whatever the sign, so with 500 available, redeeming 200 adds 0*sign - 200
                    // and leaves 300 once committed.
                    var tx = new Receipts(uow) {
                        ReceiptId = Guid.NewGuid(),
                        StoreId = store,
                        Day = DateTime.Now,
                        ReceiptNumber = 0,
                        ReceiptFiscalNumber = 0,
                        TotalAmount = 0,
                        GainedPoints = 0,
                        UsedPoints = fidelityPoints,
                        FidelityCardId = fidelityCard.ContactId.ContactId,
                        CashierUserId = user,
                        CreateTime = DateTime.Now,
                        ReceiptType = 'V', // 'Redemption Cash Memo
                        Notes = "FIDELITY RED.",
                    };
                    //Generate Voucher Code
                    var prefix = vchGen.Prefix ?? "05";
                    // If the generator has no prefix, "05" is used. The counter is keyed by the
                    // Vouchers class name.
                    string vchCode = ProgressivesHelper.GenerateNewCardBarcodeEAN13(uow2, nameof(Vouchers), prefix);
                    // uow2 keeps the counter's row locked until this redemption is saved: a redemption running at the
                    // same time waits at the counter above, so the balance read here counts the one before it.
                    availableBalance = GetAvailableBalance(fidelityCard.ContactId.ContactId);
                    // Returning from inside try skips the catch, so the counter transaction is
                    // rolled back explicitly here; the finally still disposes the data layer.
                    if(availableBalance < fidelityPoints) {
                        uow2.ExplicitRollbackTransaction();
                        return BadRequest(new ErrorResult("ERR_INSUFFICIENT_BALANCE", $"Insufficient Balance to redeem. Available Points Balance={availableBalance}"));
                    }
                    // The voucher's value is the matched step's RedemptionValue, its currency
                    // comes from the store's company's country, and it is linked to the card's
                    // contact id.
                    var vch = new Vouchers(uow) {
                        VoucherGeneratorId = vchGen,
                        StoreId = store,
                        CashRegister = cashRegister,
                        VoucherNumber = 1,
                        DiscountValue = redemptionStep.RedemptionValue,
                        DiscountPercentage = 0,
                        CurrencyId = store.CompanyId.CountryId.CurrencyId,
                        ContactId = fidelityCard.ContactId.ContactId,
                        VoucherCode = vchCode,
                        CreateTime = DateTime.Now,
                        CreateUserId = user,
                        ActivationTime = DateTime.Now,
                    };
                    // Without a generator start date, the voucher runs from now; otherwise it runs
                    // from the generator's fixed start. Length is ValidityDays, or 30 when that is
                    // null, so a start S with null ValidityDays expires at S + 30 days.
                    if(vchGen.ValidityStartDate == null) {
                        vch.ValidityStartDate = DateTime.Now;
                        vch.ExpireDate = DateTime.Now.AddDays(vchGen.ValidityDays ?? 30);
                    }
                    else {
                        vch.ValidityStartDate = vchGen.ValidityStartDate.Value;
                        vch.ExpireDate = vchGen.ValidityStartDate.Value.AddDays(vchGen.ValidityDays ?? 30);
                    }
                    // The movement ties the voucher to the redemption receipt by copying the
                    // receipt's id, day, number and creation time, and carries the voucher's
                    // discount as its value.
                    var mov = new VoucherMovements(uow) {
                        VoucherCode = vch,
                        StoreId = store,
                        CashRegister = cashRegister,
                        MovementNumber = 0,
                        ReceiptId = tx.ReceiptId,
                        ReceiptDay = tx.Day,
                        ReceiptNumber = tx.ReceiptNumber,
                        MovementTime = tx.CreateTime,
                        Value = vch.DiscountValue,
                    };
                    // Receipt, voucher and movement are saved in one CommitChanges, and only then
                    // is the counter transaction committed.
                    uow.CommitChanges();
                    uow2.ExplicitCommitTransaction();

                    // This is read after the commit, so it includes the new receipt. OldBalance is
                    // the figure re-read after code generation, and both int? values widen to
                    // decimal? in the result.
                    var newBalance = GetAvailableBalance(fidelityCard.ContactId.ContactId);

                    return Ok(new TransactionResult { 
                        FidelityTransactionId = tx.ReceiptId, 
                        GeneratedVoucherCode = vchCode,    
                        OldBalance = availableBalance, 
                        NewBalance = newBalance,
                    });
                }
                catch {
                    uow2.ExplicitRollbackTransaction();
                    throw;
                }
                finally { 
                    if(disposableObjects != null)
                        foreach(var disposable in disposableObjects) 
                            disposable.Dispose();

                }
            }
        }

        /// <summary>
        /// Each receipt contributes GainedPoints times TransactionSign minus UsedPoints, with nulls
        /// counted as 0. A sale gaining 100 (sign 1), a return of 30 (sign -1) and a redemption
        /// using 50 give 100 - 30 - 50 = 20.
        /// </summary>
        private int? GetAvailableBalance(Guid fidelityCardId) {
            return uow.Query<Receipts>().Where(r => r.FidelityCardId == fidelityCardId)
                            .Sum(r => (r.GainedPoints ?? 0) * r.TransactionSign - (r.UsedPoints ?? 0)); 
        }

    }
    
    /// <summary>
    /// Points section of FidelityCardDTO. AvailableBalance is non-nullable, so the DTO stores a
    /// null sum as 0.
    /// </summary>
    public class FidelityPointsAccount
    {
        public int AvailableBalance {get;set;}
        public RedemptionStep[] RedemptionSteps {get;set;}
    }

    public class CashbackAccount
    {
        public int AvailableBalance {get;set;}
    }

    /// <summary>
    /// One redemption rule: the exact points a request must name and the voucher value it yields.
    /// </summary>
    public class RedemptionStep {
        public int RequiredPoints { get; set; }
        public decimal RedemptionValue { get; set; }
    }

    public class FidelityCardDTO 
    {
        public Guid ContactId {get;set;}
        public string CardBarcode {get;set;}
        public int FidelityCardTypeId {get;set;}
        public string FidelityCardTypeName {get;set;}
        public bool IsEnabled {get;set;}
        public int ActivationStoreId { get; set; }
        public DateTime ActivationTime { get; set; }

        public FidelityPointsAccount FidelityPointsAccount {get;set;}
        public CashbackAccount CashbackAccount {get;set;}
        public DateTime? LastUpdateTime {get;set;}

        public FidelityCardDTO(){}
        
        /// <summary>
        /// Same formula as the controller's balance query, but the unit of work is passed in
        /// because the DTO keeps no reference to one.
        /// </summary>
        private int? GetAvailableBalance(UnitOfWork uow, Guid fidelityCardId) {
            return uow.Query<Receipts>().Where(r => r.FidelityCardId == fidelityCardId)
                            .Sum(r => (r.GainedPoints ?? 0) * r.TransactionSign - (r.UsedPoints ?? 0)); 
        }

        /// <summary>
        /// Dereferences the card's contact, card type, activation store and redemption type, so
        /// each must be set on the model. Each instance issues one balance query, and
        /// RedemptionSteps keep the rule collection's order.
        /// </summary>
        public FidelityCardDTO(UnitOfWork uow, FidelityCards model) {
            var contactId = model.ContactId.ContactId;
            this.ContactId = model.ContactId.ContactId;
            this.CardBarcode = model.CardBarcode;
            this.FidelityCardTypeId = model.FidelityCardTypeId.FidelityCardTypeId;
            this.FidelityCardTypeName = model.FidelityCardTypeId.Name;
            this.IsEnabled = model.IsEnabled;
            this.ActivationStoreId = model.ActivationStoreId.StoreId;
            this.ActivationTime = model.ActivationTime;
            this.LastUpdateTime = model.ContactId.LastUpdateTime;

            var availableBalance = GetAvailableBalance(uow, contactId);

            var rules = model.FidelityCardTypeId.FidelityRedemptionTypeId.FidelityRedemptionRulesCollection.Select(x => {
                return new RedemptionStep { RequiredPoints = x.RequiredPoints, RedemptionValue = x.RedemptionValue };
            }).ToArray();

            this.FidelityPointsAccount = new FidelityPointsAccount { AvailableBalance = availableBalance ?? 0 , RedemptionSteps = rules};
        }
        
        public FidelityCards UpdateModel(UnitOfWork uow, FidelityCards m) {  
            return m;
        }
      
        public  FidelityCards CreateModel(UnitOfWork uow) {
            var m = new FidelityCards(uow);
            UpdateModel(uow, m);
            return m;
        }
    }

    public class FidelityTransactionDTO {

        public FidelityTransactionDTO(){}
        
        /// <summary>
        /// Points use the same per-receipt formula as the balance. The type is decided by
        /// ReceiptType before TransactionSign, so a 'P' receipt with sign -1 is a PointsAdjustment,
        /// not a Return.
        /// </summary>
        public FidelityTransactionDTO(UnitOfWork uow, Receipts model) {
            this.TransactionId = model.ReceiptId;
            this.TransactionNumber = model.ReceiptNumber;
            this.CreateTime = model.CreateTime;
            this.StoreId = model.StoreId.StoreId;
            this.CashRegister = model.CashRegister;
            this.Points = (model.GainedPoints ?? 0) * model.TransactionSign - (model.UsedPoints ?? 0);
            this.TransactionTotalAmount = model.TotalAmount;
            if(model.ReceiptType == 'V') 
                this.FidelityTransactionType = FidelityTransactionTypes.PointsToVoucherRedemption;
            else if(model.ReceiptType == 'P') 
                this.FidelityTransactionType = FidelityTransactionTypes.PointsAdjustment;
            else if(model.TransactionSign == -1) 
                this.FidelityTransactionType = FidelityTransactionTypes.Return;
            else 
                this.FidelityTransactionType = FidelityTransactionTypes.Sale;
        }
        
        public Guid TransactionId {get;set;}
        public int TransactionNumber {get;set;}
        public DateTime CreateTime {get;set;}
        public int StoreId{get;set;}
        public int CashRegister{get;set;}
        public int Points { get; set; }
        public decimal TransactionTotalAmount { get; set; }
        public FidelityTransactionTypes FidelityTransactionType {get;set;}
    }

    /// <summary>
    /// Result of a redemption: the new receipt's id, the voucher code drawn for it, and the balance
    /// before and after.
    /// </summary>
    public class TransactionResult {
        public Guid FidelityTransactionId {get;set;}
        public string GeneratedVoucherCode {get;set;}
        public decimal? OldBalance {get;set;}
        public decimal? NewBalance {get;set;}
    }

}
