using System.Net;
using System.Text.Json.Nodes;
using HarmonyLib;
using IposCoreXPO.HQR;
using Xunit;
using static IposCore.Tests.LoyaltyRows;

namespace IposCore.Tests
{
    public class ContactDiscountsTests
    {
        static readonly HttpClient client = WebApi.Client();

        static async Task<Dictionary<string, JsonNode>> Discounts(Guid contact, string key = "discountTypeId", string what = "Discounts") =>
            (await (await client.GetAsync($"/api/Contacts/{contact}/{what}")).Json()).AsArray().ToDictionary(d => (string)d[key]);

        static (string, string, string) Period(JsonNode d) => ((string)d["state"], ((string)d["startDate"])[..10], ((string)d["endDate"])[..10]);

        static string Day(DateTime d) => d.ToString("yyyy-MM-dd");

        [Fact]
        public async Task A_contacts_vouchers_and_discounts_with_their_validity()
        {
            var t = Today;
            Guid id, noCard;
            Promotions plain, register, registerOver, birthday, generated, otherStore, inCluster, outCluster;
            VoucherGenerators gen;
            using (var uow = Hqr.UnitOfWork())
            {
                var one = StoreOne(uow);
                var type = CardType(uow);
                var bday = t.AddDays(3);
                var contact = Contact(uow, new DateTime(2000, bday.Month, bday.Day));
                Card(uow, contact, type, one, t.AddDays(-10).AddHours(15));
                noCard = Contact(uow).ContactId;
                gen = Generator(uow);
                plain = Promotion(uow, type, one, start: t.AddDays(-1), end: t.AddDays(20));
                register = Promotion(uow, type, one, "REGISTER", gen);
                registerOver = Promotion(uow, type, one, "REGISTER", Generator(uow, validityDays: 5));
                birthday = Promotion(uow, type, one, "BIRTHDAY", gen);
                generated = Promotion(uow, type, one, trigger: gen);
                otherStore = Promotion(uow, type, Store(uow));
                var cluster = new ContactClusters(uow) { Code = Hqr.Unique("K"), IsActive = true };
                new ContactClusterDetails(uow) { ContactClusterId = cluster, ContactId = contact, IsEnabled = true, LastUpdateTime = t };
                inCluster = Promotion(uow, type, one);
                inCluster.ContactClusterId = cluster;
                outCluster = Promotion(uow, type, one);
                outCluster.ContactClusterId = new ContactClusters(uow) { Code = Hqr.Unique("K"), IsActive = true };
                new Vouchers(uow) { VoucherCode = Hqr.Unique("PV"), VoucherGeneratorId = gen, PromotionId = generated, ContactId = contact.ContactId, DiscountValue = 10, ActivationTime = t.AddDays(-2), ExpireDate = t.AddDays(5) };
                new Vouchers(uow) { VoucherCode = Hqr.Unique("SV"), VoucherGeneratorId = gen, ContactId = contact.ContactId, DiscountValue = 15, ActivationTime = t.AddDays(-1), ExpireDate = t.AddDays(9) };
                uow.CommitChanges();
                id = contact.ContactId;
            }

            var d = await Discounts(id);
            Assert.Equal(("Active", Day(t.AddDays(-1)), Day(t.AddDays(20))), Period(d[$"P{plain.PromotionId}"]));
            Assert.Equal(("NotGenerated", Day(t.AddDays(-10)), Day(t.AddDays(20))), Period(d[$"P{register.PromotionId}"]));
            Assert.Equal(("NotGenerated", Day(t.AddDays(-2)), Day(t.AddDays(8))), Period(d[$"P{birthday.PromotionId}"]));
            Assert.Equal(("Active", Day(t.AddDays(-2)), Day(t.AddDays(5))), Period(d[$"P{generated.PromotionId}"]));
            Assert.StartsWith("PV", (string)d[$"P{generated.PromotionId}"]["voucherCode"]);
            Assert.Contains($"P{inCluster.PromotionId}", d.Keys);
            Assert.Equal(("Active", Day(t.AddDays(-1)), Day(t.AddDays(9))), Period(d[$"V{gen.VoucherGeneratorId}"]));
            Assert.Equal(15m, (decimal)d[$"V{gen.VoucherGeneratorId}"]["discountValue"]);
            Assert.Equal(6, d.Count); // not: the REGISTER promotion whose days are over, other store's, other cluster's
            var vouchers = await Discounts(id, "voucherCode", "Vouchers");
            Assert.Equal(2, vouchers.Count);
            Assert.Contains(vouchers.Values, v => (string)v["voucherGeneratorName"] == generated.Name && (string)v["state"] == "Active");
            await client.GetAsync($"/api/Contacts/{noCard}/Discounts").Error(HttpStatusCode.NotFound, "ERR_NOFIDELITYCARD");
            await client.GetAsync($"/api/Contacts/{Guid.NewGuid()}/Discounts").Error(HttpStatusCode.NotFound, "ERR_NOTFOUND");
            await client.GetAsync($"/api/Contacts/{Guid.NewGuid()}/Vouchers").Error(HttpStatusCode.NotFound, "ERR_NOTFOUND");
        }

