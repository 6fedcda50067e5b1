using IposCoreXPO.HQR;
using Xunit;
using static IposCore.Tests.LoyaltyRows;

namespace IposCore.Tests
{
    public class StoreDayClosuresTests
    {
        [Fact]
        public async Task Closures_of_a_period_with_vats_money_movements_and_the_receipts_since_the_previous_closure()
        {
            int storeId;
            string user, barcode;
            Guid closeId, receiptId, invoiceId;
            using (var uow = Hqr.UnitOfWork())
            {
                var store = Store(uow);
                var u = new SecuritySystemUser(uow) { UserName = Hqr.Unique("U") };
                var vat = new Vats(uow) { Code = "V22" };
                var cash = new PosPaymentTypes(uow) { Code = "CASH" };
                StoreDayCloses Close(int day) => new StoreDayCloses(uow) { StoreId = store, CashRegister = 2, Day = new DateTime(2025, 3, day), CertifyTime = new DateTime(2025, 3, day, 20, 0, 0), UserId = u };
                Close(1);
                var close = Close(2);
                new StoreDayCloseVats(uow) { StoreDayCloseId = close, DocumentType = 'R', VatId = vat, VatRate = 22, VatValue = 22, ValueVatExcluded = 100, ValueVatIncluded = 122 };
                new MoneyMovements(uow) { StoreDayCloseId = close, CreateTime = close.CertifyTime, CauseAccountantKeyId = new CauseAccountantKeys(uow) { Code = "FONDO" }, PosPaymentTypeId = cash, Amount = 50, Notes = "till" };
                Receipts Receipt(int day, int hour, byte register) => new Receipts(uow) { StoreId = store, CashRegister = register, Day = new DateTime(2025, 3, day), CreateTime = new DateTime(2025, 3, day, hour, 0, 0), ReceiptNumber = (short)hour, ReceiptType = 'R', TransactionSign = 1, TotalAmount = 110 };
                Receipt(1, 10, 2);
                Receipt(2, 11, 3);
                var receipt = Receipt(2, 10, 2);
                var invoice = new Invoices(uow) { ReceiptId = receipt };
                new ReceiptPayments(uow) { ReceiptId = receipt, PosPaymentTypeId = cash, Amount = -110 };
                var family = new ProductFamilies(uow) { Code = "FAM" };
                var product = new Products(uow) { ProductId = Hqr.Unique("P"), Code = "PRD", ProductSubfamilyId = new ProductSubfamilies(uow) { Code = "SUB", ProductFamilyId = family }, CreateTime = DateTime.Now };
                var style = new Styles(uow) { Code = "STY", ProductId = product };
                barcode = new StyleBarcodes(uow) { Barcode = Hqr.Unique("8"), StyleId = style }.Barcode;
                var mov = new Movements(uow) { StoreId = store, CashRegister = 2, ReceiptId = receipt, ReceiptRowIndex = 1, StyleId = style, Barcode = "gone", CSO = 'S', Quantity = -1, GrossUnitValueVatIncluded = 122, RowDiscountValue = -12, NetRowValueVatIncluded = 110, NetUnitValueVatExcluded = 90, VatId = vat, VatRate = 22, MovementTime = receipt.CreateTime, SystemTime = receipt.CreateTime };
                new MovementDiscounts(uow) { MovementId = mov, PromotionId = new Promotions(uow) { Code = "PROMO", PromotionGuid = Guid.NewGuid() }, DiscountValue = -10 };
                new MovementDiscounts(uow) { MovementId = mov, DiscountCauseId = new DiscountCauses(uow) { Code = "STAFF" }, DiscountValue = 2, DiscountPercentage = 1.5m };
                uow.CommitChanges();
                (storeId, user, closeId, receiptId, invoiceId) = (store.StoreId, u.UserName, close.StoreDayCloseId, receipt.ReceiptId, invoice.InvoiceId);
            }

            var closures = (await (await WebApi.Client().GetAsync($"/api/StoreDayClosures?fromDate=2025-03-02&toDate=2025-03-03&storeId={storeId}")).Json()).AsArray();
            var c = Assert.Single(closures);
            Assert.Equal((closeId.ToString(), 2, user), ((string)c["storeDayCloseId"], (int)c["cashRegister"], (string)c["username"]));
            var v = Assert.Single(c["vats"].AsArray());
            Assert.Equal(("R", "V22", 22m, 122m), ((string)v["documentType"], (string)v["vatCode"], (decimal)v["vatValue"], (decimal)v["valueVatIncluded"]));
            var m = Assert.Single(c["moneyMovements"].AsArray());
            Assert.Equal(("FONDO", "CASH", 50m, "till"), ((string)m["causeCode"], (string)m["paymentTypeCode"], (decimal)m["amount"], (string)m["notes"]));
            var r = Assert.Single(c["receipts"].AsArray()); // not the one before the previous closure, nor the other register's
            Assert.Equal((receiptId.ToString(), invoiceId.ToString(), 110m), ((string)r["receiptId"], (string)r["invoiceId"], (decimal)r["amountVatIncluded"]));
            var p = Assert.Single(r["payments"].AsArray());
            Assert.Equal(("CASH", 110m), ((string)p["paymentTypeCode"], (decimal)p["amount"]));
            var row = Assert.Single(r["rows"].AsArray());
            Assert.Equal((barcode, 1m, "PRD", "STY", "FAM", "SUB", "V22", 12m, 90m), ((string)row["barcode"], (decimal)row["quantity"], (string)row["productCode"], (string)row["styleCode"],
                (string)row["productFamilyCode"], (string)row["productSubfamilyCode"], (string)row["vatCode"], (decimal)row["rowDiscountValue"], (decimal)row["netUnitValueVatExcluded"]));
            Assert.Equal("PROMO 10 , STAFF 2 1.5", string.Join(", ", row["discounts"].AsArray().OrderBy(d => (string)d["discountCauseCode"])
                .Select(d => $"{d["discountCauseCode"]} {(decimal)d["discountValue"]:0.##} {(decimal?)d["discountPercentage"]:0.##}")));
        }
    }
}
