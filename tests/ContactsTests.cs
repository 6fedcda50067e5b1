/*
 * Shared helpers build loyalty rows through XPO units of work and wrap HTTP responses, and the
 * contact tests use them to drive the contacts Web API. LoyaltyRows makes currencies, countries,
 * stores, card types, cards, voucher generators and promotions, and commits only where a later
 * step needs a key or id. Its Json and Error extensions read a response body, assert the status
 * and parse the JSON. ContactsTests sends bodies built by Body and checks the results through the
 * API and by reading rows back in a separate unit of work. Hqr.Unique gives emails and codes that
 * differ between runs, so tests can share one database.
 */
using static System.Net.HttpStatusCode;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using Xunit;
using static IposCore.Tests.LoyaltyRows;

namespace IposCore.Tests;

// Rows and calls shared by the contacts, fidelity cards and day closures tests.
static class LoyaltyRows
{
    public static DateTime Today => DateTime.Now.Date;

    public static Stores Store(UnitOfWork uow)
    {
        // EUR is committed once when missing, so that later GetObjectByKey calls in other units of
        // work find it. Each call still adds a new IT country row.
        if (uow.GetObjectByKey<Currencies>("EUR") == null) { new Currencies(uow) { CurrencyId = "EUR" }; uow.CommitChanges(); }
        var country = new Countries(uow) { CodeISO2 = "IT", CodeISO3 = "ITA", CurrencyId = uow.GetObjectByKey<Currencies>("EUR") };
        return Hqr.Store(uow, country: country);
    }

    // Store 1, where the contact discounts look: made if no test made it yet.
    public static Stores StoreOne(UnitOfWork uow)
    {
        // Looks up key 1 and makes a store only when none exists. The Assert then holds only if
        // that new store really received id 1.
        var store = uow.GetObjectByKey<Stores>(1);
        if (store == null) { store = Store(uow); uow.CommitChanges(); }
        Assert.Equal(1, store.StoreId);
        // If store 1 has no company with a country, it borrows the company of a freshly made store
        // and commits.
        if (store.CompanyId?.CountryId == null) { store.CompanyId = Store(uow).CompanyId; uow.CommitChanges(); }
        return store;
    }

    /// <summary>
    /// Reuses the user named Admin, or adds an uncommitted one that the caller's commit saves.
    /// </summary>
    public static SecuritySystemUser Admin(UnitOfWork uow) =>
        uow.Query<SecuritySystemUser>().FirstOrDefault(x => x.UserName == "Admin") ?? new SecuritySystemUser(uow) { UserName = "Admin" };

    // The counter that ProgressivesHelper advances for a table, made at 0 if missing.
    public static Progressives Progressive(UnitOfWork uow, string table) =>
        uow.Query<Progressives>().FirstOrDefault(x => x.KeyTable == table && x.StoreId == 0 && x.CashRegister == 0 && x.KeyYear == 0)
        ?? new Progressives(uow) { KeyTable = table };

    /// <summary>
    /// Makes one redemption type and one rule for each (points, value) step. With no steps, the
    /// type has no rules. The card prefix is fixed at "29".
    /// </summary>
    public static FidelityCardTypes CardType(UnitOfWork uow, VoucherGenerators generator = null, params (int points, decimal value)[] steps)
    {
        var redemption = new FidelityRedemptionTypes(uow);
        foreach (var (points, value) in steps) new FidelityRedemptionRules(uow) { FidelityRedemptionTypeId = redemption, RequiredPoints = points, RedemptionValue = value };
        var type = new FidelityCardTypes(uow) { Name = Hqr.Unique("Card"), Prefix = "29", VoucherGeneratorId = generator, FidelityRedemptionTypeId = redemption };
        uow.CommitChanges(); // for its id
        return type;
    }

    /// <summary>
    /// The email is unique per call. The contact stays uncommitted until the caller commits.
    /// </summary>
    public static Contacts Contact(UnitOfWork uow, DateTime? birthDate = null) =>
        new Contacts(uow) { Email = Hqr.Unique("c") + "@ipos.test", FirstName = "Anna", LastName = "Rossi", BirthDate = birthDate, CreateTime = DateTime.Now };

    public static FidelityCards Card(UnitOfWork uow, Contacts contact, FidelityCardTypes type, Stores store, DateTime activation) =>
        new FidelityCards(uow) { ContactId = contact, CardBarcode = Hqr.Unique("B"), FidelityCardTypeId = type, ActivationStoreId = store, ActivationTime = activation, IsEnabled = true };