        [Fact]
        public async Task Discount_state_of_a_voucher()
        {
            var t = Today;
            var expected = new Dictionary<string, string>();
            Guid id;
            using (var uow = Hqr.UnitOfWork())
            {
                var contact = Contact(uow);
                Card(uow, contact, CardType(uow), Store(uow), t);
                var cod = Generator(uow, "COD");
                var val = Generator(uow);
                void Voucher(string state, VoucherGenerators g, decimal value = 20, decimal pct = 0, DateTime? disabled = null, DateTime? from = null, DateTime? expire = null)
                {
                    var v = new Vouchers(uow) { VoucherCode = Hqr.Unique("V"), VoucherGeneratorId = g, ContactId = contact.ContactId, DiscountValue = value, DiscountPercentage = pct, ActivationTime = t.AddDays(-5), ValidityStartDate = from, ExpireDate = expire ?? t.AddDays(30), DisableTime = disabled };
                    expected[v.VoucherCode] = state;
                }
                Voucher("Consumed", cod, disabled: t);
                Voucher("Consumed", val, pct: 10, disabled: t);
                Voucher("Consumed", val, value: 0, disabled: t);
                Voucher("Disabled", val, disabled: t);
                Voucher("Expired", val, expire: t.AddDays(-1));
                Voucher("NotActive", val, from: t.AddDays(1));
                Voucher("Active", val, from: t, expire: t);
                Voucher("Active", cod);
                uow.CommitChanges();
                id = contact.ContactId;
            }
            foreach (var list in new[] { await Discounts(id, "voucherCode"), await Discounts(id, "voucherCode", "Vouchers") })
                Assert.Equal(expected, list.ToDictionary(x => x.Key, x => (string)x.Value["state"]));
        }

        /// <summary>DateTime.Now answers the given time while the object lives.</summary>
        sealed class FakeNow : IDisposable
        {
            static DateTime now;
            readonly Harmony harmony = new("ipos.tests.fakenow");
            public FakeNow(DateTime at)
            {
                now = at;
                harmony.Patch(AccessTools.PropertyGetter(typeof(DateTime), nameof(DateTime.Now)), new HarmonyMethod(typeof(FakeNow), nameof(Now)));
            }
            static bool Now(ref DateTime __result) { __result = now; return false; }
            public void Dispose() => harmony.UnpatchAll(harmony.Id);
        }

        [Fact]
        public async Task Birthday_window_around_29_February_and_the_new_year()
        {
            Guid leap, newYear;
            int promo;
            using (var uow = Hqr.UnitOfWork())
            {
                var one = StoreOne(uow);
                var type = CardType(uow);
                var a = Contact(uow, new DateTime(2000, 2, 29));
                var b = Contact(uow, new DateTime(1999, 12, 30));
                Card(uow, a, type, one, Today);
                Card(uow, b, type, one, Today);
                var p = Promotion(uow, type, one, "BIRTHDAY", Generator(uow));
                uow.CommitChanges();
                (leap, newYear, promo) = (a.ContactId, b.ContactId, p.PromotionId);
            }
            var cases = new (Guid contact, string today, string from, string to)[]
            {
                (leap, "2027-03-06", "2027-02-24", "2027-03-06"), // 1 March in a common year
                (leap, "2027-03-07", null, null),
                (leap, "2028-02-24", "2028-02-24", "2028-03-05"), // 29 February in a leap year
                (leap, "2028-02-23", null, null),
                (leap, "2028-03-06", null, null),
                (newYear, "2027-01-04", "2026-12-25", "2027-01-04"),
                (newYear, "2026-12-24", null, null),
            };
            foreach (var c in cases)
            {
                Dictionary<string, JsonNode> d;
                using (new FakeNow(DateTime.Parse(c.today).AddHours(10))) d = await Discounts(c.contact);
                var found = d.GetValueOrDefault($"P{promo}");
                Assert.Equal((c.today, c.from, c.to), (c.today, ((string)found?["startDate"])?[..10], ((string)found?["endDate"])?[..10]));
            }
        }

