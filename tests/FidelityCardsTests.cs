/*
 * Tests of the fidelity-card endpoints, run through one shared HTTP client. They cover listing
 * cards and reading one card with its balance, redemption steps and transactions, and creating a
 * virtual card whose EAN-13 barcode is built from the FidelityCards progressive. They also cover
 * the check-digit helper and redeeming points to a voucher, with its errors and two concurrent
 * requests. Stores, contacts, cards, card types, generators and progressives come from the
 * LoyaltyRows helpers. The local Receipt helper adds point movements to a card.
 */
using System.Security.Cryptography;
using HarmonyLib;
using IposCoreXPO;
using IposCoreXPO.HQR;
using Xunit;
using static System.Net.HttpStatusCode;
using static IposCore.Tests.LoyaltyRows;

namespace IposCore.Tests;

public class FidelityCardsTests
{
    static readonly HttpClient client = WebApi.Client();

    /// <summary>
    /// Receipts point to the card through the contact's id. The total amount is 10 × day, so day 2
    /// gives 20, and that number appears in the transaction list.
    /// </summary>
    static void Receipt(DevExpress.Xpo.UnitOfWork uow, Stores store, Contacts cardContact, char type, int sign, int? gained, int? used, int day) =>
        new Receipts(uow) { StoreId = store, Day = new DateTime(2026, 1, day), ReceiptType = type, TransactionSign = sign, GainedPoints = gained, UsedPoints = used, FidelityCardId = cardContact.ContactId, TotalAmount = 10 * day };

    [Fact]
    public async Task Cards_are_listed_and_read_with_their_points_balance_and_transactions()
    {
        // The list holds only this test's cards: their contacts are stamped by HQR (in ms) after this time.
        var before = DateTime.Now;
        Thread.Sleep(5);
        using var uow = Hqr.UnitOfWork();
        var store = Store(uow);
        var contact = Contact(uow);
        var barcode = Card(uow, contact, CardType(uow, null, (200, 12m), (100, 5m)), store, Today).CardBarcode;
        // The receipts below trace to a balance of 5: R sign +1 gains 100, R sign −1 takes back
        // 30, R uses 20, P adds 5 and V uses 50, so 100 − 30 − 20 + 5 − 50 = 5.
        Receipt(uow, store, contact, 'R', 1, 100, null, 2);
        Receipt(uow, store, contact, 'R', -1, 30, null, 3);
        Receipt(uow, store, contact, 'R', 1, null, 20, 4);
        Receipt(uow, store, contact, 'P', 1, 5, null, 5);
        Receipt(uow, store, contact, 'V', 0, 0, 50, 6);
        // A receipt of 1000 points on another contact's card must count neither in this card's
        // balance nor in its transactions.
        Receipt(uow, store, Contact(uow), 'R', 1, 1000, null, 2);
        uow.CommitChanges();

        Assert.Contains((await client.GetAsync($"/api/FidelityCards?updatedAfter={before.Query()}").Json()).AsArray(), c => (string)c["cardBarcode"] == barcode);
        var points = (await client.GetAsync($"/api/FidelityCards/{barcode}").Json())["fidelityPointsAccount"];
        Assert.Equal(100 - 30 - 20 + 5 - 50, (int)points["availableBalance"]);
        // The steps come back in the order the card type was given them, 200 before 100, and
        // "0.##" drops trailing zeros so 12.00 reads as 12.
        Assert.Equal("200:12 100:5", string.Join(" ", points["redemptionSteps"].AsArray().Select(s => $"{s["requiredPoints"]}:{(decimal)s["redemptionValue"]:0.##}")));
        var txs = (await client.GetAsync($"/api/FidelityCards/{barcode}/Transactions").Json()).AsArray();
        // Each receipt maps to a type and signed points. R with gained points is a Sale, or a
        // Return when its sign is −1, and R with used points is a Sale of −20. P is an adjustment
        // and V a voucher redemption, with totals 20 to 60 from days 2 to 6.
        Assert.Equal("Sale 100 20, Return -30 30, Sale -20 40, PointsAdjustment 5 50, PointsToVoucherRedemption -50 60",
            string.Join(", ", txs.Select(x => $"{x["fidelityTransactionType"]} {x["points"]} {(decimal)x["transactionTotalAmount"]:0.##}")));
        Assert.Equal(NotFound, (await client.GetAsync("/api/FidelityCards/nocard")).StatusCode);
    }

