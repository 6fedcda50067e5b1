using System.Net;
using IposCoreXPO;
using IposCoreXPO.HQR;
using Xunit;
using static IposCore.Tests.LoyaltyRows;

namespace IposCore.Tests
{
    public class FidelityCardsTests
    {
        static readonly HttpClient client = WebApi.Client();

        static Receipts Receipt(DevExpress.Xpo.UnitOfWork uow, Stores store, Contacts card, char type, int sign, int? gained, int? used, int day) =>
            new Receipts(uow) { StoreId = store, Day = new DateTime(2026, 1, day), ReceiptType = type, TransactionSign = sign, GainedPoints = gained, UsedPoints = used, FidelityCardId = card.ContactId, CreateTime = new DateTime(2026, 1, day, 9, 0, 0), TotalAmount = 10 * day };

        [Fact]
        public async Task Cards_are_listed_and_read_with_their_points_balance_and_transactions()
        {
            var before = DateTime.Now.AddSeconds(-1);
            string barcode;
            using (var uow = Hqr.UnitOfWork())
            {
                var store = Store(uow);
                var contact = Contact(uow);
                var other = Contact(uow);
                barcode = Card(uow, contact, CardType(uow, null, (200, 12m), (100, 5m)), store, new DateTime(2026, 1, 1)).CardBarcode;
                Receipt(uow, store, contact, 'R', 1, 100, null, 2);
                Receipt(uow, store, contact, 'R', -1, 30, null, 3);
                Receipt(uow, store, contact, 'R', 1, null, 20, 4);
                Receipt(uow, store, contact, 'P', 1, 5, null, 5);
                Receipt(uow, store, contact, 'V', 0, 0, 50, 6);
                Receipt(uow, store, other, 'R', 1, 1000, null, 2);
                uow.CommitChanges();
            }
            var listed = (await (await client.GetAsync($"/api/FidelityCards?updatedAfter={before:yyyy-MM-ddTHH:mm:ss.fff}")).Json()).AsArray();
            Assert.Contains(listed, c => (string)c["cardBarcode"] == barcode);
            var card = await (await client.GetAsync($"/api/FidelityCards/{barcode}")).Json();
            Assert.Equal(100 - 30 - 20 + 5 - 50, (int)card["fidelityPointsAccount"]["availableBalance"]);
            Assert.Equal("200:12 100:5", string.Join(" ", card["fidelityPointsAccount"]["redemptionSteps"].AsArray().Select(s => $"{s["requiredPoints"]}:{(decimal)s["redemptionValue"]:0.##}")));
            var txs = (await (await client.GetAsync($"/api/FidelityCards/{barcode}/Transactions")).Json()).AsArray();
            Assert.Equal("Sale 100 20, Return -30 30, Sale -20 40, PointsAdjustment 5 50, PointsToVoucherRedemption -50 60",
                string.Join(", ", txs.Select(x => $"{x["fidelityTransactionType"]} {x["points"]} {(decimal)x["transactionTotalAmount"]:0.##}")));
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/FidelityCards/nocard")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/FidelityCards/nocard/Transactions")).StatusCode);
        }

        [Fact]
        public async Task A_virtual_card_gets_the_next_EAN13_barcode()
        {
            Guid id;
            int type, store, counter;
            using (var uow = Hqr.UnitOfWork())
            {
                var contact = Contact(uow);
                var s = Store(uow);
                var t = CardType(uow, null, (100, 5m));
                counter = Progressive(uow, "FidelityCards").Counter + 1;
                uow.CommitChanges();
                (id, type, store) = (contact.ContactId, t.FidelityCardTypeId, s.StoreId);
            }
            Task<HttpResponseMessage> Create(Guid contact, int cardType, int activationStore) =>
                client.PostAsync($"/api/FidelityCards/CreateVirtualFidelityCard?contactId={contact}&fidelityCardTypeId={cardType}&activationStoreId={activationStore}", null);

            var card = await (await Create(id, type, store)).Json();
            var barcode = (string)card["cardBarcode"];
            Assert.True(IsEan13(barcode) && barcode.StartsWith("29"), barcode);
            Assert.True(barcode[2..10] == $"{counter:D8}" || barcode[2..11] == $"{counter:D9}", $"{barcode} for counter {counter}");
            Assert.Equal((type, store, 0), ((int)card["fidelityCardTypeId"], (int)card["activationStoreId"], (int)card["fidelityPointsAccount"]["availableBalance"]));
            using (var uow = Hqr.UnitOfWork())
            {
                Assert.Equal(barcode, uow.GetObjectByKey<FidelityCards>(id).CardBarcode);
                Assert.Equal(counter, Progressive(uow, "FidelityCards").Counter);
            }
            await Create(id, type, store).Error(HttpStatusCode.Conflict, "ERR_FIDELITYCARD_EXISTS");
            await Create(Guid.NewGuid(), type, store).Error(HttpStatusCode.NotFound, "ERR_NOTFOUND_CONTACT");
            await Create(id, int.MaxValue, store).Error(HttpStatusCode.NotFound, "ERR_NOTFOUND_FIDELITYCARDTYPE");
            await Create(id, type, int.MaxValue).Error(HttpStatusCode.NotFound, "ERR_NOTFOUND_STORE");
        }

        [Theory]
        [InlineData("400638133393", "4006381333931")]
        [InlineData("590123412345", "5901234123457")]
        [InlineData("290000001742", "2900000017429")]
        [InlineData("000000000000", "0000000000000")]
        public void EAN13_check_digit(string body, string code) => Assert.Equal(code, ProgressivesHelper.CalculateEan13(body));

        [Fact]
        public async Task Points_are_redeemed_to_a_voucher()
        {
            string barcode, plain;
            int store;
            Guid contactId;
            using (var uow = Hqr.UnitOfWork())
            {
                Admin(uow);
                Progressive(uow, "Vouchers");
                var s = Store(uow);
                var contact = Contact(uow);
                var gen = Generator(uow, validityDays: 10, prefix: "31");
                barcode = Card(uow, contact, CardType(uow, gen, (100, 5m), (300, 20m)), s, DateTime.Now).CardBarcode;
                var other = Contact(uow);
                plain = Card(uow, other, CardType(uow, null, (100, 5m)), s, DateTime.Now).CardBarcode;
                Receipt(uow, s, contact, 'R', 1, 150, null, 2);
                Receipt(uow, s, other, 'R', 1, 150, null, 2);
                uow.CommitChanges();
                (store, contactId) = (s.StoreId, contact.ContactId);
            }
            Task<HttpResponseMessage> Redeem(string card, int points, int? at = null) => client.PostAsync($"/api/FidelityCards/{card}/RedeemPointsToVoucher?fidelityPoints={points}&storeId={at ?? store}", null);

            await Redeem("nocard", 100).Error(HttpStatusCode.NotFound, "ERR_NOTFOUND_CARDBARCODE");
            await Redeem(barcode, 100, int.MaxValue).Error(HttpStatusCode.NotFound, "ERR_NOTFOUND_STOREID");
            await Redeem(barcode, 0).Error(HttpStatusCode.BadRequest, "ERR_INVALID_VALUE");
            await Redeem(plain, 100).Error(HttpStatusCode.BadRequest, "ERR_CONFIG_FCT_VCH");
            await Redeem(barcode, 300).Error(HttpStatusCode.BadRequest, "ERR_INSUFFICIENT_BALANCE");
            await Redeem(barcode, 120).Error(HttpStatusCode.BadRequest, "ERR_REDEMPTION_STEP_NOT_EXISTS");

            var result = await (await Redeem(barcode, 100)).Json();
            var code = (string)result["generatedVoucherCode"];
            Assert.Equal((150m, 50m), ((decimal)result["oldBalance"], (decimal)result["newBalance"]));
            Assert.True(IsEan13(code) && code.StartsWith("31"), code);
            using (var uow = Hqr.UnitOfWork())
            {
                var tx = uow.GetObjectByKey<Receipts>(Guid.Parse((string)result["fidelityTransactionId"]));
                Assert.Equal(('V', 100, contactId, store), (tx.ReceiptType, tx.UsedPoints.Value, tx.FidelityCardId.Value, tx.StoreId.StoreId));
                var v = uow.GetObjectByKey<Vouchers>(code);
                Assert.Equal((5m, contactId, "EUR", 10), (v.DiscountValue, v.ContactId.Value, v.CurrencyId.CurrencyId, (v.ExpireDate.Value - v.ValidityStartDate.Value).Days));
                var mov = Assert.Single(v.VoucherMovementsCollection);
                Assert.Equal((5m, tx.ReceiptId, store), (mov.Value, mov.ReceiptId.Value, mov.StoreId.StoreId));
            }
            await Redeem(barcode, 100).Error(HttpStatusCode.BadRequest, "ERR_INSUFFICIENT_BALANCE");
        }
    }
}
