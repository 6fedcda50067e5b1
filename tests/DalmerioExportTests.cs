/*
 * Tests run the DordeTor DALMERIO export jobs on a store day built in HQR and check the
 * fixed-width SAP files they write. MakeDay commits one day for a new store and returns the codes
 * the files should contain. OthersExported writes an ExportData mark for each existing close,
 * delivery document, entrance and inventory, so a job run sees only the new day as pending.
 * Settings points each export kind at its own subfolder of a fresh folder, and Lines and At read a
 * store's file and cut fields at fixed offsets. Each test calls DordeTorRun.Main and compares
 * values at those offsets.
 */
using System.Globalization;
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using Xunit;

namespace IposCore.Tests
{
    /// <summary>DordeTor DALMERIO EXPORT-VEN, EXPORT-MOV, EXPORT-COR and EXPORT-ALL on a store day the test makes.</summary>
    public class DalmerioExportTests
    {
        /// <summary>One day of a store of company 1: a received close of register 1 with a sale (receipt 1323 of register 6, row 225,
        /// 45.00 net after a 5.00 discount), a manual movement of -2, an inventory, a VAT line (100 + 22) and a money movement of 122.</summary>
        record Day(string Store, string External, string Product, string Uom, int UserCode, string DiscountCause, string Promotion, string Vat, DateTime Date);

        static Day MakeDay(bool promotion = true)
        {
            using var uow = Hqr.UnitOfWork();
            var company = DalmerioImportTests.Company1(uow);
            // Makes sure a store with key 1 exists before the day's own store is added.
            if (uow.GetObjectByKey<Stores>(1) == null) { Hqr.Store(uow); uow.CommitChanges(); }
            var eur = uow.GetObjectByKey<Currencies>("EUR") ?? new Currencies(uow) { CurrencyId = "EUR" };
            // The code is three random characters that have not been drawn before in this process.
            // The external code is a random four-digit number, so the tests read both back from
            // the returned Day.
            var store = new Stores(uow) { Code = DalmerioImportTests.StoreCode(), ExternalCode = Random.Shared.Next(1000, 9999).ToString(), CompanyId = company,
                CountryId = new Countries(uow) { Code = Hqr.Unique("K"), CurrencyId = eur }, OpenDate = new DateTime(2020, 1, 1) };
            var uom = new UnitsOfMeasure(uow) { Code = DalmerioImportTests.StoreCode() };
            var product = new Products(uow) { ProductId = Hqr.Unique("X"), Code = Hqr.Unique("P"), UnitOfMeasureId = uom, CreateTime = DateTime.Now };
            var style = new Styles(uow) { ProductId = product, ColorId = new Colors(uow) { Code = "BLU" }, SizeId = new Sizes(uow) { Code = "XL" } };
            var user = new SecuritySystemUser(uow) { UserName = Hqr.Unique("U"), UserCode = Random.Shared.Next(100, 999) };
            var cause = new Causes(uow) { ExternalCode = "C12" };
            var vat = new Vats(uow) { Code = Hqr.Unique("V") };
            // `day` is today at midnight, and every movement and the money movement are stamped at
            // 10:00.
            DateTime day = DateTime.Today, at10 = day.AddHours(10);
            // The close belongs to register 1 and is certified at 20:00, the time that appears in
            // the MOV close reference.
            var close = new StoreDayCloses(uow) { StoreId = store, CashRegister = 1, Day = day, CertifyTime = day.AddHours(20), ReceivedTime = day.AddHours(21), Notes = "Z-7" };
            // The VAT line has 100 net plus 22 VAT, which gives the 122 that the COR and INC items
            // must balance.
            new StoreDayCloseVats(uow) { StoreDayCloseId = close, DocumentType = 'S', VatId = vat, VatRate = 22, VatValue = 22, ValueVatExcluded = 100, ValueVatIncluded = 122 };
            new MoneyMovements(uow) { StoreDayCloseId = close, CreateTime = at10, CauseAccountantKeyId = new CauseAccountantKeys(uow) { Code = "K01" }, Amount = 122 };
            var receipt = new Receipts(uow) { StoreId = store, CashRegister = 6, Day = day, ReceiptNumber = 1323, ReceiptType = 'S', CreateTime = at10 };
            // The sale is on receipt 1323 of register 6 at row 225, with quantity 1, 45 net and a
            // 5 row discount.
            var sale = new Movements(uow) { StoreId = store, CashRegister = 6, Year = (short)day.Year, MovementTime = at10, SystemTime = at10, CauseId = cause, CSO = 'S', StyleId = style,
                Quantity = 1, CurrencyId = eur, NetRowValueVatIncluded = 45, RowDiscountValue = 5, CashierUserId = user, ReceiptId = receipt, ReceiptRowIndex = 225 };
            // The promotion exists only when the flag is set. Its code then goes at the end of the
            // VEN line, otherwise that field is blank.
            var discount = new MovementDiscounts(uow) { MovementId = sale, DiscountCauseId = new DiscountCauses(uow) { Code = "SC10" }, PromotionId = promotion ? new Promotions(uow) { Code = Hqr.Unique("PR"), StartDate = day, EndDate = day, LastUpdateTime = day } : null };
            // This manual movement has no receipt and no register. It becomes the H line of
            // quantity -2 in the MOV close document.
            new Movements(uow) { StoreId = store, Year = (short)day.Year, MovementTime = at10, SystemTime = at10, CauseId = cause, CSO = 'S', StyleId = style, Quantity = -2, CurrencyId = eur };
            // This inventory movement of 4 has no Year. Inventory number 9 is certified at 18:00
            // and yields its own MOV document.
            new Movements(uow) { StoreId = store, MovementTime = at10, SystemTime = at10, CauseId = cause, StyleId = style, Quantity = 4,
                InventoryId = new Inventories(uow) { StoreId = store, InventoryNumber = 9, CertifyTime = day.AddHours(18) } };
            uow.CommitChanges();
            return new Day(store.Code, store.ExternalCode, product.Code, uom.Code, user.UserCode, "SC10", discount.PromotionId?.Code ?? "", vat.Code, day);
        }

