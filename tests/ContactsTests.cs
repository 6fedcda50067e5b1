using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using Xunit;

namespace IposCore.Tests
{
    /// <summary>Rows and calls shared by the contacts, fidelity cards and day closures tests.</summary>
    static class LoyaltyRows
    {
        public static DateTime Today => DateTime.Now.Date;

        /// <summary>A new store with its company, country and currency (EUR).</summary>
        public static Stores Store(UnitOfWork uow)
        {
            if (uow.GetObjectByKey<Currencies>("EUR") == null) { new Currencies(uow) { CurrencyId = "EUR" }; uow.CommitChanges(); }
            var country = new Countries(uow) { CodeISO2 = "IT", CodeISO3 = "ITA", CurrencyId = uow.GetObjectByKey<Currencies>("EUR") };
            var company = new Companies(uow) { Code = Hqr.Unique("C"), CountryId = country };
            return new Stores(uow) { Code = Hqr.Unique("S"), Name = "Shop", CompanyId = company, CountryId = country, OpenDate = new DateTime(2020, 1, 1) };
        }

        /// <summary>Store 1, the one the contact discounts look at: made if no test made it yet.</summary>
        public static Stores StoreOne(UnitOfWork uow)
        {
            var store = uow.GetObjectByKey<Stores>(1);
            if (store == null) { store = Store(uow); uow.CommitChanges(); }
            Assert.Equal(1, store.StoreId);
            if (store.CompanyId?.CountryId == null) { store.CompanyId = Store(uow).CompanyId; uow.CommitChanges(); }
            return store;
        }

        public static SecuritySystemUser Admin(UnitOfWork uow) =>
            uow.Query<SecuritySystemUser>().FirstOrDefault(x => x.UserName == "Admin") ?? new SecuritySystemUser(uow) { UserName = "Admin" };

        /// <summary>The counter row that ProgressivesHelper advances for the table, made at 0 if missing.</summary>
        public static Progressives Progressive(UnitOfWork uow, string table) =>
            uow.Query<Progressives>().FirstOrDefault(x => x.KeyTable == table && x.StoreId == 0 && x.CashRegister == 0 && x.KeyYear == 0)
            ?? new Progressives(uow) { KeyTable = table };

        public static FidelityCardTypes CardType(UnitOfWork uow, VoucherGenerators generator = null, params (int points, decimal value)[] steps)
        {
            var redemption = new FidelityRedemptionTypes(uow);
            foreach (var (points, value) in steps) new FidelityRedemptionRules(uow) { FidelityRedemptionTypeId = redemption, RequiredPoints = points, RedemptionValue = value };
            var type = new FidelityCardTypes(uow) { Name = Hqr.Unique("Card"), Prefix = "29", VoucherGeneratorId = generator, FidelityRedemptionTypeId = redemption };
            uow.CommitChanges(); // its id, which promotions name
            return type;
        }

        public static Contacts Contact(UnitOfWork uow, DateTime? birthDate = null) =>
            new Contacts(uow) { Email = Hqr.Unique("c") + "@ipos.test", FirstName = "Anna", LastName = "Rossi", BirthDate = birthDate, CreateTime = DateTime.Now };

        public static FidelityCards Card(UnitOfWork uow, Contacts contact, FidelityCardTypes type, Stores store, DateTime activation) =>
            new FidelityCards(uow) { ContactId = contact, CardBarcode = Hqr.Unique("B"), FidelityCardTypeId = type, ActivationStoreId = store, ActivationTime = activation, IsEnabled = true };

        public static VoucherGenerators Generator(UnitOfWork uow, string category = "VAL", int? validityDays = 30, string prefix = null) =>
            new VoucherGenerators(uow) { Code = Hqr.Unique("G"), Name = "Gen", CategoryCode = category, IsEnabled = true, ValidityDays = validityDays, Prefix = prefix };

        /// <summary>A promotion for a card type, offered in a store from start to end.</summary>
        public static Promotions Promotion(UnitOfWork uow, FidelityCardTypes type, Stores store, string code = null, VoucherGenerators trigger = null, DateTime? start = null, DateTime? end = null)
        {
            var p = new Promotions(uow) { PromotionGuid = Guid.NewGuid(), Code = code ?? Hqr.Unique("P"), Name = Hqr.Unique("Promo"), EffectValueStep1 = 10, CardTypeId = type.FidelityCardTypeId, TriggerVoucherGeneratorId = trigger, StartDate = new DateTime(2020, 1, 1), EndDate = new DateTime(2035, 1, 1), LastUpdateTime = DateTime.Now };
            new PromotionStores(uow) { PromotionId = p, StoreId = store, StartDate = start ?? new DateTime(2020, 1, 1), EndDate = end ?? new DateTime(2035, 1, 1), IsEnabled = true };
            return p;
        }

        public static async Task<JsonNode> Json(this HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
        {
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == status, $"{response.StatusCode} instead of {status}: {text}");
            return text.Length == 0 ? null : JsonNode.Parse(text);
        }

        public static async Task Error(this Task<HttpResponseMessage> call, HttpStatusCode status, string errorCode) =>
            Assert.Equal(errorCode, (string)(await (await call).Json(status))["errorCode"]);

        public static bool IsEan13(string code) => code.Length == 13 && code.All(char.IsDigit)
            && (code.Take(12).Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum() + code[12] - '0') % 10 == 0;
    }

    public class ContactsTests
    {
        static readonly HttpClient client = WebApi.Client();

        static Task<HttpResponseMessage> Post(string email, object more = null) => client.PostAsJsonAsync("/api/Contacts", Body(email, more));

