/*
 * These tests cover a contact's discounts and vouchers through GET /api/Contacts/{id}/Discounts
 * and /Vouchers and through POST /api/Contacts/{id}/Discounts/Generate. Each test builds loyalty
 * rows with the LoyaltyRows helpers in one unit of work, commits them, and then compares the JSON
 * that comes back. List keys the answer by one field, so entries are looked up as "P" plus a
 * promotion id, "V" plus a voucher generator id, or by voucher code. The birthday test uses
 * FakeNow, a Harmony patch of DateTime.Now, so the request sees a date picked by the test.
 */
using static System.Net.HttpStatusCode;
using System.Text.Json.Nodes;
using HarmonyLib;
using IposCoreXPO.HQR;
using Xunit;
using static IposCore.Tests.LoyaltyRows;

namespace IposCore.Tests;

public class ContactDiscountsTests
{
    /// <summary>
    /// A single client is shared by every test in the class.
    /// </summary>
    static readonly HttpClient client = WebApi.Client();

    /// <summary>
    /// ToDictionary throws on a repeated key, so every call also checks that the key field is
    /// unique within the answer.
    /// </summary>
    static async Task<Dictionary<string, JsonNode>> List(Guid contact, string key = "discountTypeId", string what = "Discounts") =>
        (await client.GetAsync($"/api/Contacts/{contact}/{what}").Json()).AsArray().ToDictionary(d => (string)d[key]);

    static (string, string, string) Period(JsonNode d) => ((string)d["state"], d["startDate"].Day(), d["endDate"].Day());

    [Fact]
    public async Task A_contacts_vouchers_and_discounts_with_their_validity()
    {
        var t = Today;
        using var uow = Hqr.UnitOfWork();
        var one = StoreOne(uow);
        var type = CardType(uow);
        // The year 2000 is a leap year, so the birthday is valid for any day three days from now,
        // including 29 February.
        var contact = Contact(uow, new DateTime(2000, t.AddDays(3).Month, t.AddDays(3).Day));
        // The card is issued at 15:00 ten days ago; the REGISTER window below expects to start on
        // that day (D(-10)).
        Card(uow, contact, type, one, t.AddDays(-10).AddHours(15));
        var noCard = Contact(uow);
        var gen = Generator(uow);
        var plain = Promotion(uow, type, one, start: t.AddDays(-1), end: t.AddDays(20));
        var register = Promotion(uow, type, one, "REGISTER", gen);
        // The card was issued at t minus 10 days, so a 5-day validity ended at t minus 5.
        Promotion(uow, type, one, "REGISTER", Generator(uow, validityDays: 5)); // its days are over
        var birthday = Promotion(uow, type, one, "BIRTHDAY", gen);
        var generated = Promotion(uow, type, one, trigger: gen);
        Promotion(uow, type, Store(uow));
        var cluster = new ContactClusters(uow) { Code = Hqr.Unique("K") };
        new ContactClusterDetails(uow) { ContactClusterId = cluster, ContactId = contact, IsEnabled = true };
        var inCluster = Promotion(uow, type, one);
        inCluster.ContactClusterId = cluster;
        Promotion(uow, type, one).ContactClusterId = new ContactClusters(uow) { Code = Hqr.Unique("K") };
        // A voucher already issued for this promotion turns its entry Active, with the voucher's
        // own period and code.
        new Vouchers(uow) { VoucherCode = Hqr.Unique("PV"), VoucherGeneratorId = gen, PromotionId = generated, ContactId = contact.ContactId, ActivationTime = t.AddDays(-2), ExpireDate = t.AddDays(5) };
        // A voucher with no promotion is listed under "V" plus its generator's id, with its
        // activation and expiry as its period.
        new Vouchers(uow) { VoucherCode = Hqr.Unique("SV"), VoucherGeneratorId = gen, ContactId = contact.ContactId, DiscountValue = 15, ActivationTime = t.AddDays(-1), ExpireDate = t.AddDays(9) };
        uow.CommitChanges();
        var id = contact.ContactId;

        var d = await List(id);
        string D(int days) => t.AddDays(days).Day();
        Assert.Equal(("Active", D(-1), D(20)), Period(d[$"P{plain.PromotionId}"]));
        Assert.Equal(("NotGenerated", D(-10), D(20)), Period(d[$"P{register.PromotionId}"]));
        // The birthday is at t plus 3 days, and the expected window is five days either side of
        // it: from t minus 2 to t plus 8.
        Assert.Equal(("NotGenerated", D(-2), D(8)), Period(d[$"P{birthday.PromotionId}"]));
        Assert.Equal(("Active", D(-2), D(5)), Period(d[$"P{generated.PromotionId}"]));
        Assert.StartsWith("PV", (string)d[$"P{generated.PromotionId}"]["voucherCode"]);
        Assert.Contains($"P{inCluster.PromotionId}", d.Keys);
        Assert.Equal(("Active", D(-1), D(9)), Period(d[$"V{gen.VoucherGeneratorId}"]));
        Assert.Equal(6, d.Count); // not the REGISTER one that is over, the other store's, the other cluster's
        var vouchers = (await List(id, "voucherCode", "Vouchers")).Values;
        // For the promotion's voucher, voucherGeneratorName must carry the promotion's name;
        // Order() sorts the names before the comparison.
        Assert.Equal(new[] { gen.Name, generated.Name }, vouchers.Select(v => (string)v["voucherGeneratorName"]).Order());
        // A contact that exists but has no card gets ERR_NOFIDELITYCARD, whereas an unknown
        // contact gets ERR_NOTFOUND; both come back with status 404.
        await client.GetAsync($"/api/Contacts/{noCard.ContactId}/Discounts").Error(NotFound, "ERR_NOFIDELITYCARD");
        await client.GetAsync($"/api/Contacts/{Guid.NewGuid()}/Discounts").Error(NotFound, "ERR_NOTFOUND");
        await client.GetAsync($"/api/Contacts/{Guid.NewGuid()}/Vouchers").Error(NotFound, "ERR_NOTFOUND");
    }

