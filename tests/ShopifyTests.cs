/*
 * Runs the DordeTor SHPAP operations and the two Shopify webhooks against shop folders of JSON
 * files that the tests write and read back. B builds, once for all tests, the web store, card
 * type, gift card style and the rows that orders and vouchers need. The helpers mint increasing
 * ids, write customers, orders, lines and metafields as Shopify-shaped JSON, and read back
 * metafields, ExportData key maps and IntegrationTimestamps. Each test seeds HQR, the shop or
 * both, runs one operation through Run or Webhook, and asserts on both sides. Since moves an
 * operation's timestamp to now so that a run sees only later changes.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;
using static IposCore.Tests.LoyaltyRows;

namespace IposCore.Tests;

/// <summary>DordeTor SHPAP and the Shopify webhooks, on shop folders the tests write (stubs/ShopifySharp).</summary>
public class ShopifyTests
{
    /// <summary>
    /// Plain ids and codes, so each test opens its own unit of work instead of sharing B's objects.
    /// </summary>
    record Base(string StoreCode, int StoreId, int CardTypeId, int GiftCard, string GiftCardBarcode);

    // A web store of an Italian company, a card type, the gift card style and what orders and their gift
    // cards' vouchers (generator 1) need: made once for all these tests.
    static readonly Lazy<Base> B = new(() =>
    {
        using var uow = Hqr.UnitOfWork();
        // EUR is reused when it already exists and created otherwise.
        var eur = uow.GetObjectByKey<Currencies>("EUR") ?? new Currencies(uow) { CurrencyId = "EUR" };
        var country = new Countries(uow) { CodeISO2 = "IT", CodeISO3 = "ITA", CurrencyId = eur };
        var store = new Stores(uow) { Code = Hqr.Unique("W"), CompanyId = new Companies(uow) { Code = Hqr.Unique("C"), CountryId = country, Type = new CompanyTypes(uow) { Code = "STO" } }, CountryId = country, OpenDate = DateTime.Today };
        var type = new FidelityCardTypes(uow) { Name = "web", Prefix = "29" };
        // The FidelityCards progressive is added only when no row with store, cash register and
        // year 0 exists. The new row sets only KeyTable, so a database seeded earlier gets no
        // duplicate.
        if (!uow.Query<Progressives>().Any(p => p.KeyTable == "FidelityCards" && p.StoreId == 0 && p.CashRegister == 0 && p.KeyYear == 0))
            new Progressives(uow) { KeyTable = "FidelityCards" };
        new CountryVats(uow) { Code = Hqr.Unique("V"), VatId = new Vats(uow) { Code = Hqr.Unique("V") }, CountryId = country, Rate = 22 };
        new OrderTypes(uow) { Code = "ECM" }; new PosPaymentTypes(uow) { Code = "DC1" }; new DiscountCauses(uow) { Code = "-4" };
        (uow.GetObjectByKey<VoucherGenerators>(1) ?? Generator(uow)).ValidityDays ??= 30;
        // Voucher generator 1 is reused or made with Generator, and its ValidityDays is set to 30
        // only when it is null. The Vouchers progressive made here is the one whose Counter the
        // gift card test reads.
        Progressive(uow, "Vouchers");
        // The gift card is the single style of a one-size product that is not enabled for
        // e-commerce.
        var gift = Product(uow, false, "U").StylesCollection[0];
        uow.CommitChanges();
        return new Base(store.Code, store.StoreId, type.FidelityCardTypeId, gift.StyleId, gift.StyleBarcodesCollection[0].Barcode);
    });

    /// <summary>
    /// The start is 2,000,000,000,000 plus ten times the tick count modulo 10^11. For example,
    /// ticks ending in 12345678901 give 2,123,456,789,010. Steps of 10 leave id + 1 and id + 2 free
    /// for the addresses, fulfillments, refunds and inventory items built from an id.
    /// </summary>
    static long next = 2_000_000_000_000 + DateTime.Now.Ticks % 100_000_000_000 * 10;
    /// <summary>
    /// Interlocked keeps ids unique even when tests run in parallel.
    /// </summary>
    static long Id() => Interlocked.Add(ref next, 10);
    /// <summary>
    /// The last nine digits of an id, which always fit in an int, used as order and movement
    /// numbers.
    /// </summary>
    static int Number() => (int)(Id() % 1_000_000_000);
    static Stores Web(UnitOfWork uow) => uow.GetObjectByKey<Stores>(B.Value.StoreId);
    static string Email() => Hqr.Unique("m") + "@shop.it";
    /// <summary>
    /// Value throws on a null stamp, so a missing timestamp fails the test as well as an old one.
    /// </summary>
    static void Recent(DateTime? time) => Assert.InRange(time.Value, DateTime.Now.AddMinutes(-2), DateTime.Now);

    /// <summary>
    /// The shop folder stands in the URL slot. stockStore replaces the web store only in the store
    /// id, which the stock export reads.
    /// </summary>
    static Dictionary<string, string> Settings(string shop, int? stockStore = null) => new()
    {
        ["shpapURL"] = shop, ["shpapApiKey"] = "test", ["shpapStoreCode"] = B.Value.StoreCode,
        ["shpapStoreId"] = (stockStore ?? B.Value.StoreId).ToString(), ["shpapFidelityCardTypeId"] = B.Value.CardTypeId.ToString(),
        ["shpapGiftCard"] = B.Value.GiftCard.ToString()
    };

    /// <summary>
    /// Returns the exit code of DordeTorRun.Main. The tests expect 0 for a clean run, and 1 when
    /// the run hit an error such as an incomplete address or unreadable gift cards.
    /// </summary>
    static int Run(string shop, string operation, int? stockStore = null) => DordeTorRun.Main(Settings(shop, stockStore), "SHPAP", operation);

    static string Shop(params (string kind, string json)[] files)
    {
        // Every call gets a new folder, with one kind.json file for each resource kind given.
        string folder = DordeTorRun.Folder("shop");
        foreach (var (kind, json) in files) File.WriteAllText(Path.Combine(folder, kind + ".json"), json);
        return folder;
    }

    /// <summary>
    /// A resource the run never wrote reads as an empty array, so Meta then gives null.
    /// </summary>
    static JArray Read(string shop, string kind) =>
        File.Exists(Path.Combine(shop, kind + ".json")) ? JArray.Parse(File.ReadAllText(Path.Combine(shop, kind + ".json"))) : new JArray();

    /// <summary>
    /// Returns the value of the first metafield matching the owner and key, or null when there is
    /// none.
    /// </summary>
    static string Meta(string shop, long owner, string key) =>
        (string)Read(shop, "metafields").FirstOrDefault(m => (long)m["owner_id"] == owner && (string)m["key"] == key)?["value"];

    /// <summary>
    /// Quotes the string as a JSON value, with null written bare; the text is not escaped.
    /// </summary>
    static string J(string s) => s == null ? "null" : $"\"{s}\"";

    static string Customer(long id, string email, string last = "Rossi")
    {
        // The address id is the customer id + 1, and the same address is used as the default and
        // as the only list entry.
        string address = $$"""{"id":{{id + 1}},"address1":"Via Roma 1","address2":"3","city":"Milano","zip":"20100","province_code":"MI","country_code":"IT","default":true}""";
        return $$"""
            {"id":{{id}},"first_name":"Anna","last_name":{{J(last)}},"email":"{{email}}","phone":"+39333","created_at":"2024-01-02T10:00:00+01:00",
             "updated_at":"{{DateTimeOffset.Now:O}}","email_marketing_consent":{"state":"not_subscribed"},"default_address":{{address}},"addresses":[{{address}}]}
            """;
    }

    static string Metafield(long owner, string key, string value) =>
        $$"""{"id":{{Id()}},"owner_id":{{owner}},"owner_resource":"customers","namespace":"custom","key":"{{key}}","value":"{{value}}"}""";

    // An operation's last run is now: the run sees only what the test changes next.
    static void Since(string entity)
    {
        using var uow = Hqr.UnitOfWork();
        var ts = uow.Query<IntegrationTimestamps>().FirstOrDefault(t => t.Partner == "SHPAP" && t.EntityName == entity)
            ?? new IntegrationTimestamps(uow) { Partner = "SHPAP", EntityName = entity, LastExecutionTime = DateTime.Now };
        // Only Timestamp is moved to now. LastExecutionTime is set just when the row is created.
        ts.Timestamp = DateTime.Now;
        uow.CommitChanges();
        // The short sleep makes rows the test changes next carry a later time than the stamp.
        Thread.Sleep(10);
    }

    static DateTime? Stamp(string entity) =>
        Hqr.UnitOfWork().Query<IntegrationTimestamps>().FirstOrDefault(t => t.Partner == "SHPAP" && t.EntityName == entity)?.Timestamp;

    // The other key of a key map row.
    static string Key(string type, string internalKey = null, string exportKey = null)
    {
        // Filters on whichever key is given and returns the other one. With neither key, the first
        // row of the type decides.
        var row = Hqr.UnitOfWork().Query<ExportData>().FirstOrDefault(x => x.ExportType == type && (internalKey == null || x.InternalKey == internalKey) && (exportKey == null || x.ExportKey == exportKey));
        return internalKey == null ? row?.InternalKey : row?.ExportKey;
    }

    // A product with one style per size, colour Rosso, each with a barcode.
    static Products Product(UnitOfWork uow, bool ecommerce, params string[] sizes)
    {
        // Each size gets a new Sizes row, one style and one enabled default barcode. All styles
        // share one colour, Rosso.
        var product = new Products(uow) { ProductId = Hqr.Unique("P"), Code = Hqr.Unique("P"), Name = "Shirt", Description = "Cotton", IsEcommerceEnabled = ecommerce, CreateTime = DateTime.Now };
        var colour = new Colors(uow) { Code = Hqr.Unique("R"), Name = "Rosso" };
        foreach (string size in sizes)
        {
            var style = new Styles(uow) { Code = Hqr.Unique("S"), ProductId = product, ColorId = colour, SizeId = new Sizes(uow) { Code = size } };
            new StyleBarcodes(uow) { Barcode = Hqr.Unique("8"), StyleId = style, IsDefault = true, IsEnabled = true };
        }
        return product;
    }

    static async Task<HttpResponseMessage> Webhook(string shop, string controller, long id)
    {
        // The Web API gets the same settings that Run passes, as ConnectionStrings__ environment
        // variables, and DordeTor.Program.Config is cleared before the post. The webhook body
        // carries only the Shopify id.
        foreach (var s in Settings(shop)) Environment.SetEnvironmentVariable("ConnectionStrings__" + s.Key, s.Value);
        DordeTor.Program.Config = null;
        return await WebApi.Client(signedIn: false).PostAsJsonAsync("/api/" + controller, new { id });
    }

    // A style of a new product whose Shopify variant is the given one.
    static Styles MappedStyle(UnitOfWork uow, long variant)
    {
        var style = Product(uow, false, "M").StylesCollection[0];
        // The first commit gives the style its database id, which the ExportData row then stores
        // as its InternalKey.
        uow.CommitChanges();
        new ExportData(uow) { ExportType = "SHPAP-Styles", InternalKey = style.StyleId.ToString(), ExportKey = variant.ToString(), ExportTime = DateTime.Now };
        uow.CommitChanges();
        return style;
    }

    static string Line(long id, long variant, int quantity, decimal price, decimal discount) =>
        $$"""{"id":{{id}},"variant_id":{{variant}},"name":"Shirt","quantity":{{quantity}},"price":{{price}},"tax_lines":[{"rate":0.22,"price":1.5}],"discount_allocations":[{"amount":"{{discount}}"}]}""";

    /// <summary>
    /// The discount total is gross minus net, so 40 and 35 give 5. The one fulfillment has id + 1
    /// and ships the fulfilled lines.
    /// </summary>
    static string Order(long id, int number, long customer, decimal gross, decimal net, string lines, string fulfilled, string refunds = "[]") => $$"""
        [{"id":{{id}},"order_number":{{number}},"created_at":"{{DateTimeOffset.Now:O}}","updated_at":"{{DateTimeOffset.Now:O}}","customer":{"id":{{customer}}},"currency":"EUR","note":"gift",
          "total_line_items_price":{{gross}},"current_total_discounts":{{gross - net}},"current_subtotal_price":{{net}},
          "shipping_address":{"address1":"Via Po 2","address2":"4","city":"Torino","zip":"10100","province_code":"TO","country_code":"IT"},
          "line_items":[{{lines}}],"fulfillments":[{"id":{{id + 1}},"created_at":"{{DateTimeOffset.Now:O}}","line_items":[{{fulfilled}}]}],"refunds":{{refunds}}}]
        """;

    // The shop's customer as an earlier import left it in IPOS.
    static Contacts Contact(UnitOfWork uow, long customer, string email) =>
        new Contacts(uow) { ExternalCode = customer.ToString(), FirstName = "Anna", LastName = "Rossi", Email = email, CreateStoreId = Web(uow), CreateTime = DateTime.Now };

    static FidelityCards Card(UnitOfWork uow, Contacts contact, string card) =>
        new FidelityCards(uow) { ContactId = contact, CardBarcode = card, FidelityCardTypeId = uow.GetObjectByKey<FidelityCardTypes>(B.Value.CardTypeId), ActivationTime = DateTime.Now, IsEnabled = true };

    // A contact changed after the last EXPORT-CUSTOMERS, known in the shop by its ExternalCode.
    static Contacts Changed(UnitOfWork uow, long customer, string email)
    {
        // The timestamp is moved before the contact is made, so the contact counts as changed for
        // the next EXPORT-CUSTOMERS. Its fields differ from the shop's Customer JSON so that the
        // export shows.
        Since("CustomersOut");
        var contact = Contact(uow, customer, email);
        (contact.FirstName, contact.LastName, contact.StreetName, contact.StreetNumber, contact.City, contact.PostalCode, contact.RegionCode, contact.Mobile, contact.Notes) =
            ("Marco", "Bianchi", "Corso Italia", "7", "Roma", "00100", "RM", "+39111", "vip");
        contact.CountryId = Web(uow).CountryId;
        contact.AuthMarketingNotifications = true;
        return contact;
    }

    // 251 IPOS products of one style and barcode, and the shop products of their barcodes: two pages of 250.
    record Listed(string ProductId, int StyleId, string Barcode, long Product, long Variant);
    /// <summary>
    /// Made once. The 251 products share one colour, Blu, and one size, U. Each gets a shop product
    /// id from Id, a variant of id + 1 and, in CatalogueShop, an inventory item of variant + 1.
    /// </summary>
    static readonly Lazy<List<Listed>> Catalogue = new(() =>
    {
        using var uow = Hqr.UnitOfWork();
        var colour = new Colors(uow) { Code = Hqr.Unique("R"), Name = "Blu" };
        var size = new Sizes(uow) { Code = "U" };
        var made = Enumerable.Range(0, 251).Select(_ =>
        {
            var product = new Products(uow) { ProductId = Hqr.Unique("P"), Code = Hqr.Unique("P"), Name = "Sock", CreateTime = DateTime.Now };
            var style = new Styles(uow) { Code = Hqr.Unique("S"), ProductId = product, ColorId = colour, SizeId = size };
            return (product, style, barcode: new StyleBarcodes(uow) { Barcode = Hqr.Unique("8"), StyleId = style, IsDefault = true, IsEnabled = true });
        }).ToList();
        uow.CommitChanges();
        return made.Select(m => { long id = Id(); return new Listed(m.product.ProductId, m.style.StyleId, m.barcode.Barcode, id, id + 1); }).ToList();
    });

    // The catalogue's shop products; those not chosen have no variants.
    static string CatalogueShop(Func<int, bool> withVariant) => Shop(("products", "[" + string.Join(",", Catalogue.Value.Select((m, i) =>
        $$"""{"id":{{m.Product}},"title":"Sock","status":"active","variants":[{{(withVariant(i) ? $$"""{"id":{{m.Variant}},"barcode":"{{m.Barcode}}","inventory_item_id":{{m.Variant + 1}}}""" : "")}}]}""")) + "]"));

    // SYNC-VOUCHERS sees every voucher of the last 100 days: one shop keeps their gift cards, and other
    // tests' vouchers get the currency that HQR's vouchers have.
    static readonly Lazy<string> VoucherShop = new(() => Shop());
    /// <summary>
    /// Vouchers left without a currency, such as those made elsewhere, get EUR before the run,
    /// which reads every recent voucher.
    /// </summary>
    static int SyncVouchers()
    {
        using (var uow = Hqr.UnitOfWork())
        {
            foreach (var v in uow.Query<Vouchers>().Where(v => v.CurrencyId == null).ToList()) v.CurrencyId = uow.GetObjectByKey<Currencies>("EUR");
            uow.CommitChanges();
        }
        return Run(VoucherShop.Value, "SYNC-VOUCHERS");
    }

    static Vouchers Voucher(UnitOfWork uow, decimal value)
    {
        // The voucher is active at once, and Movement books its full value as movement number 0.
        var v = new Vouchers(uow) { VoucherCode = Hqr.Unique("V"), StoreId = Web(uow), CurrencyId = uow.GetObjectByKey<Currencies>("EUR"), DiscountValue = value, CreateTime = DateTime.Now, ActivationTime = DateTime.Now };
        Movement(uow, v, 0, value);
        return v;
    }

    static VoucherMovements Movement(UnitOfWork uow, Vouchers v, int number, decimal value) =>
        new VoucherMovements(uow) { VoucherCode = v, StoreId = v.StoreId, MovementNumber = number, MovementTime = DateTime.Now, ReceiptDay = DateTime.Today, Value = value };

    [Fact]
    public void Import_customers_saves_named_customers_with_a_card()
    {
        // Ids are taken from Id in order, so each customer id is 10 above the one before.
        long nameless = Id(), anna = Id(), carla = Id();
        string email = Email();
        // With 49 more without a last name before them, Anna is on the second page (50 a page).
        string others = string.Concat(Enumerable.Range(1, 49).Select(i => Customer(i, i + email, last: null) + ","));
        // Carla has no address.
        var addressless = JObject.Parse(Customer(carla, "c" + email));
        // Carla has neither a default address nor an address list, and is still expected to be
        // saved.
        addressless.Remove("default_address");
        addressless.Remove("addresses");
        string shop = Shop(("customers", $"[{others}{Customer(anna, email)},{Customer(nameless, "x" + email, last: null)},{addressless}]"),
            ("metafields", $"[{Metafield(anna, "birthday", "05/03/1990")}]"));

        // Nameless customers are expected to be skipped without failing the run.
        Assert.Equal(0, Run(shop, "IMPORT-CUSTOMERS"));

        using var uow = Hqr.UnitOfWork();
        var contact = uow.Query<Contacts>().Single(c => c.ExternalCode == anna.ToString());
        Assert.Equal(("Anna", "Rossi", email, "Via Roma 1", "3", B.Value.StoreCode), (contact.FirstName, contact.LastName, contact.Email, contact.StreetName, contact.StreetNumber, contact.CreateStoreId.Code));
        // "05/03/1990" is read day first, as 5 March 1990.
        Assert.Equal(new DateTime(1990, 3, 5), contact.BirthDate);
        string card = contact.FidelityCardsCollection.Single().CardBarcode;
        // The import writes the new card, zero loyalty points and the web store's code back to the
        // shop customer.
        Assert.Equal((card, "0", B.Value.StoreCode), (Meta(shop, anna, "fidelity_card"), Meta(shop, anna, "loyalty_points"), Meta(shop, anna, "store_code")));
        Assert.False(uow.Query<Contacts>().Any(c => c.ExternalCode == nameless.ToString()));
        Assert.Equal("c" + email, uow.Query<Contacts>().Single(c => c.ExternalCode == carla.ToString()).Email);
        Recent(Stamp("CustomersIn"));
    }

    [Fact]
    public async Task Webhook_ShopifyContacts_imports_that_customer()
    {
        long anna = Id();
        string email = Email();
        string shop = Shop(("customers", $"[{Customer(anna, email)}]"));

        // The webhook imports just this customer and, like IMPORT-CUSTOMERS, gives the customer a
        // card written back to the shop.
        Assert.Equal(HttpStatusCode.OK, (await Webhook(shop, "ShopifyContacts", anna)).StatusCode);

        using var uow = Hqr.UnitOfWork();
        var contact = uow.Query<Contacts>().Single(c => c.ExternalCode == anna.ToString());
        Assert.Equal((email, "Milano"), (contact.Email, contact.City));
        Assert.Equal(contact.FidelityCardsCollection.Single().CardBarcode, Meta(shop, anna, "fidelity_card"));
    }

    [Fact]
    public async Task Webhook_ShopifyOrders_imports_that_order()
    {
        long customer = Id(), order = Id(), variant = Id();
        int number = Number();
        string email = Email();
        using (var uow = Hqr.UnitOfWork())
        {
            MappedStyle(uow, variant);
            Contact(uow, customer, email);
            uow.CommitChanges();
        }
        // One line of 2 x 20 with a 5 discount, ordered and fulfilled: gross 40 and net 35.
        string line = Line(Id(), variant, 2, 20m, 5m);
        string shop = Shop(("customers", $"[{Customer(customer, email)}]"), ("orders", Order(order, number, customer, 40m, 35m, line, line)));

        Assert.Equal(HttpStatusCode.OK, (await Webhook(shop, "ShopifyOrders", order)).StatusCode);
        using var check = Hqr.UnitOfWork();
        var saved = check.Query<Orders>().Single(o => o.ExternalCode == order.ToString());
        var address = saved.AlternativeAddressId;
        // The shipping address is stored as the order's alternative address, and it takes the
        // customer's email.
        Assert.Equal((number, email, 40m, "Via Po 2", "4", email), (saved.OrderNumber, saved.CreateContactId.Email, saved.GrossValueVatIncluded.Value, address.StreetName, address.StreetNumber, address.Email));
        var receipt = check.Query<Receipts>().Single(r => r.OrderId == saved.OrderId);
        // The receipt's Notes hold the fulfillment id, which is order + 1 in the Order JSON.
        Assert.Equal((1, 35m, (order + 1).ToString()), (receipt.TransactionSign, receipt.TotalAmount, receipt.Notes));
    }

    [Fact]
    public async Task Fulfilled_and_refunded_rows_keep_their_order_line()
    {
        long customer = Id(), order = Id(), shirtVariant = Id(), capVariant = Id(), shirtLine = Id(), capLine = Id();
        int number = Number();
        string email = Email();
        int shirt, cap;
        using (var uow = Hqr.UnitOfWork())
        {
            shirt = MappedStyle(uow, shirtVariant).StyleId;
            cap = MappedStyle(uow, capVariant).StyleId;
            Contact(uow, customer, email);
            uow.CommitChanges();
        }
        // Two shirts and a cap ordered; the cap shipped, then refunded.
        string cap1 = Line(capLine, capVariant, 1, 10m, 0m);
        // The refund returns the same cap line that was shipped, so both are tied to the cap's
        // order row.
        string refunds = $$"""[{"id":{{order + 2}},"created_at":"{{DateTimeOffset.Now:O}}","refund_line_items":[{"quantity":1,"line_item":{{cap1}}}]}]""";
        string shop = Shop(("customers", $"[{Customer(customer, email)}]"),
            ("orders", Order(order, number, customer, 50m, 50m, Line(shirtLine, shirtVariant, 2, 20m, 0m) + "," + cap1, cap1, refunds)));

        Assert.True((await Webhook(shop, "ShopifyOrders", order)).IsSuccessStatusCode);

        using var check = Hqr.UnitOfWork();
        var saved = check.Query<Orders>().Single(o => o.ExternalCode == order.ToString());
        // Rows are numbered by their position in the order: the shirts 1, the cap 2.
        Assert.Equal(new[] { (1, shirt), (2, cap) }, check.Query<OrderDetails>().Where(d => d.OrderId.OrderId == saved.OrderId).AsEnumerable().Select(d => (d.OrderDetailRowNumber, d.StyleId.StyleId)).OrderBy(r => r));
        var sold = check.Query<Movements>().Where(m => m.ReceiptId != null && m.ReceiptId.OrderId == saved.OrderId).AsEnumerable();
        // The shipment and the refund are both booked on receipt row 2, the cap's order row, as +1
        // and -1.
        Assert.Equal(new[] { (-1m, 2, cap), (1m, 2, cap) }, sold.Select(m => (m.Quantity, m.ReceiptRowIndex, m.StyleId.StyleId)).OrderBy(m => m));
        // Only the shirts are still to ship: they alone are reserved.
        var reserved = check.Query<Movements>().Where(m => m.ReceiptId == null && m.StoreId.StoreId == B.Value.StoreId && m.Notes == number.ToString()).AsEnumerable();
        Assert.Equal(new[] { (shirt, 2m) }, reserved.Select(m => (m.StyleId.StyleId, m.Quantity)));
    }

    [Fact]
    public void Import_all_imports_customers_then_new_orders()
    {
        long customer = Id(), order = Id(), variant = Id();
        int number = Number();
        string email = Email();
        using (var uow = Hqr.UnitOfWork()) MappedStyle(uow, variant);
        string line = Line(Id(), variant, 1, 30m, 0m), orders = Order(order, number, customer, 30m, 30m, line, line);
        // Its shipping address lacks the street number: not saved, then saved by the run after the address is completed.
        string shop = Shop(("customers", $"[{Customer(customer, email)}]"), ("orders", orders.Replace("\"address2\":\"4\",", "")));

        // The first run returns 1 because the address has no street number. The file is then
        // rewritten with the number, and the second run returns 0.
        Assert.Equal(1, Run(shop, "IMPORT-ALL"));
        File.WriteAllText(Path.Combine(shop, "orders.json"), orders);
        Assert.Equal(0, Run(shop, "IMPORT-ALL"));

        using var check = Hqr.UnitOfWork();
        var saved = check.Query<Orders>().Single(o => o.ExternalCode == order.ToString());
        Assert.Equal((number, customer.ToString(), 30m), (saved.OrderNumber, saved.CreateContactId.ExternalCode, saved.NetValueVatIncluded.Value));
        // The Orders stamp is moved only by the run that saved the order.
        Recent(Stamp("Orders"));
    }

    [Fact]
    public void Order_line_of_the_gift_card_makes_its_voucher()
    {
        long customer = Id(), order = Id(), variant = Id();
        string email = Email();
        int counter;
        using (var uow = Hqr.UnitOfWork())
        {
            // Maps the gift card style to this variant, so both order lines are gift card lines.
            new ExportData(uow) { ExportType = "SHPAP-Styles", InternalKey = B.Value.GiftCard.ToString(), ExportKey = variant.ToString(), ExportTime = DateTime.Now };
            Contact(uow, customer, email);
            Voucher(uow, 1m); // a new voucher's number follows the largest: there must be one
            uow.CommitChanges();
            // The counter is read after the seeding commit. Three vouchers follow, one of 25 and
            // two of 10, so the counter rises by 3.
            counter = Progressive(uow, "Vouchers").Counter;
        }
        string lines = Line(Id(), variant, 1, 25m, 0m) + "," + Line(Id(), variant, 2, 10m, 0m);
        // Gift cards are not shipped: the order has no shipping address.
        var orders = JArray.Parse(Order(order, Number(), customer, 45m, 45m, lines, lines));
        ((JObject)orders[0]).Remove("shipping_address");
        string shop = Shop(("customers", $"[{Customer(customer, email)}]"), ("orders", orders.ToString()));

        Assert.Equal(0, Run(shop, "IMPORT-ALL"));

        using var check = Hqr.UnitOfWork();
        var rows = check.Query<OrderDetails>().Where(d => d.OrderId.ExternalCode == order.ToString()).OrderBy(d => d.OrderDetailRowNumber).ToList();
        // The first row's Barcode is its voucher code, and a line of several cards joins their
        // codes with '|'.
        var voucher = check.GetObjectByKey<Vouchers>(rows[0].Barcode);
        // The code comes from the vouchers' counter, which the Web API's vouchers take too.
        Assert.Equal(("GFT", 25m, 25m, counter + 3), (rows[0].RowType, voucher.DiscountValue, voucher.VoucherMovementsCollection.Single().Value, Progressive(check, "Vouchers").Counter));
        // Two cards of 10 for the line of two.
        Assert.Equal(new[] { 10m, 10m }, rows[1].Barcode.Split('|').Select(code => check.GetObjectByKey<Vouchers>(code).DiscountValue));
    }

    [Fact]
    public void Export_customers_updates_shop_customers_of_same_email()
    {
        long customer = Id();
        string email = Email(), card = Hqr.Unique("29");
        using (var uow = Hqr.UnitOfWork())
        {
            // Made in a store: no ExternalCode, found in the shop by its email alone.
            var contact = Changed(uow, customer, email);
            // With no ExternalCode, the shop customer can be matched only by the email the two
            // share.
            contact.ExternalCode = null;
            Card(uow, contact, card);
            uow.CommitChanges();
        }
        string shop = Shop(("customers", $"[{Customer(customer, email)}]"));

        Assert.Equal(0, Run(shop, "EXPORT-CUSTOMERS"));

        var c = (JObject)Read(shop, "customers").Single();
        // AuthMarketingNotifications set by Changed shows up in the shop as a subscribed marketing
        // consent.
        Assert.Equal(("Marco", "Bianchi", "+39111", "vip", "subscribed"), ((string)c["first_name"], (string)c["last_name"], (string)c["phone"], (string)c["note"], (string)c["email_marketing_consent"]["state"]));
        Assert.Equal(("Corso Italia", "7", "Roma"), ((string)c["addresses"][0]["address1"], (string)c["addresses"][0]["address2"], (string)c["default_address"]["city"]));
        Assert.Equal((card, B.Value.StoreCode), (Meta(shop, customer, "fidelity_card"), Meta(shop, customer, "store_code")));
        Recent(Stamp("CustomersOut"));
    }

    [Fact]
    public void Customer_metafields_read_back_the_same_after_export()
    {
        long customer = Id();
        string email = Email();
        string card = Hqr.Unique("29");
        using (var uow = Hqr.UnitOfWork())
        {
            var contact = Changed(uow, customer, email);
            (contact.BirthDate, contact.BirthDateChild1, contact.AuthMarketingAnalysis, contact.AuthThirdPartiesAnalysis, contact.PrivacySignTime) =
                (new DateTime(1990, 3, 5), new DateTime(2015, 12, 24), false, true, new DateTime(2024, 2, 3, 4, 5, 6));
            Card(uow, contact, card);
            uow.CommitChanges();
        }
        // The points were last stamped 62 minutes ago: older than 5 minutes, so stamped again.
        string stamped = DateTime.Now.AddMinutes(-62).ToString(CultureInfo.InvariantCulture);
        // The stamp is written in the invariant culture, as the export is expected to read it.
        string shop = Shop(("customers", $"[{Customer(customer, email)}]"), ("metafields", $"[{Metafield(customer, "loyalty_points_updated_at_time", stamped)}]"));
        // On a server whose culture writes dates day first, with dots.
        int German(string operation)
        {
            // The previous culture is restored in finally, so a failing run leaves other tests
            // unaffected.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { return Run(shop, operation); } finally { CultureInfo.CurrentCulture = culture; }
        }

        Assert.Equal(0, German("EXPORT-CUSTOMERS"));

        // Dates stay day first with slashes under de-DE, and booleans are written as False and
        // True. Both marketing notification keys come from AuthMarketingNotifications, and
        // PrivacySignTime goes out as auth_updated_at_time.
        Assert.Equal(new[] { "05/03/1990", "24/12/2015", "False", "True", "True", "True", "02/03/2024 04:05:06", B.Value.StoreCode, card },
            new[] { "birthday", "birth_date_child1", "auth_marketing_analysis", "auth_third_parties", "auth_marketing_notification_email", "auth_marketing_notification_sms", "auth_updated_at_time", "store_code", "fidelity_card" }.Select(k => Meta(shop, customer, k)));
        // The points stamp is expected to be rewritten to the current time.
        Recent(DateTime.Parse(Meta(shop, customer, "loyalty_points_updated_at_time"), CultureInfo.InvariantCulture));

        // Importing the exported metafields back must rebuild the same contact fields, the store
        // and the card.
        Assert.Equal(0, German("IMPORT-CUSTOMERS"));

        using var check = Hqr.UnitOfWork();
        var back = check.Query<Contacts>().Single(c => c.ExternalCode == customer.ToString());
        Assert.Equal((new DateTime(1990, 3, 5), new DateTime(2015, 12, 24), true, false, true, new DateTime(2024, 2, 3, 4, 5, 6), B.Value.StoreCode, card),
            (back.BirthDate, back.BirthDateChild1, back.AuthMarketingNotifications, back.AuthMarketingAnalysis, back.AuthThirdPartiesAnalysis, back.PrivacySignTime, back.CreateStoreId.Code, back.FidelityCardsCollection.Single().CardBarcode));
    }

    [Fact]
    public void Export_fidelity_points_writes_card_and_points()
    {
        long customer = Id();
        string card = Hqr.Unique("29");
        // The timestamp is set first, so only the receipt made below counts as new.
        Since("FidelityPoints");
        using (var uow = Hqr.UnitOfWork())
        {
            var contact = Contact(uow, customer, Email());
            Card(uow, contact, card);
            // The contact is committed before the receipt so that ContactId has its database
            // value.
            uow.CommitChanges();
            new Receipts(uow) { StoreId = contact.CreateStoreId, Day = DateTime.Today, ReceiptType = 'V', TransactionSign = 1, FidelityCardId = contact.ContactId, GainedPoints = 40, CreateTime = DateTime.Now };
            uow.CommitChanges();
        }
        string shop = Shop();

        Assert.Equal(0, Run(shop, "EXPORT-FIDELITYPOINTS"));

        Assert.Equal((card, "40"), (Meta(shop, customer, "fidelity_card"), Meta(shop, customer, "loyalty_points")));
        Recent(DateTime.Parse(Meta(shop, customer, "loyalty_points_updated_at_time"), CultureInfo.InvariantCulture));
        Recent(Stamp("FidelityPoints"));
    }

    [Fact]
    public void Map_styles_maps_variants_of_every_page()
    {
        // Only items 0 and 250 have variants, one on each page of 250.
        string shop = CatalogueShop(i => i == 0 || i == 250);

        Assert.Equal(0, Run(shop, "MAP-STYLES"));

        foreach (var item in new[] { Catalogue.Value[0], Catalogue.Value[250] })
            Assert.Equal(item.StyleId.ToString(), Key("SHPAP-Styles", exportKey: item.Variant.ToString()));
        Recent(Stamp("Barcodes"));
    }

    [Fact]
    public void Map_styles_maps_the_gift_card_past_a_variant_without_barcode()
    {
        long variant = Id(), product = Id();
        // The product's first variant has no barcode; the second carries the gift card's barcode.
        string shop = Shop(("products", $$"""[{"id":{{product}},"status":"active","variants":[{"id":{{variant}}},{"id":{{variant + 1}},"barcode":"{{B.Value.GiftCardBarcode}}"}]}]"""));

        Assert.Equal(0, Run(shop, "MAP-STYLES"));

        // The gift card variant is mapped both as a gift card and as a style.
        Assert.Equal(new[] { B.Value.GiftCard.ToString(), B.Value.GiftCard.ToString() }, new[] { "SHPAP-GiftCard", "SHPAP-Styles" }.Select(t => Key(t, exportKey: (variant + 1).ToString())));

        // A gift card style without a barcode is no variant's, not even of one without a barcode;
        // MAP-PRODUCTS passes over the product whose first variant has no barcode.
        var settings = Settings(shop);
        // The gift card setting now names a style with no barcode. MAP-STYLES must still end with
        // 0, and MAP-PRODUCTS must not map the product.
        using (var uow = Hqr.UnitOfWork()) { var bare = new Styles(uow) { Code = Hqr.Unique("S") }; uow.CommitChanges(); settings["shpapGiftCard"] = bare.StyleId.ToString(); }
        Assert.Equal(0, DordeTorRun.Main(settings, "SHPAP", "MAP-STYLES"));
        Assert.Equal(0, Run(shop, "MAP-PRODUCTS"));
        Assert.Null(Key("SHPAP-Products", exportKey: product.ToString()));
    }

    [Fact]
    public void Map_products_maps_products_of_every_page()
    {
        string shop = CatalogueShop(i => true);
        // Products mapped already keep their mapping.
        using (var uow = Hqr.UnitOfWork())
        {
            // Items 1 to 249 already have mappings with "old" keys. Item 0 and item 250, on the
            // second page, are left for the run.
            foreach (var item in Catalogue.Value.Skip(1).Take(249))
                new ExportData(uow) { ExportType = "SHPAP-Products", InternalKey = item.ProductId, ExportKey = "old" + item.Product, ExportTime = DateTime.Now };
            uow.CommitChanges();
        }

        Assert.Equal(0, Run(shop, "MAP-PRODUCTS"));

        Assert.Equal(new[] { Catalogue.Value[0].Product.ToString(), "old" + Catalogue.Value[1].Product, Catalogue.Value[250].Product.ToString() },
            new[] { 0, 1, 250 }.Select(i => Key("SHPAP-Products", internalKey: Catalogue.Value[i].ProductId)));
    }

    [Fact]
    public void Export_stock_sets_quantities_at_the_first_location()
    {
        long variant = Id(), item = Id(), location = Id();
        int storeId;
        using (var uow = Hqr.UnitOfWork())
        {
            // A new store with one incoming movement of 7 for the mapped style. The movement's
            // cause joins a group whose AvailableStockSign is 1.
            var store = new Stores(uow) { Code = Hqr.Unique("K"), CompanyId = Web(uow).CompanyId, OpenDate = DateTime.Today };
            var cause = new Causes(uow) { ExternalCode = Hqr.Unique("IN") };
            var group = new CauseGroups(uow) { AvailableStockSign = 1 };
            var style = MappedStyle(uow, variant);
            new Movements(uow) { StoreId = store, Year = (short)DateTime.Now.Year, MovementTime = DateTime.Now, SystemTime = DateTime.Now, CauseId = cause, CSO = 'C', StyleId = style, Quantity = 7 };
            uow.CommitChanges();
            // The connection string's first semicolon-separated part is dropped before
            // MySqlConnector opens it.
            using var db = new MySqlConnection(string.Join(";", Hqr.ConnectionString.Split(';').Skip(1)));
            db.Open();
            // The cause's group is set with plain SQL after the commit, using the ids the commit
            // assigned.
            new MySqlCommand($"UPDATE Causes SET CauseGroupId = {group.CauseGroupId} WHERE CauseId = {cause.CauseId}", db).ExecuteNonQuery();
            storeId = store.StoreId;
        }
        string shop = Shop(("products", $$"""[{"id":{{Id()}},"variants":[{"id":{{variant}},"inventory_item_id":{{item}}}]}]"""),
            ("locations", $$"""[{"id":{{location}},"name":"Main"},{"id":{{location + 1}},"name":"Outlet"}]"""),
            ("inventory_levels", $$"""[{"inventory_item_id":{{item}},"location_id":{{location}},"available":1},{"inventory_item_id":{{item}},"location_id":{{location + 1}},"available":1}]"""));

        // The stock is read from the new store, which replaces the web store's id in the settings.
        Assert.Equal(0, Run(shop, "EXPORT-STOCK", storeId));

        // Only the first location, Main, gets the 7; Outlet keeps its 1.
        Assert.Equal(new long[] { 7, 1 }, Read(shop, "inventory_levels").Select(l => (long)l["available"]));
        Recent(Stamp("Stocks"));
    }

    [Fact]
    public void Export_products_creates_then_updates_shop_products()
    {
        Since("Products");
        string productId;
        int[] styles;
        using (var uow = Hqr.UnitOfWork())
        {
            // The export prices at store 1's list; with no store yet, the web store made now is store 1.
            var list = DordeTor.IOManager.GetB2CPriceList(uow, 1) ?? new B2CPriceLists(uow) { StoreId = uow.GetObjectByKey<Stores>(1) ?? Web(uow), PriceListId = new PriceLists(uow) { Code = Hqr.Unique("L") }, StartDate = DateTime.Today.AddDays(-1), EndDate = DateTime.Today.AddYears(1) };
            // The size "-" is expected to be left out of the variant title: "Shirt Rosso" instead
            // of "Shirt Rosso M".
            var product = Product(uow, true, "M", "-");
            new PriceListsDetails(uow) { PriceListId = list.PriceListId, ProductId = product, Price = 29.9m };
            uow.CommitChanges();
            (productId, styles) = (product.ProductId, product.StylesCollection.Select(x => x.StyleId).OrderBy(x => x).ToArray());
        }
        string shop = Shop();

        Assert.Equal(0, Run(shop, "EXPORT-PRODUCTS"));

        string shopId = Key("SHPAP-Products", internalKey: productId);
        var created = (JObject)Read(shop, "products").Single(p => (string)p["id"] == shopId);
        Assert.Equal(("Shirt", "Cotton", "active"), ((string)created["title"], (string)created["body_html"], (string)created["status"]));
        var variants = created["variants"].OrderBy(v => (int)v["sku"]).ToList();
        Assert.Equal(new[] { ($"{styles[0]}", "Shirt Rosso M", "M", 29.9m), ($"{styles[1]}", "Shirt Rosso", "-", 29.9m) },
            variants.Select(v => ((string)v["sku"], (string)v["title"], (string)v["option2"], (decimal)v["price"])));
        // Each shop variant id is the ExportData key recorded for its style.
        Assert.Equal(variants.Select(v => (string)v["id"]), styles.Select(x => Key("SHPAP-Styles", internalKey: x.ToString())));

        using (var uow = Hqr.UnitOfWork())
        {
            // Only the product name changes; the second export must update the same shop product.
            uow.GetObjectByKey<Products>(productId).Name = "Polo";
            uow.CommitChanges();
        }
        Assert.Equal(0, Run(shop, "EXPORT-PRODUCTS"));

        var updated = (JObject)Read(shop, "products").Single(p => (string)p["id"] == shopId);
        Assert.Equal("Polo", (string)updated["title"]);
        // The update keeps the existing variant ids instead of making new variants.
        Assert.Equal(variants.Select(v => (string)v["id"]), updated["variants"].OrderBy(v => (int)v["sku"]).Select(v => (string)v["id"]));
    }

    [Fact]
    public void Test_connection_lists_gift_cards()
    {
        // Readable gift cards give 0; a file that is not JSON makes the run return 1.
        Assert.Equal(0, Run(Shop(("gift_cards", """[{"id":1,"code":"A"}]""")), "TEST-CONNECTION"));
        Assert.Equal(1, Run(Shop(("gift_cards", "not json")), "TEST-CONNECTION"));
    }

    [Fact]
    public void Sync_vouchers_creates_gift_cards()
    {
        string code;
        using (var uow = Hqr.UnitOfWork()) { code = Voucher(uow, 50m).VoucherCode; uow.CommitChanges(); }

        Assert.Equal(0, SyncVouchers());

        var card = Read(VoucherShop.Value, "gift_cards").Single(g => (string)g["code"] == code);
        // The gift card keeps the voucher's value and currency, and its shop id is stored as the
        // voucher's key.
        Assert.Equal((50m, "EUR", (string)card["id"]), ((decimal)card["initial_value"], (string)card["currency"], Key("SHPAP-Vouchers", internalKey: code)));
        Recent(Stamp("Vouchers"));
    }

    [Fact]
    public void Sync_vouchers_run_twice_counts_each_movement_once()
    {
        string shop = VoucherShop.Value;
        int number = Number();
        string[] codes;
        // Fifty cards made first: the cards below are on the shop's second page (50 a page).
        using (var uow = Hqr.UnitOfWork()) { for (int i = 0; i < 50; i++) Voucher(uow, 5m); uow.CommitChanges(); }
        // The first sync maps the fifty cards before the vouchers below are made.
        Assert.Equal(0, SyncVouchers());
        using (var uow = Hqr.UnitOfWork())
        {
            // The last two spent in stores, under the same movement number.
            var v = new[] { Voucher(uow, 50m), Voucher(uow, 30m), Voucher(uow, 20m) };
            // Both store movements share one movement number, and each must still be counted for
            // its own voucher.
            Movement(uow, v[1], number, -10m);
            Movement(uow, v[2], number, -5m);
            uow.CommitChanges();
            codes = v.Select(x => x.VoucherCode).ToArray();
        }
        Assert.Equal(0, SyncVouchers());
        // The second voucher's shop gift card id, read from the key map.
        long card = long.Parse(Key("SHPAP-Vouchers", internalKey: codes[1]));
        // Spent 4 in the shop, topped up by 5 (the shop's alone: not booked), spent 6.
        foreach (decimal amount in new[] { -4m, 5m, -6m }) new ShopifySharp.GiftCardAdjustmentService(shop, "test").CreateAsync(card, new() { Amount = amount }).Wait();

        // Two syncs in a row must not book the same movement twice.
        Assert.Equal(0, SyncVouchers());
        Assert.Equal(0, SyncVouchers());

        using var check = Hqr.UnitOfWork();
        // The 50 voucher is untouched. The 30 voucher is 30 - 10 - 4 + 5 - 6 = 15 in the shop but
        // 30 - 10 - 4 - 6 = 10 in HQR, because the top-up is not booked. The 20 voucher is 20 - 5
        // = 15 on both sides.
        Assert.Equal(new[] { (50m, 50m), (15m, 10m), (15m, 15m) }, codes.Select(code => (
            (decimal)Read(shop, "gift_cards").Single(g => (string)g["code"] == code)["balance"],
            check.Query<VoucherMovements>().Where(m => m.VoucherCode.VoucherCode == code).AsEnumerable().Sum(m => m.Value))));
    }
}