        [Fact]
        public async Task Generating_a_promotions_voucher_and_its_checks()
        {
            var t = Today;
            Guid id, noCard;
            Promotions ok, noTrigger, notInStoreOne, over;
            int counter;
            using (var uow = Hqr.UnitOfWork())
            {
                var one = StoreOne(uow);
                var type = CardType(uow);
                Admin(uow);
                counter = Progressive(uow, "Vouchers").Counter;
                var contact = Contact(uow);
                Card(uow, contact, type, one, t.AddDays(-10));
                noCard = Contact(uow).ContactId;
                ok = Promotion(uow, type, one, trigger: Generator(uow, prefix: "07"), end: t.AddDays(20));
                noTrigger = Promotion(uow, type, one);
                notInStoreOne = Promotion(uow, type, Store(uow), trigger: Generator(uow));
                over = Promotion(uow, type, one, "REGISTER", Generator(uow, validityDays: 5));
                uow.CommitChanges();
                id = contact.ContactId;
            }
            Task<HttpResponseMessage> Generate(object type, Guid? contact = null) => client.PostAsync($"/api/Contacts/{contact ?? id}/Discounts/Generate?discountTypeId={type}", null);

            await Generate($"P{ok.PromotionId}", Guid.NewGuid()).Error(HttpStatusCode.NotFound, "ERR_NOTFOUND");
            foreach (var bad in new[] { "X1", "P", "Pabc" }) await Generate(bad).Error(HttpStatusCode.BadRequest, "ERR_INVALIDVALUE");
            await Generate($"P{int.MaxValue}").Error(HttpStatusCode.BadRequest, "ERR_NOTFOUND");
            await Generate($"P{noTrigger.PromotionId}").Error(HttpStatusCode.BadRequest, "ERR_CONFIG_PROMOTION");
            await Generate($"P{notInStoreOne.PromotionId}").Error(HttpStatusCode.BadRequest, "ERR_CONFIG_PROMOTION_STOREID_NOT_FOUND");
            await Generate($"P{ok.PromotionId}", noCard).Error(HttpStatusCode.NotFound, "ERR_NOFIDELITYCARD");
            await Generate($"P{over.PromotionId}").Error(HttpStatusCode.BadRequest, "ERR_PROMO_VALIDITY");
            await RenameAdmins("Admin", "Admin-away");
            try { await Generate($"P{ok.PromotionId}").Error(HttpStatusCode.BadRequest, "ERR_CONFIG_USERADMIN"); }
            finally { await RenameAdmins("Admin-away", "Admin"); }

            var made = await (await Generate($"P{ok.PromotionId}")).Json();
            var code = (string)made["voucherCode"];
            Assert.Equal(($"P{ok.PromotionId}", "Active", "2020-01-01", Day(t.AddDays(20))), ((string)made["discountTypeId"], (string)made["state"], ((string)made["startDate"])[..10], ((string)made["endDate"])[..10]));
            Assert.True(IsEan13(code) && code.StartsWith("07"), code);
            using (var uow = Hqr.UnitOfWork())
            {
                var v = uow.GetObjectByKey<Vouchers>(code);
                Assert.Equal((ok.PromotionId, id, t.AddDays(20), "Admin"), (v.PromotionId.PromotionId, v.ContactId.Value, v.ExpireDate.Value, v.CreateUserId.UserName));
                Assert.Equal(counter + 1, Progressive(uow, "Vouchers").Counter);
            }
            await Generate($"P{ok.PromotionId}").Error(HttpStatusCode.BadRequest, "ERR_VOUCHER_ALREADY_GENERATED");
        }

        static Task RenameAdmins(string from, string to)
        {
            using var uow = Hqr.UnitOfWork();
            foreach (var u in uow.Query<SecuritySystemUser>().Where(x => x.UserName == from).ToList()) u.UserName = to;
            uow.CommitChanges();
            return Task.CompletedTask;
        }
    }
}
