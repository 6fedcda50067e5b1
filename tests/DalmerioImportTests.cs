/*
 * Tests write SAP input files in fixed-width layouts into a fresh folder, run the DordeTor
 * DALMERIO import jobs through DordeTorRun.Main, and check the rows saved in HQR and where the
 * files end up. Line pads each value to the width at the same index of a layout array. Product,
 * Price and Header fill only the fields the tests need and leave the rest blank. Registries and
 * Delivery commit the lookup rows the jobs find by code before any file is written. The tests
 * expect a clean run to move its inputs into DONE and a refused one to leave them in place.
 */
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using Xunit;

namespace IposCore.Tests
{
    /// <summary>DordeTor DALMERIO IMPORT-PRODUCTS and IMPORT-DELIVERYDOCUMENTS on SAP files made here.</summary>
    public class DalmerioImportTests
    {
        /// <summary>A fixed-width line: each value padded to its width (-1: as it is).</summary>
        internal static string Line(int[] widths, params string[] values) =>
            string.Concat(values.Select((v, i) => widths[i] < 0 ? v : v.PadRight(widths[i])));

        /// <summary>
        /// The final -1 leaves the last field of each layout unpadded.
        /// </summary>
        static readonly int[] PRODO = { 3, 20, 50, 20, 50, 3, 10, 10, 60, 1, 1, 7, 1, 50, 4, -1 };
        static readonly int[] PROBA = { 3, 20, 10, 5, -1 }, PROVA = { 3, 20, 10, 30, -1 }, PROPA = { 3, 20, 2, -1 };
        static readonly int[] PROPR = { 3, 20, 8, 10, 5, 1, 4, 3, 8, 2, 12, -1 };

        /// <summary>
        /// Fills company "100", a supplier code of "SUP-" plus the code, the size class, "COTTON"
        /// and the unit of measure. The unit field is 4 wide, which is why Registries cuts its code
        /// to 4 characters.
        /// </summary>
        static string Product(string code, string name, string sizeClass, string uom) =>
            Line(PRODO, "100", code, name, "SUP-" + code, "", "", "", sizeClass, "COTTON", "", "", "", "", "", uom, "");
        /// <summary>
        /// The price date is fixed, the type goes at index 5 and the amount in cents at index 10,
        /// so "000000001990" stands for 19.90.
        /// </summary>
        static string Price(string code, string type, string cents) => Line(PROPR, "100", code, "20240101", "", "", type, "", "", "", "", cents, "");

        /// <summary>The rows the import looks up by code: size class and sizes, unit of measure, the family "-", price list 1, colour "000".</summary>
        static (string sizeClass, string uom) Registries()
        {
            string sizeClass = Hqr.Unique("Z"), uom = Hqr.Unique("U")[..4];
            using var uow = Hqr.UnitOfWork();
            var sc = new SizeClasses(uow) { Code = sizeClass };
            new Sizes(uow) { Code = Hqr.Unique("M"), Name = "M", SizeClassId = sc };
            new Sizes(uow) { Code = Hqr.Unique("L"), Name = "L", SizeClassId = sc };
            new UnitsOfMeasure(uow) { Code = uom, Name = "pieces" };
            // The family "-", price list 1 and colour "000" are shared with other tests and are
            // made only when missing.
            if (uow.FindObject<ProductFamilies>(DevExpress.Data.Filtering.CriteriaOperator.Parse("Code='-'")) == null)
                new ProductFamilies(uow) { Code = "-", Name = "none", IsEnabled = true };
            if (uow.GetObjectByKey<PriceLists>(1) == null) new PriceLists(uow) { Code = Hqr.Unique("PL") };
            if (!uow.Query<Colors>().Any(c => c.Code == "000")) new Colors(uow) { Code = "000", Name = "no colour" };
            uow.CommitChanges();
            return (sizeClass, uom);
        }

        /// <summary>
        /// Holds every code already handed out in this process.
        /// </summary>
        static readonly HashSet<string> codes = new();

        /// <summary>A store code of the 3 characters the files hold, none given before: the jobs find stores by code.</summary>
        internal static string StoreCode()
        {
            string code;
            // Draws three of 36 letters and digits until Add succeeds. Repeats are avoided only
            // among codes drawn here, not among codes already in the database.
            do code = new string(Random.Shared.GetItems("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".ToCharArray(), 3));
            while (!codes.Add(code));
            return code;
        }