    [Fact]
    public async Task A_virtual_card_gets_the_next_EAN13_barcode()
    {
        using var uow = Hqr.UnitOfWork();
        var contact = Contact(uow);
        var s = Store(uow);
        var type = CardType(uow, null, (100, 5m)).FidelityCardTypeId;
        // This is the counter value the creation is expected to take, one past the current one.
        var counter = Progressive(uow, "FidelityCards").Counter + 1;
        uow.CommitChanges();
        var (id, store) = (contact.ContactId, s.StoreId);
        Task<HttpResponseMessage> Create(Guid contact, int cardType, int storeId) =>
            client.PostAsync($"/api/FidelityCards/CreateVirtualFidelityCard?contactId={contact}&fidelityCardTypeId={cardType}&activationStoreId={storeId}", null);

        string barcode;
        var harmony = new Harmony("ipos.tests.random"); // the random part is one digit, 7
        // The prefix Seven replaces RandomNumberGenerator.GetInt32(int) while the card is created,
        // and the patch is removed in finally so later code gets real random numbers.
        harmony.Patch(AccessTools.Method(typeof(RandomNumberGenerator), nameof(RandomNumberGenerator.GetInt32), new[] { typeof(int) }), new HarmonyMethod(typeof(FidelityCardsTests), nameof(Seven)));
        try { barcode = (string)(await Create(id, type, store).Json())["cardBarcode"]; }
        finally { harmony.UnpatchAll(harmony.Id); }
        Assert.True(IsEan13(barcode) && barcode.StartsWith("29"), barcode);
        // For a counter of 123, the first 12 digits would be "29", then "00000123", then "07"; the
        // 13th digit is the check digit.
        Assert.Equal($"29{counter:D8}07", barcode[..12]); // the counter keeps its 8 digits, as beside a two-digit random part
        using (var read = Hqr.UnitOfWork())
            Assert.Equal((barcode, counter), (read.GetObjectByKey<FidelityCards>(id).CardBarcode, Progressive(read, "FidelityCards").Counter));
        // A second card for the same contact is refused with Conflict; an unknown contact gives
        // NotFound.
        await Create(id, type, store).Error(Conflict, "ERR_FIDELITYCARD_EXISTS");
        await Create(Guid.NewGuid(), type, store).Error(NotFound, "ERR_NOTFOUND_CONTACT");
    }

    /// <summary>
    /// As a Harmony prefix, it sets the result to 7 and returns false, so the original method does
    /// not run.
    /// </summary>
    static bool Seven(ref int __result) { __result = 7; return false; }

    /// <summary>
    /// EAN-13 weights the 12 digits 1,3,1,3… from the left. For 400638133393 that is 20 + 3 × 23 =
    /// 89, and (10 − 89 mod 10) mod 10 = 1. For twelve zeros the final modulo gives 0 rather than
    /// 10.
    /// </summary>
    [Theory]
    [InlineData("400638133393", "4006381333931")]
    [InlineData("590123412345", "5901234123457")]
    [InlineData("290000001742", "2900000017429")]
    [InlineData("000000000000", "0000000000000")]
    public void EAN13_check_digit(string body, string code) => Assert.Equal(code, ProgressivesHelper.CalculateEan13(body));