    [Fact]
    public async Task Discount_state_of_a_voucher()
    {
        var t = Today;
        var expected = new Dictionary<string, string>();
        using var uow = Hqr.UnitOfWork();
        var contact = Contact(uow);
        Card(uow, contact, CardType(uow), Store(uow), t);
        var cod = Generator(uow, "COD");
        var val = Generator(uow);
        // Each voucher records its expected state under its code. Unless overridden, it was
        // activated five days ago, has no start date, expires in 30 days and is worth 20.
        void Voucher(string state, VoucherGenerators g, decimal value = 20, decimal pct = 0, DateTime? disabled = null, DateTime? from = null, DateTime? expire = null) =>
            expected[new Vouchers(uow) { VoucherCode = Hqr.Unique("V"), VoucherGeneratorId = g, ContactId = contact.ContactId, DiscountValue = value, DiscountPercentage = pct, ActivationTime = t.AddDays(-5), ValidityStartDate = from, ExpireDate = expire ?? t.AddDays(30), DisableTime = disabled }.VoucherCode] = state;
        // Per these expectations, a disabled voucher reads Consumed when its generator is COD,
        // when it has a percentage, or when its value is zero; only a value voucher with an amount
        // left reads Disabled.
        Voucher("Consumed", cod, disabled: t);
        Voucher("Consumed", val, pct: 10, disabled: t);
        Voucher("Consumed", val, value: 0, disabled: t);
        Voucher("Disabled", val, disabled: t);
        Voucher("Expired", val, expire: t.AddDays(-1));
        Voucher("NotActive", val, from: t.AddDays(1));
        // Both ends are today, so the start and expiry days count as valid.
        Voucher("Active", val, from: t, expire: t);
        Voucher("Active", cod);
        uow.CommitChanges();
        var id = contact.ContactId;
        // Both endpoints must report the same state for every voucher.
        foreach (var list in new[] { await List(id, "voucherCode"), await List(id, "voucherCode", "Vouchers") })
            Assert.Equal(expected, list.ToDictionary(x => x.Key, x => (string)x.Value["state"]));
        Assert.Single((await List(id, "voucherCode")).Values, d => ((string)d["discountTypeName"]).EndsWith(" %")); // the 10 % voucher's
    }