    /// <summary>
    /// The defaults give an enabled generator of category "VAL" that is valid for 30 days. Passing
    /// null for validityDays leaves the validity unset.
    /// </summary>
    public static VoucherGenerators Generator(UnitOfWork uow, string category = "VAL", int? validityDays = 30, string prefix = null) =>
        new VoucherGenerators(uow) { Code = Hqr.Unique("G"), Name = "Gen", CategoryCode = category, IsEnabled = true, ValidityDays = validityDays, Prefix = prefix };

    public static Promotions Promotion(UnitOfWork uow, FidelityCardTypes type, Stores store, string code = null, VoucherGenerators trigger = null, DateTime? start = null, DateTime? end = null)
    {
        // CardTypeId takes the numeric id, so the card type must already be committed, as CardType
        // does.
        var p = new Promotions(uow) { PromotionGuid = Guid.NewGuid(), Code = code ?? Hqr.Unique("P"), Name = Hqr.Unique("Promo"), CardTypeId = type.FidelityCardTypeId, TriggerVoucherGeneratorId = trigger, LastUpdateTime = DateTime.Now };
        // Links the promotion to one store. Without start or end, the window runs from 2020-01-01
        // to 2035-01-01.
        new PromotionStores(uow) { PromotionId = p, StoreId = store, StartDate = start ?? new DateTime(2020, 1, 1), EndDate = end ?? new DateTime(2035, 1, 1), IsEnabled = true };
        return p;
    }

    public static async Task<JsonNode> Json(this HttpResponseMessage response, HttpStatusCode status = OK)
    {
        // The body is read before the status check so that a failing assertion shows it in its
        // message.
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == status, $"{response.StatusCode}: {text}");
        return JsonNode.Parse(text);
    }

    public static async Task<JsonNode> Json(this Task<HttpResponseMessage> call) => await (await call).Json();

    /// <summary>
    /// The error body is parsed with the expected status, and its "errorCode" property is compared
    /// as a string.
    /// </summary>
    public static async Task Error(this Task<HttpResponseMessage> call, HttpStatusCode status, string errorCode) =>
        Assert.Equal(errorCode, (string)(await (await call).Json(status))["errorCode"]);

    /// <summary>
    /// Keeps the first ten characters of a JSON date string, e.g. "1990-05-06T00:00:00" gives
    /// "1990-05-06". A null string gives null.
    /// </summary>
    public static string Day(this JsonNode date) => ((string)date)?[..10];
    public static string Day(this DateTime date) => date.ToString("yyyy-MM-dd");
    /// <summary>
    /// Formats with milliseconds and no offset, as used for the updatedAfter query parameter.
    /// </summary>
    public static string Query(this DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss.fff");

    /// <summary>
    /// Weights the first 12 digits 1,3,1,3… from the left, adds the 13th and requires a multiple of
    /// 10. For "4006381333931" the weighted sum is 89, plus 1 gives 90, so the code passes.
    /// </summary>
    public static bool IsEan13(string code) => code.Length == 13 && code.All(char.IsDigit)
        && (code.Take(12).Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum() + code[12] - '0') % 10 == 0;
}

public class ContactsTests
{
    /// <summary>
    /// One client is shared by every test of the class.
    /// </summary>
    static readonly HttpClient client = WebApi.Client();

    static JsonObject Body(string email, object more = null)
    {
        // With no extra values it serializes an empty object. "email" is always overwritten, while
        // firstName becomes "Anna" only when it is absent or null.
        var body = (JsonObject)JsonSerializer.SerializeToNode(more ?? new { });
        body["email"] = email;
        body["firstName"] ??= "Anna";
        return body;
    }

    /// <summary>
    /// `to` is appended to the path, e.g. "/UpsertByEmail" selects the upsert endpoint instead of
    /// plain creation.
    /// </summary>
    static Task<HttpResponseMessage> Post(string email, object more = null, string to = "") => client.PostAsJsonAsync("/api/Contacts" + to, Body(email, more));
    static Task<HttpResponseMessage> Put(object id, string email, object more = null) => client.PutAsJsonAsync($"/api/Contacts/{id}", Body(email, more));

