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

        static readonly int[] PRODO = { 3, 20, 50, 20, 50, 3, 10, 10, 60, 1, 1, 7, 1, 50, 4, -1 };
        static readonly int[] PROBA = { 3, 20, 10, 5, -1 }, PROVA = { 3, 20, 10, 30, -1 }, PROPA = { 3, 20, 2, -1 };
        static readonly int[] PROPR = { 3, 20, 8, 10, 5, 1, 4, 3, 8, 2, 12, -1 };

        static string Product(string code, string name, string sizeClass, string uom) =>
            Line(PRODO, "100", code, name, "SUP-" + code, "", "", "", sizeClass, "COTTON", "", "", "", "", "", uom, "");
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
            if (uow.FindObject<ProductFamilies>(DevExpress.Data.Filtering.CriteriaOperator.Parse("Code='-'")) == null)
                new ProductFamilies(uow) { Code = "-", Name = "none", IsEnabled = true };
            if (uow.GetObjectByKey<PriceLists>(1) == null) new PriceLists(uow) { Code = "B2C" };
            if (!uow.Query<Colors>().Any(c => c.Code == "000")) new Colors(uow) { Code = "000", Name = "no colour" };
            uow.CommitChanges();
            return (sizeClass, uom);
        }

        static Dictionary<string, string> Settings(string sapDir) => new() { ["dalmerioSAPImportDir"] = sapDir };

        [Fact]
        public void Import_products_saves_attributes_colours_products_styles_barcodes_prices_and_moves_the_files()
        {
            var (sizeClass, uom) = Registries();
            string p1 = Hqr.Unique("P"), p2 = Hqr.Unique("P"), p3 = Hqr.Unique("P"), color = Hqr.Unique("C")[..6];
            string season = Hqr.Unique("S"), line = Hqr.Unique("L"), subfamily = Hqr.Unique("F"), bc1 = Hqr.Unique("8"), bc2 = Hqr.Unique("8");
            var dir = DordeTorRun.Folder("sap");
            File.WriteAllLines(Path.Combine(dir, "S2_PRPCD.txt"), new[] {
                "01" + season.PadRight(10) + "Spring 24", "02" + "L".PadRight(10) + "Producer L",
                "03" + line.PadRight(10) + "Line one", "04" + subfamily.PadRight(10) + "Shirts" });
            File.WriteAllLines(Path.Combine(dir, "S2_PROVA.txt"), new[] { Line(PROVA, "100", p1, color, "Deep blue", "") });
            File.WriteAllLines(Path.Combine(dir, "S2_PRODO.txt"), new[] { Product(p1, "Shirt", sizeClass, uom), Product(p2, "Skirt", sizeClass, uom), Product(p3, "No barcode", sizeClass, uom) });
            File.WriteAllLines(Path.Combine(dir, "S2_PROPA.txt"), new[] { Line(PROPA, "100", p1, "01", season), Line(PROPA, "100", p1, "03", line), Line(PROPA, "100", p1, "04", subfamily) });
            File.WriteAllLines(Path.Combine(dir, "S2_PROBA.txt"), new[] { Line(PROBA, "100", p1, color, "M", bc1), Line(PROBA, "100", p2, "", "L", bc2) });
            File.WriteAllLines(Path.Combine(dir, "S2_PROPR.txt"), new[] { Price(p1, "A", "000000005000"), Price(p1, "V", "000000000000"), Price(p1, "V", "000000001990"), Price(p1, "V", "000000002990") });

            Assert.Equal(0, DordeTorRun.Main(Settings(dir), "DALMERIO", "IMPORT-PRODUCTS"));

            using var uow = Hqr.UnitOfWork();
            var product = uow.Query<Products>().Single(p => p.Code == p1);
            Assert.Equal(("Shirt", p1, season, line, subfamily, sizeClass, uom, false),
                (product.Name, product.ExternalCode, product.SeasonId.Code, product.ProducerLineId.Code, product.ProductSubfamilyId.Code, product.SizeClassId.Code, product.UnitOfMeasureId.Code, product.IsPriceChangeRequired));
            Assert.Equal("Producer L", product.ProducerLineId.ProducerId.Name);
            Assert.Equal("-", product.ProductSubfamilyId.ProductFamilyId.Code);
            var style = Assert.Single(product.StylesCollection);
            Assert.Equal(($"{p1}|{color}|M", color, "Deep blue", "M", sizeClass), (style.Code, style.ColorId.Code, style.ColorId.Name, style.SizeId.Name, style.SizeId.SizeClassId.Code));
            Assert.Equal(bc1, Assert.Single(style.StyleBarcodesCollection).Barcode);
            Assert.Equal(19.90m, product.PriceListsDetailsCollection.Single(d => d.PriceListId.PriceListId == 1).Price);

            var unpriced = uow.Query<Products>().Single(p => p.Code == p2);
            Assert.True(unpriced.IsPriceChangeRequired);
            Assert.Equal(("000", bc2), (unpriced.StylesCollection[0].ColorId.Code, unpriced.StylesCollection[0].StyleBarcodesCollection[0].Barcode));
            Assert.False(uow.Query<Products>().Any(p => p.Code == p3));

            Assert.Empty(Directory.GetFiles(dir));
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
            File.WriteAllLines(Path.Combine(dir, "S2_PROBA.txt"), new[] { Line(PROBA, "100", p1, color, "M", Hqr.Unique("8")), Line(PROBA, "100", stranger, color, "M", Hqr.Unique("8")) });

            DordeTorRun.Main(Settings(dir), "DALMERIO", "IMPORT-PRODUCTS");

            using var uow = Hqr.UnitOfWork();
            Assert.False(uow.Query<Products>().Any(p => p.Code == p1));
            Assert.False(uow.Query<Seasons>().Any(s => s.Code == season));
            Assert.False(uow.Query<Colors>().Any(c => c.Code == color));
            Assert.Equal(5, Directory.GetFiles(dir).Length);
            Assert.False(Directory.Exists(Path.Combine(dir, "DONE")));
        }
    }
}
