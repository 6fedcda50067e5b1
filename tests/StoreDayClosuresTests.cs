using IposCoreXPO.HQR;
using Xunit;
using static IposCore.Tests.LoyaltyRows;

namespace IposCore.Tests;

public class StoreDayClosuresTests
{
    [Fact]
    public async Task Closures_of_a_period_with_vats_money_movements_and_the_receipts_since_the_previous_closure()
    {
        using var uow = Hqr.UnitOfWork();
        var store = Store(uow);
        var user = new SecuritySystemUser(uow) { UserName = Hqr.Unique("U") };
        var vat = new Vats(uow) { Code = "V22" };
        var cash = new PosPaymentTypes(uow) { Code = "CASH" };
        // Closures default to register 2 at 20:00, after that day's 10:00 receipts.
        StoreDayCloses Close(int day, byte register = 2, int hour = 20) => new(uow) { StoreId = store, CashRegister = register, CertifyTime = new DateTime(2025, 3, day, hour, 0, 0), UserId = user };
        // Register 2's previous closure, so its own receipts of day 1 fall outside the closure
        // under test.
        Close(1);
        Close(2, 3, 12); // another register, closed before this register's receipts of the day
        var close = Close(2);
        new StoreDayCloseVats(uow) { StoreDayCloseId = close, DocumentType = 'R', VatId = vat, VatValue = 22, ValueVatIncluded = 122 };
        new MoneyMovements(uow) { StoreDayCloseId = close, CauseAccountantKeyId = new CauseAccountantKeys(uow) { Code = "FONDO" }, PosPaymentTypeId = cash, Amount = 50, Notes = "till" };
        Receipts Receipt(int day, byte register) => new(uow) { StoreId = store, CashRegister = register, CreateTime = new DateTime(2025, 3, day, 10, 0, 0), ReceiptType = 'R', TotalAmount = 110 };
        Receipt(1, 2); // before the previous closure
        Receipt(2, 3); // another register
        var receipt = Receipt(2, 2);
        var invoice = new Invoices(uow) { ReceiptId = receipt };
        // Stored as -110 and expected back as 110.
        new ReceiptPayments(uow) { ReceiptId = receipt, PosPaymentTypeId = cash, Amount = -110 };
        var subfamily = new ProductSubfamilies(uow) { Code = "SUB", ProductFamilyId = new ProductFamilies(uow) { Code = "FAM" } };
        var style = new Styles(uow) { ProductId = new Products(uow) { ProductId = Hqr.Unique("P"), Code = "PRD", ProductSubfamilyId = subfamily } };
        var barcode = new StyleBarcodes(uow) { Barcode = Hqr.Unique("8"), StyleId = style }.Barcode;
        // The row's barcode is expected from the style's barcode, not this field. Quantity -1 and
        // discount -12 come back as 1 and 12.
        var mov = new Movements(uow) { StoreId = store, ReceiptId = receipt, StyleId = style, Barcode = "gone", CSO = 'S', Quantity = -1, RowDiscountValue = -12, VatId = vat };
        // The promotion's code is reported as the discount's cause code.
        new MovementDiscounts(uow) { MovementId = mov, PromotionId = new Promotions(uow) { Code = "PROMO" }, DiscountValue = -10 };
        // -10 and 2 both come back positive, so values are reported without sign.
        new MovementDiscounts(uow) { MovementId = mov, DiscountCauseId = new DiscountCauses(uow) { Code = "STAFF" }, DiscountValue = 2, DiscountPercentage = 1.5m };
        uow.CommitChanges();

        var closures = (await WebApi.Client().GetAsync($"/api/StoreDayClosures?fromDate=2025-03-02&toDate=2025-03-03&storeId={store.StoreId}").Json()).AsArray();
        var c = Assert.Single(closures, x => (int)x["cashRegister"] == 2);
        // Register 3's closure falls on the same day, so the period holds two closures.
        Assert.Equal(2, closures.Count);
        Assert.Equal((close.StoreDayCloseId.ToString(), 2, user.UserName), ((string)c["storeDayCloseId"], (int)c["cashRegister"], (string)c["username"]));
        var v = Assert.Single(c["vats"].AsArray());
        Assert.Equal(("R", "V22", 22m, 122m), ((string)v["documentType"], (string)v["vatCode"], (decimal)v["vatValue"], (decimal)v["valueVatIncluded"]));
        var m = Assert.Single(c["moneyMovements"].AsArray());
        Assert.Equal(("FONDO", "CASH", 50m, "till"), ((string)m["causeCode"], (string)m["paymentTypeCode"], (decimal)m["amount"], (string)m["notes"]));
        var r = Assert.Single(c["receipts"].AsArray());
        Assert.Equal((receipt.ReceiptId.ToString(), invoice.InvoiceId.ToString(), 110m), ((string)r["receiptId"], (string)r["invoiceId"], (decimal)r["amountVatIncluded"]));
        var p = Assert.Single(r["payments"].AsArray());
        Assert.Equal(("CASH", 110m), ((string)p["paymentTypeCode"], (decimal)p["amount"]));
        var row = Assert.Single(r["rows"].AsArray());
        Assert.Equal((barcode, 1m, "PRD", "FAM", "SUB", "V22", 12m), ((string)row["barcode"], (decimal)row["quantity"], (string)row["productCode"],
            (string)row["productFamilyCode"], (string)row["productSubfamilyCode"], (string)row["vatCode"], (decimal)row["rowDiscountValue"]));
        // The staff discount has no percentage, so its entry ends in a blank, giving "PROMO 10 ".
        Assert.Equal("PROMO 10 , STAFF 2 1.5", string.Join(", ", row["discounts"].AsArray().OrderBy(d => (string)d["discountCauseCode"])
            .Select(d => $"{d["discountCauseCode"]} {(decimal)d["discountValue"]:0.##} {(decimal?)d["discountPercentage"]:0.##}")));
    }
}