        /// <summary>Company 1, which the code treats apart: made first when the database has none.</summary>
        internal static Companies Company1(UnitOfWork uow)
        {
            // Commits in both cases, so a newly made company is saved before callers use it.
            var company = uow.GetObjectByKey<Companies>(1) ?? Hqr.Company(uow);
            uow.CommitChanges();
            return company;
        }

        static Dictionary<string, string> Settings(string sapDir) => new() { ["dalmerioSAPImportDir"] = sapDir };

        [Fact]
        public void Import_products_saves_attributes_colours_products_styles_barcodes_prices_and_moves_the_files()
        {
            var (sizeClass, uom) = Registries();
            string p1 = Hqr.Unique("P"), p2 = Hqr.Unique("P"), p3 = Hqr.Unique("P"), color = Hqr.Unique("C")[..6];
            string season = Hqr.Unique("S"), line = Hqr.Unique("L"), subfamily = Hqr.Unique("F"), attribute2 = Hqr.Unique("A"), bc1 = Hqr.Unique("8"), bc2 = Hqr.Unique("8");
            var dir = DordeTorRun.Folder("sap");
            // Each line is a two-character kind, a ten-character code and a name: 01 season, 02
            // producer "L", 03 line, 04 subfamily, 09 second attribute.
            File.WriteAllLines(Path.Combine(dir, "S2_PRPCD.txt"), new[] {
                "01" + season.PadRight(10) + "Spring 24", "02" + "L".PadRight(10) + "Producer L",
                "03" + line.PadRight(10) + "Line one", "04" + subfamily.PadRight(10) + "Shirts", "09" + attribute2.PadRight(10) + "Polarized" });
            File.WriteAllLines(Path.Combine(dir, "S2_PROVA.txt"), new[] { Line(PROVA, "100", p1, color, "Deep blue", "") });
            // p3 gets no barcode line below, and p2 gets no price line.
            File.WriteAllLines(Path.Combine(dir, "S2_PRODO.txt"), new[] { Product(p1, "Shirt", sizeClass, uom), Product(p2, "Skirt", sizeClass, uom), Product(p3, "No barcode", sizeClass, uom) });
            File.WriteAllLines(Path.Combine(dir, "S2_PROPA.txt"), new[] { Line(PROPA, "100", p1, "01", season), Line(PROPA, "100", p1, "03", line), Line(PROPA, "100", p1, "04", subfamily), Line(PROPA, "100", p1, "09", attribute2) });
            // p2's barcode has a blank colour, which the import maps to colour "000".
            File.WriteAllLines(Path.Combine(dir, "S2_PROBA.txt"), new[] { Line(PROBA, "100", p1, color, "M", bc1), Line(PROBA, "100", p2, "", "L", bc2) });
            // Of one A line at 50.00 and V lines at 0, 19.90 and 29.90, price list 1 ends up with
            // 19.90.
            File.WriteAllLines(Path.Combine(dir, "S2_PROPR.txt"), new[] { Price(p1, "A", "000000005000"), Price(p1, "V", "000000000000"), Price(p1, "V", "000000001990"), Price(p1, "V", "000000002990") });

            Assert.Equal(0, DordeTorRun.Main(Settings(dir), "DALMERIO", "IMPORT-PRODUCTS"));

            using var uow = Hqr.UnitOfWork();
            var product = uow.Query<Products>().Single(p => p.Code == p1);
            Assert.Equal(("Shirt", p1, season, line, subfamily, sizeClass, uom, false),
                (product.Name, product.ExternalCode, product.SeasonId.Code, product.ProducerLineId.Code, product.ProductSubfamilyId.Code, product.SizeClassId.Code, product.UnitOfMeasureId.Code, product.IsPriceChangeRequired));
            Assert.Equal("Producer L", product.ProducerLineId.ProducerId.Name);
            Assert.Equal("Polarized", product.Attribute2Id?.Name);
            Assert.Equal("-", product.ProductSubfamilyId.ProductFamilyId.Code);
            var style = Assert.Single(product.StylesCollection);
            // The style code joins product, colour and size with "|".
            Assert.Equal(($"{p1}|{color}|M", color, "Deep blue", "M", sizeClass), (style.Code, style.ColorId.Code, style.ColorId.Name, style.SizeId.Name, style.SizeId.SizeClassId.Code));
            Assert.Equal(bc1, Assert.Single(style.StyleBarcodesCollection).Barcode);
            Assert.Equal(19.90m, product.PriceListsDetailsCollection.Single(d => d.PriceListId.PriceListId == 1).Price);

            var unpriced = uow.Query<Products>().Single(p => p.Code == p2);
            // p2 has no price line, so a price change is required.
            Assert.True(unpriced.IsPriceChangeRequired);
            Assert.Equal(("000", bc2), (unpriced.StylesCollection[0].ColorId.Code, unpriced.StylesCollection[0].StyleBarcodesCollection[0].Barcode));
            // A product without any barcode is not saved.
            Assert.False(uow.Query<Products>().Any(p => p.Code == p3));

            Assert.Empty(Directory.GetFiles(dir));
            // All six inputs move to DONE under names that contain "_S2_".
            Assert.Equal(6, Directory.GetFiles(Path.Combine(dir, "DONE"), "*_S2_*.txt").Length);
        }