        /// <summary>Marks what other tests left in HQR as exported, so that only this test's day is pending.</summary>
        static void OthersExported()
        {
            using var uow = Hqr.UnitOfWork();
            // Existing marks are keyed as export type plus internal key, so Mark never adds a
            // second row for the same pair.
            var done = uow.Query<ExportData>().Select(e => e.ExportType + e.InternalKey).ToHashSet();
            void Mark(string type, object key) { if (!done.Contains(type + key)) new ExportData(uow) { ExportType = type, InternalKey = key.ToString(), ExportTime = DateTime.Now }; }
            // Closes get both a VEN and a MOV-SDC mark, and entrances get both MOV-EGD and
            // MOV-EGO. Nothing is saved before the single commit.
            foreach (var c in uow.Query<StoreDayCloses>().ToList()) { Mark("VEN", c.StoreDayCloseId); Mark("MOV-SDC", c.StoreDayCloseId); }
            foreach (var d in uow.Query<DeliveryDocuments>().ToList()) Mark("MOV-DDT", d.DeliveryDocumentId);
            foreach (var e in uow.Query<EntranceGoods>().ToList()) { Mark("MOV-EGD", e.EntranceGoodsId); Mark("MOV-EGO", e.EntranceGoodsId); }
            foreach (var i in uow.Query<Inventories>().ToList()) Mark("MOV-INV", i.InventoryId);
            uow.CommitChanges();
        }

        /// <summary>
        /// Client code "100" is the value that opens each VEN line and appears in the MOV header.
        /// </summary>
        static Dictionary<string, string> Settings(string dir) => new()
        {
            ["dalmerioSAPExportDirVEN"] = Path.Combine(dir, "VEN"), ["dalmerioSAPExportDirMOV"] = Path.Combine(dir, "MOV"),
            ["dalmerioSAPExportDirCOR"] = Path.Combine(dir, "COR"), ["dalmerioSAPExportDirINC"] = Path.Combine(dir, "INC"),
            ["dalmerioSAPClientCode"] = "100", ["dalmerioSAPTestParameter"] = "T",
        };