    [Fact]
    public async Task Contacts_are_created_found_listed_upserted_and_updated()
    {
        using var uow = Hqr.UnitOfWork();
        var store = Store(uow);
        uow.CommitChanges();
        // Taken one second back so that the contact created next falls after it in the
        // updatedAfter query.
        var before = DateTime.Now.AddSeconds(-1);
        var email = Hqr.Unique() + "@ipos.test";

        var made = await Post(email, new { lastName = "Rossi", countryCodeISO2 = "IT", preferredStoreId = store.StoreId, birthDate = new DateTime(1990, 5, 6), vatCode = "V1" }).Json();
        var id = (string)made["contactId"];
        Assert.Equal(("IT", store.StoreId, "1990-05-06"), ((string)made["countryCodeISO2"], (int)made["preferredStoreId"], made["birthDate"].Day()));
        // The response carries no vatCode, yet the row read below holds "V1".
        Assert.Null(made["vatCode"]);
        using (var read = Hqr.UnitOfWork())
        {
            var row = read.GetObjectByKey<Contacts>(Guid.Parse(id));
            // OlapUserId holds the preferred store id as text.
            Assert.Equal((email, "V1", store.StoreId.ToString(), "Rossi"), (row.Email, row.VatCode, row.OlapUserId, row.LastName));
            row.NumericId = 4711; // its customer number, which the updates below keep
            read.CommitChanges();
        }
        // The same address in upper case is still a duplicate, so the check ignores case.
        await Post(email.ToUpperInvariant()).Error(BadRequest, "ERR_EMAIL_ALREADY_EXISTS");

        Assert.Equal(id, (string)Assert.Single((await client.GetAsync($"/api/Contacts/GetByEmail?email={email}").Json()).AsArray())["contactId"]);
        await client.GetAsync("/api/Contacts/GetByEmail?email=nobody@ipos.test").Error(NotFound, "ERR_NOTFOUND_EMAIL");
        Assert.Equal(email, (string)(await client.GetAsync($"/api/Contacts/{id}").Json())["email"]);
        Assert.Equal(NotFound, (await client.GetAsync($"/api/Contacts/{Guid.NewGuid()}")).StatusCode);
        Assert.Contains((await client.GetAsync($"/api/Contacts?updatedAfter={before.Query()}").Json()).AsArray(), c => (string)c["contactId"] == id);

        // Upsert on an existing email updates that same contact and keeps its customer number.
        var upserted = await Post(email, new { firstName = "Lisa" }, "/UpsertByEmail").Json();
        Assert.Equal((id, "Lisa", 4711), ((string)upserted["contactId"], (string)upserted["firstName"], (int)upserted["customerNumber"]));
        // An upsert may not switch an existing contact to a legal person.
        await Post(email, new { isLegalPerson = true }, "/UpsertByEmail").Error(BadRequest, "ERR_ISLEGALPERSON_CHANGE_NOT_ALLOWED");
        // A new email through upsert creates a legal person. The response has no firstName even
        // though Body sent "Anna".
        var firm = await Post(Hqr.Unique("srl") + "@ipos.test", new { isLegalPerson = true, companyName = "Rossi Srl", vatCode = "IT1" }, "/UpsertByEmail").Json();
        Assert.Equal(("Rossi Srl", "IT1"), ((string)firm["companyName"], (string)firm["vatCode"]));
        Assert.Null(firm["firstName"]);

        var put = await Put(id, email, new { lastName = "Bianchi", mobile = "333" }).Json();
        Assert.Equal(("333", 4711), ((string)put["mobile"], (int)put["customerNumber"]));
        using (var read = Hqr.UnitOfWork()) Assert.Equal("Bianchi", read.GetObjectByKey<Contacts>(Guid.Parse(id)).LastName);
        await Put(id, email, new { isLegalPerson = true }).Error(BadRequest, "ERR_ISLEGALPERSON_CHANGE_NOT_ALLOWED");
        // Moving the contact onto the firm's email is refused as a duplicate.
        await Put(id, (string)firm["email"]).Error(BadRequest, "ERR_EMAIL_ALREADY_EXISTS");
        await Put(Guid.NewGuid(), email).Error(NotFound, "ERR_NOTFOUND_CONTACT");
    }

    [Theory]
    [InlineData("plain@ipos.test", true)]
    [InlineData("  spaced@ipos.test ", true)]
    [InlineData("dot@ipos.test.", false)]
    [InlineData("Anna <named@ipos.test>", false)]
    [InlineData("no-at-sign", false)]
    public async Task Email_validation(string email, bool valid)
    {
        // Puts a unique part before "@" so that each run uses a new address. "no-at-sign" stays
        // unchanged and is rejected anyway.
        email = email.Replace("@", Hqr.Unique("-") + "@");
        // Both the create and the upsert endpoints must agree on which addresses are valid.
        // Surrounding spaces are accepted.
        foreach (var to in new[] { "", "/UpsertByEmail" })
            if (valid) await Post(email, null, to).Json();
            else await Post(email, null, to).Error(BadRequest, "ERR_INVALID_VALUE");
    }
}