    [Fact]
    public async Task Points_are_redeemed_to_a_voucher()
    {
        using var uow = Hqr.UnitOfWork();
        Admin(uow);
        // Voucher codes are counted on this progressive, which is the row held below to make the
        // two redemptions wait.
        Progressive(uow, "Vouchers");
        var s = Store(uow);
        var contact = Contact(uow);
        var other = Contact(uow);
        // This card's type issues vouchers valid 10 days with codes starting "31", at steps 100 →
        // 5 and 300 → 20. The plain card's type has no generator.
        var barcode = Card(uow, contact, CardType(uow, Generator(uow, validityDays: 10, prefix: "31"), (100, 5m), (300, 20m)), s, Today).CardBarcode;
        var plain = Card(uow, other, CardType(uow, null, (100, 5m)), s, Today).CardBarcode;
        Receipt(uow, s, contact, 'R', 1, 150, null, 2);
        Receipt(uow, s, other, 'R', 1, 150, null, 2);
        uow.CommitChanges();
        Task<HttpResponseMessage> Redeem(string card, int points) => client.PostAsync($"/api/FidelityCards/{card}/RedeemPointsToVoucher?fidelityPoints={points}&storeId={s.StoreId}", null);

        // The errors are checked in this order: unknown card, zero points, a card type without a
        // voucher generator, more points than the balance of 150, and 120, which is not a step.
        await Redeem("nocard", 100).Error(NotFound, "ERR_NOTFOUND_CARDBARCODE");
        await Redeem(barcode, 0).Error(BadRequest, "ERR_INVALID_VALUE");
        await Redeem(plain, 100).Error(BadRequest, "ERR_CONFIG_FCT_VCH");
        await Redeem(barcode, 300).Error(BadRequest, "ERR_INSUFFICIENT_BALANCE");
        await Redeem(barcode, 120).Error(BadRequest, "ERR_REDEMPTION_STEP_NOT_EXISTS");

        // Redeeming 100 of 150 points leaves 50.
        var result = await Redeem(barcode, 100).Json();
        var code = (string)result["generatedVoucherCode"];
        Assert.Equal((150m, 50m), ((decimal)result["oldBalance"], (decimal)result["newBalance"]));
        Assert.True(IsEan13(code) && code.StartsWith("31"), code);
        using (var read = Hqr.UnitOfWork())
        {
            var tx = read.GetObjectByKey<Receipts>(Guid.Parse((string)result["fidelityTransactionId"]));
            Assert.Equal(('V', 100, contact.ContactId, s.StoreId), (tx.ReceiptType, tx.UsedPoints.Value, tx.FidelityCardId.Value, tx.StoreId.StoreId));
            var v = read.GetObjectByKey<Vouchers>(code);
            // The voucher is worth 5, the value of the 100-point step, belongs to the card's
            // contact, and runs 10 days from its start to its expiry.
            Assert.Equal((5m, contact.ContactId, "EUR", 10), (v.DiscountValue, v.ContactId.Value, v.CurrencyId.CurrencyId, (v.ExpireDate.Value - v.ValidityStartDate.Value).Days));
            var mov = Assert.Single(v.VoucherMovementsCollection);
            Assert.Equal((5m, tx.ReceiptId), (mov.Value, mov.ReceiptId.Value));
        }
        // Only 50 points are left, fewer than the 100 asked for.
        await Redeem(barcode, 100).Error(BadRequest, "ERR_INSUFFICIENT_BALANCE");

        // Two redemptions at once with points for one: both wait at the Vouchers counter, held as while another voucher is issued.
        Receipt(uow, s, contact, 'R', 1, 100, null, 3);
        uow.CommitChanges();
        using var issuing = Hqr.UnitOfWork();
        // The open transaction keeps the Progressives row it updates held until it is rolled back,
        // so both requests' counter updates have to wait for it.
        issuing.ExplicitBeginTransaction();
        ProgressivesHelper.GenerateNewCardBarcodeEAN13(issuing, "Vouchers", null);
        var both = new[] { Redeem(barcode, 100), Redeem(barcode, 100) };
        // The count is of statements in the MySQL process list that are UPDATEs of Progressives,
        // which means requests blocked on the held row.
        int Waiting() => Convert.ToInt32(issuing.ExecuteQuery("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE INFO LIKE 'UPDATE Progressives%'",
            new DevExpress.Xpo.DB.QueryParameterCollection(), Array.Empty<string>()).ResultSet[0].Rows[0].Values[0]);
        // The loop polls every 100 ms, for at most 300 × 100 ms = 30 s, until both requests are
        // waiting.
        for (int i = 0; i < 300 && Waiting() < 2; i++) await Task.Delay(100);
        // The rollback releases the row and drops the code issued here; the two requests then run
        // one after the other.
        issuing.ExplicitRollbackTransaction();
        // Order sorts OK (200) before BadRequest (400): one redemption succeeds and the other
        // finds too few points.
        Assert.Equal(new[] { OK, BadRequest }, (await Task.WhenAll(both)).Select(r => r.StatusCode).Order());
        // 150 − 100 = 50: only one redemption took points.
        Assert.Equal(50, (int)(await client.GetAsync($"/api/FidelityCards/{barcode}").Json())["fidelityPointsAccount"]["availableBalance"]);
    }
}