    /// <summary>DateTime.Now answers the given time while the object lives.</summary>
    sealed class FakeNow : IDisposable
    {
        /// <summary>
        /// The field is static because Harmony calls the static Now prefix, which has no instance
        /// to read from, so only one fake time can hold at a time.
        /// </summary>
        static DateTime now;
        readonly Harmony harmony = new("ipos.tests.fakenow");
        public FakeNow(DateTime at)
        {
            now = at;
            // Attaches Now as a prefix to the getter of DateTime.Now.
            harmony.Patch(AccessTools.PropertyGetter(typeof(DateTime), nameof(DateTime.Now)), new HarmonyMethod(typeof(FakeNow), nameof(Now)));
        }
        /// <summary>
        /// A Harmony prefix that returns false skips the original getter, so the value set in
        /// __result is what callers get.
        /// </summary>
        static bool Now(ref DateTime __result) { __result = now; return false; }
        /// <summary>
        /// Removes only the patches registered under this instance's Harmony id.
        /// </summary>
        public void Dispose() => harmony.UnpatchAll(harmony.Id);
    }

    [Fact]
    public async Task Birthday_window_around_29_February_and_the_new_year()
    {
        using var uow = Hqr.UnitOfWork();
        var one = StoreOne(uow);
        var type = CardType(uow);
        var leap = Contact(uow, new DateTime(2000, 2, 29));
        var newYear = Contact(uow, new DateTime(1999, 12, 30));
        Card(uow, leap, type, one, Today);
        Card(uow, newYear, type, one, Today);
        var promo = Promotion(uow, type, one, "BIRTHDAY", Generator(uow));
        uow.CommitChanges();
        // Each case gives today's date and the expected window, which is five days either side of
        // the birthday in today's year, or null when today falls outside it. For 30 December the
        // window runs from 25 December to 4 January, across the new year.
        foreach (var (contact, today, from, to) in new (Contacts, string, string, string)[]
        {
            (leap, "2027-03-06", "2027-02-24", "2027-03-06"), // 1 March in a common year
            (leap, "2027-03-07", null, null),
            (leap, "2028-02-24", "2028-02-24", "2028-03-05"), // 29 February in a leap year
            (leap, "2028-02-23", null, null),
            (leap, "2028-03-06", null, null),
            (newYear, "2027-01-04", "2026-12-25", "2027-01-04"),
            (newYear, "2026-12-24", null, null),
        })
        {
            Dictionary<string, JsonNode> d;
            // DateTime.Now is faked only for the duration of the request, and the patch is removed
            // before the assertions run.
            using (new FakeNow(DateTime.Parse(today).AddHours(10))) d = await List(contact.ContactId);
            var found = d.GetValueOrDefault($"P{promo.PromotionId}");
            // Today's date is part of both tuples, so a failure shows which case broke.
            Assert.Equal((today, from, to), (today, found?["startDate"].Day(), found?["endDate"].Day()));
        }
    }