        /// <summary>
        /// Exactly one file in the kind's subfolder must start with the kind and end with the store
        /// code plus ".txt".
        /// </summary>
        static string[] Lines(string dir, string kind, Day day) =>
            File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(dir, kind), $"{kind}*{day.Store}.txt")));

        /// <summary>
        /// Substring throws if the line is shorter than start plus length. The trimmed value lets
        /// padded fields compare to plain strings.
        /// </summary>
        static string At(string line, int start, int length) => line.Substring(start, length).Trim();

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Export_ven_writes_one_sales_line_per_receipt_movement_of_the_close_once(bool promotion)
        {
            // Runs before MakeDay so that this test's close is the only one left pending.
            OthersExported();
            var day = MakeDay(promotion);
            var dir = DordeTorRun.Folder("sapout");

            Assert.Equal(0, DordeTorRun.Main(Settings(dir), "DALMERIO", "EXPORT-VEN"));

            // Built field by field. "0601323225" is register 6, receipt 1323 and row 225 run
            // together, zero-padded. "50.00" is the 45 net plus the 5 discount, and the discount
            // cause, unit of measure and cashier code follow at their widths.
            var expected = "100" + day.External.PadRight(10) + "2" + day.Product.PadRight(18) + "BLU/XL".PadRight(8) + "1".PadRight(16) + "0601323225"
                + day.Date.ToString("ddMMyyyy") + "982".PadRight(6) + "".PadRight(4) + "1".PadRight(13) + "50.00".PadRight(13) + "5.00".PadRight(13)
                + day.DiscountCause.PadRight(6) + day.Uom + "EUR".PadRight(5) + "".PadRight(33) + "100000" + "".PadRight(8)
                + day.UserCode.ToString().PadRight(10) + "".PadRight(13) + day.Promotion.PadRight(10) + "".PadRight(7);
            Assert.Equal(expected, Assert.Single(Lines(dir, "VEN", day)));

            // The second run must not write another file, because the first run marked the close
            // as exported.
            DordeTorRun.Main(Settings(dir), "DALMERIO", "EXPORT-VEN");
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "VEN")));
        }

        [Fact]
        public void Export_mov_writes_the_close_movements_the_inventory_and_each_entrance_once_as_edi_documents()
        {
            OthersExported();
            var day = MakeDay();
            var dir = DordeTorRun.Folder("sapout");
            // an entrance against an order (no delivery document) and one against a delivery document not yet certified
            using (var uow = Hqr.UnitOfWork())
            {
                // Reuses the store, cause and style of this day's inventory movement.
                var m = uow.Query<Movements>().First(x => x.StoreId.Code == day.Store && x.InventoryId != null);
                var at = day.Date.AddHours(11);
                EntranceGoods Entrance(string number, DeliveryDocuments delivery) => new(uow) { StoreId = m.StoreId, DeliveryDocumentId = delivery, EntranceNumber = number, DocumentDate = at, CreateTime = at, CertifyTime = at, ReceiveTime = at };
                var delivery = new DeliveryDocuments(uow) { StoreId = m.StoreId, CreateTime = at };
                // Entrance 7 reaches its movement of 3 through an order detail and has no delivery
                // document.
                new Movements(uow) { StoreId = m.StoreId, MovementTime = at, SystemTime = at, CauseId = m.CauseId, StyleId = m.StyleId, Quantity = 3, EntranceGoodsOrderDetailId = new EntranceGoodsOrderDetails(uow) { EntranceGoodsId = Entrance("7", null) } };
                new Movements(uow) { StoreId = m.StoreId, MovementTime = at, SystemTime = at, CauseId = m.CauseId, StyleId = m.StyleId, Quantity = 5, DeliveryDocumentDetailsId = new DeliveryDocumentDetails(uow) { DeliveryDocumentId = delivery } };
                // Entrance 8 points at the delivery document whose detail carries the movement of
                // 5.
                Entrance("8", delivery);
                uow.CommitChanges();
            }

            Assert.Equal(0, DordeTorRun.Main(Settings(dir), "DALMERIO", "EXPORT-MOV"));

            var files = Directory.GetFiles(Path.Combine(dir, "MOV"), $"MOV*{day.Store}.txt").Select(File.ReadAllLines).ToList();
            // Four documents: the close, inventory 9, entrance 7 and entrance 8.
            Assert.Equal(4, files.Count);
            // The close file is the only one with four lines: a header, a document line and the S
            // and H movement lines.
            var lines = Assert.Single(files, f => f.Length == 4);
            foreach (var (number, quantity) in new[] { ("00009", 4m), ("00007", 3m), ("00008", 5m) })
            {
                // The reference at offset 79 is the date as yyMMdd-, the store code, "-" and the
                // number, padded to 5.
                var file = Assert.Single(files, f => At(f[1], 79, 16) == day.Date.ToString("yyMMdd-") + day.Store + "-" + number);
                // Each single-item document has three lines, with its quantity at offset 178: 4
                // for the inventory, 3 for entrance 7, 5 for entrance 8.
                Assert.Equal((3, quantity), (file.Length, decimal.Parse(At(file[2], 178, 15), CultureInfo.InvariantCulture)));
            }
            Assert.StartsWith("EDI_DC40_U", lines[0]);
            Assert.Contains("SAPAFT    LS  AFTCLNT100", lines[0]);
            var date = day.Date.ToString("yyyyMMdd");
            // The close reference uses the 20:00 certify time as yyMMddHHmm-, followed by the
            // store code and "01".
            Assert.Equal("E2MBXYH".PadRight(63) + date + date + (day.Date.AddHours(20).ToString("yyMMddHHmm-") + day.Store + "01").PadRight(16) + "".PadRight(51) + "MB11".PadRight(20), lines[1]);
            // The positive sale is marked S and the -2 manual movement is marked H. The quantity
            // keeps its sign.
            foreach (var (sign, quantity) in new[] { ("S", 1m), ("H", -2m) })
            {
                var line = Assert.Single(lines[2..], l => At(l, 147, 1) == sign);
                // The external code appears zero-padded to 10 at offsets 117 and 280, and the
                // cause's external code "C12" sits at 230.
                Assert.Equal(("E2J3XYI", day.Product, "PR01", "Z99", day.External.PadLeft(10, '0'), sign, day.Uom, "C12", day.External.PadLeft(10, '0')),
                    (At(line, 0, 63), At(line, 65, 18), At(line, 83, 4), At(line, 101, 3), At(line, 117, 10), At(line, 147, 1), At(line, 193, 3), At(line, 230, 50), At(line, 280, 12)));
                Assert.Equal(quantity, decimal.Parse(At(line, 178, 15), CultureInfo.InvariantCulture));
                Assert.Contains("BLU/XL  ", line);
            }
        }

        [Fact]
        public void Export_cor_registers_the_fiscal_day_and_writes_its_cor_and_inc_documents()
        {
            // No OthersExported here. Lines still finds this store's files because their names end
            // with its code.
            var day = MakeDay();
            var dir = DordeTorRun.Folder("sapout");

            Assert.Equal(0, DordeTorRun.Main(Settings(dir), "DALMERIO", "EXPORT-COR"));

            int firstId;
            using (var uow = Hqr.UnitOfWork())
                firstId = uow.Query<AccountantRegistrations>().Single(a => a.StoreId.Code == day.Store && a.RegistrationType == 'E').AccountantRegistrationId;
            string ext = day.External.PadLeft(10, '0'), date = day.Date.ToString("yyyyMMdd");
            var cor = Lines(dir, "COR", day);
            Assert.Equal((day.Date.Year.ToString(), "CN", date, "EUR", $"{day.Store}{day.Date.Year}{firstId:D8}"), (At(cor[1], 79, 4), At(cor[1], 83, 2), At(cor[1], 85, 8), At(cor[1], 184, 5), At(cor[1], 441, 20)));
            var inc = Lines(dir, "INC", day);
            Assert.Equal("IN", At(inc[1], 83, 2));
            // Picks the same twelve fixed fields from each item line so that whole rows can be
            // compared at once.
            static object Row(string l) => (At(l, 0, 63), At(l, 63, 3), At(l, 93, 2), At(l, 96, 1), At(l, 105, 2), At(l, 107, 15), At(l, 202, 15), At(l, 233, 3), At(l, 349, 3), At(l, 448, 10), At(l, 838, 12), At(l, 893, 20));
            // COR debits the 122 gross and credits 100 net plus 22 VAT on a base of 100. The VAT
            // item takes its first two characters and its padded code from the day's VAT code.
            Assert.Equal(new object[] {
                ("E2FISEG", "001", "40", "S", "", "122.00", "", "", "CP0", ext, "", "TRA  " + ext),
                ("E2FISEG", "002", "50", "H", "", "100.00", "", "", "", ext, ext, "VEN  " + ext),
                ("E2FISEG", "003", "50", "H", day.Vat[..2], "22.00", "100.00", "MWS", "1", day.Vat.PadLeft(10, '0'), "", "MWS" + day.External) }, cor[2..].Select(Row));
            // INC debits the 122 money movement on key K01 and credits the same 122.
            Assert.Equal(new object[] {
                ("E2FISEG", "001", "40", "S", "", "122.00", "", "", "", ext, ext, "K01  " + ext),
                ("E2FISEG", "002", "50", "H", "", "122.00", "", "", "CP0", ext, "", "TRA  " + ext) }, inc[2..].Select(Row));
        }

        [Fact]
        public void Export_all_writes_the_sales_and_the_accounting_files_but_no_movements()
        {
            OthersExported();
            var day = MakeDay();
            var dir = DordeTorRun.Folder("sapout");

            Assert.Equal(0, DordeTorRun.Main(Settings(dir), "DALMERIO", "EXPORT-ALL"));

            Assert.Single(Lines(dir, "VEN", day));
            // Two header lines plus three COR items give 5 lines, and two plus two INC items give
            // 4.
            Assert.Equal(5, Lines(dir, "COR", day).Length);
            Assert.Equal(4, Lines(dir, "INC", day).Length);
            // EXPORT-ALL never creates the MOV folder.
            Assert.False(Directory.Exists(Path.Combine(dir, "MOV")));
        }
    }
}