        [Fact]
        public void Import_products_with_a_barcode_of_an_unlisted_product_saves_nothing_and_leaves_the_files()
        {
            var (sizeClass, uom) = Registries();
            string p1 = Hqr.Unique("P"), stranger = Hqr.Unique("P"), color = Hqr.Unique("C")[..6], season = Hqr.Unique("S");
            var dir = DordeTorRun.Folder("sap");
            File.WriteAllLines(Path.Combine(dir, "S2_PRPCD.txt"), new[] { "01" + season.PadRight(10) + "Spring 24" });
            File.WriteAllLines(Path.Combine(dir, "S2_PROVA.txt"), new[] { Line(PROVA, "100", p1, color, "Red", "") });
            File.WriteAllLines(Path.Combine(dir, "S2_PRODO.txt"), new[] { Product(p1, "Shirt", sizeClass, uom) });
            File.WriteAllLines(Path.Combine(dir, "S2_PROPA.txt"), new[] { Line(PROPA, "100", p1, "01", season) });
            // The second barcode belongs to a product code that no PRODO line lists.
            File.WriteAllLines(Path.Combine(dir, "S2_PROBA.txt"), new[] { Line(PROBA, "100", p1, color, "M", Hqr.Unique("8")), Line(PROBA, "100", stranger, color, "M", Hqr.Unique("8")) });

            // The exit code is not checked. The test judges the run only by what was saved and
            // where the files are.
            DordeTorRun.Main(Settings(dir), "DALMERIO", "IMPORT-PRODUCTS");

            using var uow = Hqr.UnitOfWork();
            // Neither the product, the season nor the colour is saved, so the run keeps nothing at
            // all.
            Assert.False(uow.Query<Products>().Any(p => p.Code == p1));
            Assert.False(uow.Query<Seasons>().Any(s => s.Code == season));
            Assert.False(uow.Query<Colors>().Any(c => c.Code == color));
            // All five inputs stay in place and no DONE folder is made.
            Assert.Equal(5, Directory.GetFiles(dir).Length);
            Assert.False(Directory.Exists(Path.Combine(dir, "DONE")));
        }

        static readonly int[] MVTES = { 3, 4, 2, 3, 8, 8, 10, 10, 1, 1, 8, 2, 5, 1, 4, 5, 12, 1, 3, 10, 10, 10, 8, 10, 3, 4, 2, 3, 8, 10, 5, 5, 5, 12, 4, 8, 4, 4, 4, 4, 4, 12, 1, 13, 6, 4, 2, 8, 1, 3, 8, 4, 10, 5, 3, 1, 1, 8, 1, 4, 14, 10, 1, 10, 1, 10 };
        static readonly int[] MVRGQ = { 3, 4, 2, 3, 8, 5, 5, 8, 12, 12, 50, -1 };
        static readonly int[] MVRIG = { 3, 4, 2, 3, 8, 5, 1, 3, 20, 10, 4, 4, 12, 3, 5, 12, 12, 12, 8, 12, 10, 3, 4, 3, 8, 5, 2, 4, 5, 1, 10, -1 };

        /// <summary>An MVTES header line: destination, source, number, date, cause, total quantity, discount, carrier, packages.</summary>
        static string Header(string dest, string src, string number, string date, string cause, string carrier = "", string packages = "00003")
        {
            // Starts from a blank value for every MVTES field and sets only the positions listed.
            // "0000003000" is the total quantity, "00500" the discount read back as 0.05, and
            // "00003" the package count read back as 3.
            var v = Enumerable.Repeat("", MVTES.Length).ToArray();
            (v[0], v[3], v[4], v[5], v[6], v[29], v[30], v[52], v[53]) = (dest, src, number, date, cause, "0000003000", "00500", carrier, packages);
            return Line(MVTES, v);
        }