    [Fact]
    public async Task Generating_a_promotions_voucher_and_its_checks()
    {
        var t = Today;
        using var uow = Hqr.UnitOfWork();
        var one = StoreOne(uow);
        var type = CardType(uow);
        Admin(uow);
        var counter = Progressive(uow, "Vouchers").Counter;
        var contact = Contact(uow);
        Card(uow, contact, type, one, t.AddDays(-10));
        var noCard = Contact(uow).ContactId;
        var ok = Promotion(uow, type, one, trigger: Generator(uow, prefix: "07"), end: t.AddDays(20));
        var noTrigger = Promotion(uow, type, one);
        var notInStoreOne = Promotion(uow, type, Store(uow), trigger: Generator(uow));
        var over = Promotion(uow, type, one, "REGISTER", Generator(uow, validityDays: 5));
        var disabled = Promotion(uow, type, one, trigger: Generator(uow));
        // Disables the promotion's first store link, so the promotion is no longer usable in store
        // one.
        disabled.PromotionStoresCollection.First().IsEnabled = false;
        var ended = Promotion(uow, type, one, trigger: Generator(uow), end: t.AddDays(-1));
        var otherCluster = Promotion(uow, type, one, trigger: Generator(uow));
        otherCluster.ContactClusterId = new ContactClusters(uow) { Code = Hqr.Unique("K") };
        var otherCardType = Promotion(uow, CardType(uow), one, trigger: Generator(uow));
        uow.CommitChanges();
        var id = contact.ContactId;
        // Accepts either a Promotions row, which is sent as "P" plus its id, or a raw id string,
        // so malformed ids can be tried.
        Task<HttpResponseMessage> Generate(object promotion, Guid? contact = null) =>
            client.PostAsync($"/api/Contacts/{contact ?? id}/Discounts/Generate?discountTypeId={(promotion is Promotions p ? "P" + p.PromotionId : promotion)}", null);
        // Uses its own unit of work and commits, so the request can see the rename; every user
        // with the old name is changed.
        static void RenameAdmins(string from, string to)
        {
            using var w = Hqr.UnitOfWork();
            foreach (var u in w.Query<SecuritySystemUser>().Where(x => x.UserName == from).ToList()) u.UserName = to;
            w.CommitChanges();
        }

        await Generate(ok, Guid.NewGuid()).Error(NotFound, "ERR_NOTFOUND");
        foreach (var bad in new[] { "X1", "P" }) await Generate(bad).Error(BadRequest, "ERR_INVALIDVALUE");
        // An id that is well formed but unknown gives 400 with ERR_NOTFOUND, whereas an unknown
        // contact gives 404.
        await Generate($"P{int.MaxValue}").Error(BadRequest, "ERR_NOTFOUND");
        await Generate(noTrigger).Error(BadRequest, "ERR_CONFIG_PROMOTION");
        await Generate(notInStoreOne).Error(BadRequest, "ERR_CONFIG_PROMOTION_STOREID_NOT_FOUND");
        await Generate(ok, noCard).Error(NotFound, "ERR_NOFIDELITYCARD");
        foreach (var invalid in new[] { over, disabled, ended, otherCluster, otherCardType }) await Generate(invalid).Error(BadRequest, "ERR_PROMO_VALIDITY");
        // The admin user is restored in finally, so a failed assertion does not leave later
        // requests without a user named Admin.
        RenameAdmins("Admin", "Admin-away");
        try { await Generate(ok).Error(BadRequest, "ERR_CONFIG_USERADMIN"); }
        finally { RenameAdmins("Admin-away", "Admin"); }

        var made = await Generate(ok).Json();
        var code = (string)made["voucherCode"];
        // The voucher's start date is the fixed 2020-01-01, and its end is the promotion's end
        // date, t plus 20.
        Assert.Equal(("Active", "2020-01-01", t.AddDays(20).Day()), ((string)made["state"], made["startDate"].Day(), made["endDate"].Day()));
        // The code must be a valid EAN-13 that begins with the generator's prefix "07".
        Assert.True(IsEan13(code) && code.StartsWith("07"), code);
        using (var read = Hqr.UnitOfWork())
        {
            var v = read.GetObjectByKey<Vouchers>(code);
            Assert.Equal((ok.PromotionId, id, t.AddDays(20), "Admin"), (v.PromotionId.PromotionId, v.ContactId.Value, v.ExpireDate.Value, v.CreateUserId.UserName));
            // The stored voucher must record the promotion, the contact, the expiry and Admin as
            // its creator, and the Vouchers progressive must rise by exactly one.
            Assert.Equal(counter + 1, Progressive(read, "Vouchers").Counter);
        }
        // A promotion generates only one voucher per contact, so asking a second time is refused.
        await Generate(ok).Error(BadRequest, "ERR_VOUCHER_ALREADY_GENERATED");
    }
}