        static JsonObject Body(string email, object more = null)
        {
            var body = new JsonObject { ["email"] = email, ["firstName"] = "Anna", ["lastName"] = "Rossi" };
            foreach (var p in JsonSerializerNode(more)) body[p.Key] = p.Value?.DeepClone();
            return body;
        }

        static JsonObject JsonSerializerNode(object o) => o == null ? new JsonObject() : (JsonObject)System.Text.Json.JsonSerializer.SerializeToNode(o);

        [Fact]
        public async Task Contacts_are_created_found_listed_upserted_and_updated()
        {
            int storeId;
            using (var uow = Hqr.UnitOfWork()) { var s = LoyaltyRows.Store(uow); uow.CommitChanges(); storeId = s.StoreId; }
            var before = DateTime.Now.AddSeconds(-1);
            var email = Hqr.Unique("anna") + "@ipos.test";

            var created = await (await Post(email, new { countryCodeISO2 = "IT", preferredStoreId = storeId, createStoreId = storeId, birthDate = new DateTime(1990, 5, 6), vatCode = "V1", gender = "F" })).Json();
            var id = (string)created["contactId"];
            Assert.Equal(("Anna", "IT", storeId, storeId, "1990-05-06T00:00:00", (string)null), ((string)created["firstName"], (string)created["countryCodeISO2"], (int)created["preferredStoreId"], (int)created["createStoreId"], (string)created["birthDate"], (string)created["vatCode"]));
            using (var uow = Hqr.UnitOfWork())
            {
                var row = uow.GetObjectByKey<Contacts>(Guid.Parse(id));
                Assert.Equal((email, "V1", storeId.ToString(), "Rossi"), (row.Email, row.VatCode, row.OlapUserId, row.LastName));
            }
            await Post(email.ToUpperInvariant()).Error(HttpStatusCode.BadRequest, "ERR_EMAIL_ALREADY_EXISTS");

            var byEmail = (await (await client.GetAsync($"/api/Contacts/GetByEmail?email={email}")).Json()).AsArray();
            Assert.Equal(id, (string)Assert.Single(byEmail)["contactId"]);
            await client.GetAsync("/api/Contacts/GetByEmail?email=nobody@ipos.test").Error(HttpStatusCode.NotFound, "ERR_NOTFOUND_EMAIL");
            Assert.Equal(email, (string)(await (await client.GetAsync($"/api/Contacts/{id}")).Json())["email"]);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/Contacts/{Guid.NewGuid()}")).StatusCode);
            var listed = (await (await client.GetAsync($"/api/Contacts?updatedAfter={before:yyyy-MM-ddTHH:mm:ss.fff}")).Json()).AsArray();
            Assert.Contains(listed, c => (string)c["contactId"] == id);
            Assert.DoesNotContain((await (await client.GetAsync($"/api/Contacts?updatedBefore={before:yyyy-MM-ddTHH:mm:ss.fff}")).Json()).AsArray(), c => (string)c["contactId"] == id);

            var upserted = await (await client.PostAsJsonAsync("/api/Contacts/UpsertByEmail", Body(email, new { firstName = "Annalisa" }))).Json();
            Assert.Equal((id, "Annalisa", (string)null), ((string)upserted["contactId"], (string)upserted["firstName"], (string)upserted["countryCodeISO2"]));
            await client.PostAsJsonAsync("/api/Contacts/UpsertByEmail", Body(email, new { isLegalPerson = true })).Error(HttpStatusCode.BadRequest, "ERR_ISLEGALPERSON_CHANGE_NOT_ALLOWED");
            var company = await (await client.PostAsJsonAsync("/api/Contacts/UpsertByEmail", Body(Hqr.Unique("srl") + "@ipos.test", new { isLegalPerson = true, companyName = "Rossi Srl", vatCode = "IT123" }))).Json();
            Assert.NotEqual(id, (string)company["contactId"]);
            Assert.Equal(("Rossi Srl", (string)null, "IT123"), ((string)company["companyName"], (string)company["firstName"], (string)company["vatCode"]));

            var put = await (await client.PutAsJsonAsync($"/api/Contacts/{id}", Body(email, new { lastName = "Bianchi", mobile = "333" }))).Json();
            Assert.Equal(("Bianchi", "333"), ((string)put["lastName"], (string)put["mobile"]));
            using (var uow = Hqr.UnitOfWork()) Assert.Equal("Bianchi", uow.GetObjectByKey<Contacts>(Guid.Parse(id)).LastName);
            await client.PutAsJsonAsync($"/api/Contacts/{id}", Body(email, new { isLegalPerson = true })).Error(HttpStatusCode.BadRequest, "ERR_ISLEGALPERSON_CHANGE_NOT_ALLOWED");
            await client.PutAsJsonAsync($"/api/Contacts/{id}", Body((string)company["email"])).Error(HttpStatusCode.BadRequest, "ERR_EMAIL_ALREADY_EXISTS");
            await client.PutAsJsonAsync($"/api/Contacts/{Guid.NewGuid()}", Body(email)).Error(HttpStatusCode.NotFound, "ERR_NOTFOUND_CONTACT");
        }

        [Theory]
        [InlineData("plain@ipos.test", true)]
        [InlineData("  spaced@ipos.test ", true)]
        [InlineData("dot@ipos.test.", false)]
        [InlineData("Anna <named@ipos.test>", false)]
        [InlineData("no-at-sign", false)]
        public async Task Email_validation(string email, bool valid)
        {
            email = email.Replace("@", Hqr.Unique("-") + "@");
            var response = await Post(email);
            if (valid) await response.Json();
            else Assert.Equal("ERR_INVALID_VALUE", (string)(await response.Json(HttpStatusCode.BadRequest))["errorCode"]);
            Assert.Equal(valid ? HttpStatusCode.OK : HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/Contacts/UpsertByEmail", Body(email))).StatusCode);
        }
    }
}