        /// <summary>A warehouse and an open store of another company, 3-character codes; a product with a style, barcode and 22% VAT.</summary>
        internal static (string wh, string store, string barcode, string product, int styleId) Delivery(UnitOfWork uow, string cause, string carrier)
        {
            // Company 1 is made first when missing, before the company "STO" that owns the
            // warehouse and the store.
            Company1(uow);
            var country = new Countries(uow) { Code = Hqr.Unique("K") };
            var vat = new Vats(uow) { Code = Hqr.Unique("V") };
            // Gives the company's country a 22% rate on the product's VAT, which the saved price
            // includes.
            new CountryVats(uow) { VatId = vat, CountryId = country, Rate = 22 };
            var company = Hqr.Company(uow, "STO", country);
            var wh = new Stores(uow) { Code = StoreCode(), CompanyId = company, IsWarehouse = true, OpenDate = new DateTime(2020, 1, 1) };
            var store = new Stores(uow) { Code = StoreCode(), CompanyId = company, OpenDate = new DateTime(2020, 1, 1) };
            // The cause's external code must be "TAD-" plus the header's cause for the import to
            // find it.
            new Causes(uow) { ExternalCode = "TAD-" + cause };
            new Carriers(uow) { Code = carrier };
            var sc = new SizeClasses(uow) { Code = Hqr.Unique("Z") };
            var product = new Products(uow) { ProductId = Hqr.Unique("D"), Code = Hqr.Unique("P"), VatId = vat, SizeClassId = sc, CreateTime = DateTime.Now };
            var style = new Styles(uow) { Code = Hqr.Unique("Y"), ProductId = product, ColorId = new Colors(uow) { Code = Hqr.Unique("C") }, SizeId = new Sizes(uow) { Code = Hqr.Unique("M"), Name = "M", SizeClassId = sc } };
            var barcode = new StyleBarcodes(uow) { Barcode = Hqr.Unique("8"), StyleId = style, IsEnabled = true };
            uow.CommitChanges();
            return (wh.Code, store.Code, barcode.Barcode, product.Code, style.StyleId);
        }

        [Fact]
        public void Import_delivery_documents_saves_certified_documents_with_rows_grouped_by_style_and_moves_the_files()
        {
            // The eight-digit number is both the external code looked up below and the parsed
            // DocumentNumber.
            string cause = Hqr.Unique("R"), carrier = Hqr.Unique("K"), number = Random.Shared.Next(10000000, 99999999).ToString();
            string wh, store, barcode, product; int styleId;
            using (var uow = Hqr.UnitOfWork()) (wh, store, barcode, product, styleId) = Delivery(uow, cause, carrier);
            var dir = DordeTorRun.Folder("tad");
            // The store is the destination and the warehouse the source. The saved document has
            // them as DestinationStoreId and StoreId.
            File.WriteAllLines(Path.Combine(dir, "S2_MVTES.txt"), new[] { Header(store, wh, number, "20240315", cause, carrier) });
            // Two rows with the same barcode and quantities 2 and 1 (as 00002000 and 00001000),
            // with amounts 12.50 and 10.00 in cents.
            File.WriteAllLines(Path.Combine(dir, "S2_MVRGQ.txt"), new[] {
                Line(MVRGQ, store, "", "", wh, number, "00001", "M", "00002000", "000000001250", "000000001000", barcode, ""),
                Line(MVRGQ, store, "", "", wh, number, "00002", "M", "00001000", "000000001250", "000000001000", barcode, "") });
            // Each MVRIG row carries the product code at index 8 and leaves the rest blank.
            File.WriteAllLines(Path.Combine(dir, "S2_MVRIG.txt"), new[] { "00001", "00002" }.Select(row =>
                Line(MVRIG, new[] { store, "", "", wh, number, row, "", "", product }.Concat(Enumerable.Repeat("", MVRIG.Length - 9)).ToArray())));

            Assert.Equal(0, DordeTorRun.Main(new Dictionary<string, string> { ["dalmerioTADImportDir"] = dir }, "DALMERIO", "IMPORT-DELIVERYDOCUMENTS"));

            using (var uow = Hqr.UnitOfWork())
            {
                var doc = uow.Query<DeliveryDocuments>().Single(d => d.ExternalCode == number);
                Assert.Equal((int.Parse(number), wh, store, "TAD-" + cause, carrier, 3, 0.05m), (doc.DocumentNumber, doc.StoreId.Code, doc.DestinationStoreId.Code, doc.CauseId.ExternalCode, doc.CarrierId.Code, doc.PackageCount, doc.Discount));
                // Both create and certify time come from the header date.
                Assert.Equal((new DateTime(2024, 3, 15), new DateTime(2024, 3, 15)), (doc.CreateTime, doc.CertifyTime));
                var row = Assert.Single(doc.DeliveryDocumentDetailsCollection);
                // The two rows of one style merge into row 1 with quantity 3. The price of 12.20
                // matches 10.00 plus the 22% VAT.
                Assert.Equal((1, styleId, 3m, 12.50m, 12.20m), (row.RowId, row.StyleId.StyleId, row.Quantity, row.GrossUnitValueVatExcluded, row.Price));
                // The warehouse gets a movement of 3 for that row.
                Assert.Equal(3m, uow.Query<Movements>().Single(m => m.DeliveryDocumentDetailsId == row && m.StoreId.Code == wh).Quantity);
            }
            Assert.Empty(Directory.GetFiles(dir));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(dir, "DONE")).Length);
        }

        [Fact]
        public void Import_delivery_documents_skips_closed_stores_and_missing_causes_and_a_bad_date_stops_the_run()
        {
            string cause = Hqr.Unique("R"), carrier = Hqr.Unique("K"), wh, store, barcode, product, closed;
            using (var uow = Hqr.UnitOfWork())
            {
                (wh, store, barcode, product, _) = Delivery(uow, cause, carrier);
                // A store of company 1 whose CloseDate is today counts as closed for the import.
                closed = new Stores(uow) { Code = StoreCode(), CompanyId = Company1(uow), OpenDate = new DateTime(2020, 1, 1), CloseDate = DateTime.Today }.Code;
                uow.CommitChanges();
            }
            var numbers = Enumerable.Range(0, 4).Select(_ => Random.Shared.Next(10000000, 99999999).ToString()).ToArray();
            var dests = new[] { store, store, closed, store };
            var dir = DordeTorRun.Folder("tad");
            // Document 2 goes to the closed store and document 3 has no cause. Write is reused
            // below to rewrite the header file with another date.
            void Write(string date) => File.WriteAllLines(Path.Combine(dir, "S2_MVTES.txt"), numbers.Select((n, i) => Header(dests[i], wh, n, date, i == 3 ? "" : cause)));
            Write("20240315");
            File.WriteAllLines(Path.Combine(dir, "S2_MVRGQ.txt"), numbers.Select((n, i) => Line(MVRGQ, dests[i], "", "", wh, n, "00001", "M", "00001500", "", "", barcode, "")));
            File.WriteAllLines(Path.Combine(dir, "S2_MVRIG.txt"), numbers.Select((n, i) => Line(MVRIG, new[] { dests[i], "", "", wh, n, "00001", "", "", product }.Concat(Enumerable.Repeat("", MVRIG.Length - 9)).ToArray())));
            var settings = new Dictionary<string, string> { ["dalmerioTADImportDir"] = dir };

            DordeTorRun.Main(settings, "DALMERIO", "IMPORT-DELIVERYDOCUMENTS");

            using (var uow = Hqr.UnitOfWork())
            {
                var saved = uow.Query<DeliveryDocuments>().Where(d => numbers.Contains(d.ExternalCode)).ToList();
                // Only the first two documents are saved, each with one row of quantity 1.
                Assert.Equal(numbers[..2].Order(), saved.Select(d => d.ExternalCode).Order());
                Assert.All(saved, d => Assert.Equal(1m, Assert.Single(d.DeliveryDocumentDetailsCollection).Quantity));
            }
            // The skipped documents do not stop the files from moving to DONE.
            Assert.Empty(Directory.GetFiles(dir));

            // A new number for document 0, so that a save in the next run would show up.
            numbers[0] = Random.Shared.Next(10000000, 99999999).ToString();
            // A date that is not yyyyMMdd stops the second run.
            Write("15/03/24");
            // Puts the moved MVRGQ file back from DONE. MVRIG is not restored.
            File.Copy(Directory.GetFiles(Path.Combine(dir, "DONE"), "*MVRGQ*")[0], Path.Combine(dir, "S2_MVRGQ.txt"));
            DordeTorRun.Main(settings, "DALMERIO", "IMPORT-DELIVERYDOCUMENTS");
            using (var uow = Hqr.UnitOfWork()) Assert.False(uow.Query<DeliveryDocuments>().Any(d => d.ExternalCode == numbers[0]));
            // The stopped run leaves MVTES and MVRGQ in place and saves nothing.
            Assert.Equal(2, Directory.GetFiles(dir).Length);
        }
    }
}
