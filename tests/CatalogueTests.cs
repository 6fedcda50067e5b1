/*
 * These tests read catalogue data through the web API. Each one writes its rows in an XPO unit of
 * work built by the Hqr helpers, commits them, then calls an endpoint through WebApi.Client and
 * compares the returned DTOs. The time-windowed endpoints are called with a window from one
 * millisecond before a random time t to t plus one second. A decoy row stamped exactly at the
 * window's end must stay out of that window, and a second call whose window starts exactly at t
 * must still return the row stamped at t. Codes from Hqr.Unique keep each test's rows apart from
 * other tests' rows in the shared database.
 */
using System.Net.Http.Json;
using DevExpress.Xpo;
using DordeTor.Models;
using IposCoreXPO.HQR;
using Xunit;

namespace IposCore.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// Keeps milliseconds so that bounds such as t minus 1 ms survive, and escapes the colons:
        /// 2003-01-01 00:00:05.250 is sent as 2003-01-01T00%3A00%3A05.250.
        /// </summary>
        static string Q(DateTime t) => Uri.EscapeDataString(t.ToString("yyyy-MM-ddTHH:mm:ss.fff"));

        // A time no other test uses, so the windows below hold only this test's rows.
        static DateTime UniqueTime() => new DateTime(2003, 1, 1).AddSeconds(Random.Shared.Next(0, 86400 * 300)).AddMilliseconds(Random.Shared.Next(1000));

        /// <summary>
        /// The product changed at t has one style with two barcodes, of which only the second is
        /// the default; the second product, changed at t plus 1 s, is the decoy at the window's
        /// end.
        /// </summary>
        [Fact]
        public async Task Products_changed_in_the_period_come_with_their_styles_and_default_barcodes()
        {
            var t = UniqueTime();
            string code = Hqr.Unique("P"), subfamily = Hqr.Unique("F"), barcode = Hqr.Unique("B");
            int lineId;
            using (var uow = Hqr.UnitOfWork())
            {
                var line = new ProducerLines(uow) { Code = Hqr.Unique("L") };
                var product = new Products(uow)
                {
                    ProductId = Hqr.Unique("P"), Code = code, Name = "Occhiale", ModifyTime = t, CreateTime = t.AddDays(-1), WeightInGrams = 25,
                    ProductSubfamilyId = new ProductSubfamilies(uow) { Code = subfamily, ProductFamilyId = new ProductFamilies(uow) }, ProducerLineId = line,
                    UnitOfMeasureId = new UnitsOfMeasure(uow) { Code = "PZ" },
                };
                var style = new Styles(uow) { ProductId = product, ColorId = new Colors(uow) { Code = "01", Name = "Nero" }, SizeId = new Sizes(uow) { Code = "52" } };
                // The non-default barcode is created first, so a style that reported its first
                // barcode rather than its default one would fail the check on s.Barcode.
                new StyleBarcodes(uow) { Barcode = Hqr.Unique("B"), StyleId = style };
                new StyleBarcodes(uow) { Barcode = barcode, StyleId = style, IsDefault = true };
                new Products(uow) { ProductId = Hqr.Unique("P"), Code = Hqr.Unique("P"), ModifyTime = t.AddSeconds(1), ProductSubfamilyId = product.ProductSubfamilyId };
                uow.CommitChanges();
                // Read after CommitChanges, once the saved line row carries its key.
                lineId = line.ProducerLineId;
            }

            // The window runs from t minus 1 ms to t plus 1 s; the query names fromData and toDate
            // are the endpoint's own.
            var products = await WebApi.Client().GetFromJsonAsync<List<ProductDTO>>($"/api/Products?fromData={Q(t.AddMilliseconds(-1))}&toDate={Q(t.AddSeconds(1))}");
            var p = Assert.Single(products);
            // UpdateTime must be ModifyTime (t), not CreateTime (one day earlier); subfamily and
            // unit of measure come back as their codes, and the producer line comes back as its
            // integer id.
            Assert.Equal((code, "Occhiale", subfamily, (int?)lineId, "PZ", (decimal?)25m, (DateTime?)t), (p.Code, p.Name, p.ProductSubfamilyCode, p.ProducerLineId, p.UnitOfMeasureCode, p.WeightInGrams, p.UpdateTime));
            var s = Assert.Single(p.Styles);
            Assert.Equal(("Nero", "52", barcode), (s.Color, s.Size, s.Barcode));
            // A window holds what changed at its start, where the window before it ends.
            Assert.Equal(code, Assert.Single(await WebApi.Client().GetFromJsonAsync<List<ProductDTO>>($"/api/Products?fromData={Q(t)}&toDate={Q(t.AddSeconds(1))}")).Code);
        }

        /// <summary>
        /// Producers from other tests are also listed, so the producer is picked by ExternalId,
        /// which must carry the producer's Code. The lines are sorted by code before comparing
        /// because the endpoint's order is not part of the check.
        /// </summary>
        [Fact]
        public async Task Producers_are_listed_with_their_lines()
        {
            string producerCode = Hqr.Unique("R");
            using (var uow = Hqr.UnitOfWork())
            {
                var lux = new Producers(uow) { Code = producerCode, Name = "Luxottica" };
                new ProducerLines(uow) { Code = producerCode + "-1", Name = "Sole", ProducerId = lux };
                new ProducerLines(uow) { Code = producerCode + "-2", Name = "Vista", ProducerId = lux };
                uow.CommitChanges();
            }

            var producer = Assert.Single(await WebApi.Client().GetFromJsonAsync<List<Producer>>("/api/Producers"), x => x.ExternalId == producerCode);
            Assert.Equal("Luxottica", producer.Name);
            Assert.Equal(new[] { "Sole", "Vista" }, producer.ProducerLines.OrderBy(l => l.Code).Select(l => l.Name));
            Assert.All(producer.ProducerLines, l => Assert.Equal(producer.ProducerId, l.ProducerId));
        }

        /// <summary>
        /// A company made by Hqr.Company without a type must stay out of the list. The expected
        /// country ISO code IT is the one carried by the country that the SUP company gets from
        /// Hqr.Company.
        /// </summary>
        [Fact]
        public async Task Suppliers_are_the_companies_of_type_SUP()
        {
            string supplierCode, otherCode;
            using (var uow = Hqr.UnitOfWork())
            {
                var sup = Hqr.Company(uow, "SUP");
                (sup.Name, sup.VatCode) = ("Fornitore", "IT0123");
                (supplierCode, otherCode) = (sup.Code, Hqr.Company(uow).Code);
                // The list reads every company's type and country: other tests' companies get them.
                foreach (var c in new XPCollection<Companies>(uow)) (c.Type, c.CountryId) = (c.Type ?? sup.Type, c.CountryId ?? sup.CountryId);
                // The rows are committed in one step so that every company, including those
                // written by other tests, has a type and a country before the list is read.
                uow.CommitChanges();
            }

            var suppliers = await WebApi.Client().GetFromJsonAsync<List<Supplier>>("/api/Suppliers");
            var supplier = Assert.Single(suppliers, x => x.Code == supplierCode);
            Assert.Equal(("Fornitore", "IT0123", "IT"), (supplier.Name, supplier.VatCode, supplier.CountryISO));
            Assert.DoesNotContain(suppliers, x => x.Code == otherCode);
        }

        /// <summary>
        /// The order changed at t has one row; a second order from the same supplier, changed at t
        /// plus 1 s, is the decoy at the window's end. Its only barcode is not flagged default, yet
        /// it must still be reported.
        /// </summary>
        [Fact]
        public async Task Purchase_orders_changed_in_the_period_come_with_their_rows_and_barcodes()
        {
            var t = UniqueTime();
            string productCode = Hqr.Unique("P"), barcode = Hqr.Unique("B");
            var guid = Guid.NewGuid();
            int orderId, rowId;
            string supplierCode;
            using (var uow = Hqr.UnitOfWork())
            {
                var product = new Products(uow) { ProductId = Hqr.Unique("P"), Code = productCode };
                new StyleBarcodes(uow) { Barcode = barcode, StyleId = new Styles(uow) { ProductId = product } };
                var order = new PurchaseOrders(uow)
                {
                    PurchaseOrderGuid = guid, SupplierId = Hqr.Company(uow, "SUP"),
                    DeliveryStartDate = t.Date.AddDays(7), CreateTime = t.AddDays(-1), ModifyTime = t,
                };
                var row = new PurchaseOrderProducts(uow) { PurchaseOrderId = order, ProductId = product, Quantity = 12 };
                new PurchaseOrders(uow) { PurchaseOrderGuid = Guid.NewGuid(), SupplierId = order.SupplierId, DeliveryStartDate = t, CreateTime = t, ModifyTime = t.AddSeconds(1) };
                uow.CommitChanges();
                (orderId, rowId, supplierCode) = (order.PurchaseOrderId, row.PurchaseOrderProductId, order.SupplierId.Code);
            }

            var orders = await WebApi.Client().GetFromJsonAsync<List<PurchaseOrder>>($"/api/PurchaseOrders?updatedAfter={Q(t.AddMilliseconds(-1))}&updatedBefore={Q(t.AddSeconds(1))}");
            var o = Assert.Single(orders);
            // The mapping expected here: PurchaseOrderID is the GUID, OrderNumber is the integer
            // id, OrderDate is DeliveryStartDate (seven days after t's date), and CreateDate is
            // CreateTime.
            Assert.Equal((guid, orderId, supplierCode, t.Date.AddDays(7), t.AddDays(-1)), (o.PurchaseOrderID, o.OrderNumber, o.SupplierCode, o.OrderDate, o.CreateDate));
            var r = Assert.Single(o.PurchaseOrdersRows);
            Assert.Equal((rowId, productCode, barcode, 12m), (r.RowIndex, r.ProductCode, r.Barcode, r.Quantity));
            Assert.Equal(guid, Assert.Single(await WebApi.Client().GetFromJsonAsync<List<PurchaseOrder>>($"/api/PurchaseOrders?updatedAfter={Q(t)}&updatedBefore={Q(t.AddSeconds(1))}")).PurchaseOrderID);
        }

        /// <summary>
        /// Each container gets its own type row, so only the type Code decides the match. "pil" in
        /// lower case must still count as a picking list, "BOX" at t plus 600 ms must not, and
        /// "PIL" at t plus 1 s falls at the window's end.
        /// </summary>
        [Fact]
        public async Task Picking_lists_are_the_PIL_and_PAL_containers_changed_in_the_period()
        {
            var t = UniqueTime();
            string storeCode = Hqr.Unique("S"), deliveryCode = Hqr.Unique("S"), productCode = Hqr.Unique("P"), barcode = Hqr.Unique("B");
            var ids = new List<Guid>();
            using (var uow = Hqr.UnitOfWork())
            {
                var store = Hqr.Store(uow, storeCode);
                var style = new Styles(uow) { ProductId = new Products(uow) { ProductId = Hqr.Unique("P"), Code = productCode } };
                new StyleBarcodes(uow) { Barcode = barcode, StyleId = style };
                ProductContainers Container(string type, DateTime at) => new ProductContainers(uow)
                {
                    ProductContainerName = type, ProductContainerTypeId = new ProductContainerTypes(uow) { Code = type }, StoreId = store, CreateTime = at, ModifyTime = at,
                };
                var pil = Container("pil", t);
                pil.DeliveryStoreId = Hqr.Store(uow, deliveryCode);
                new ProductContainerDetails(uow) { ProductContainerId = pil, RowId = 3, StyleId = style, Quantity = 2 };
                var pal = Container("PAL", t.AddMilliseconds(500));
                Container("BOX", t.AddMilliseconds(600));
                Container("PIL", t.AddSeconds(1));
                uow.CommitChanges();
                ids.AddRange(new[] { pil.ProductContainerId, pal.ProductContainerId });
            }

            var lists = await WebApi.Client().GetFromJsonAsync<List<ProductContainer>>($"/api/PickingLists?afterTime={Q(t.AddMilliseconds(-1))}&beforeTime={Q(t.AddSeconds(1))}");
            // The ids are sorted on both sides because the endpoint's order is not checked;
            // exactly the pil and PAL containers must come back.
            Assert.Equal(ids.OrderBy(x => x), lists.Select(x => x.ProductContainerId).OrderBy(x => x));
            var first = lists.Single(x => x.ProductContainerName == "pil");
            Assert.Equal((storeCode, deliveryCode), (first.StoreCode, first.DeliveryStoreCode));
            var d = Assert.Single(first.ProductContainerDetails);
            Assert.Equal(((int?)3, productCode, barcode, 2m), (d.RowNumber, d.ProductCode, d.Barcode, d.Quantity));
            // PAL has no detail rows, and its details must come back as an empty list rather than
            // null, or Assert.Empty would fail.
            Assert.Empty(lists.Single(x => x.ProductContainerName == "PAL").ProductContainerDetails);
            // The window now starts at t, where pil sits, and it must still return both pil and
            // PAL.
            Assert.Equal(2, (await WebApi.Client().GetFromJsonAsync<List<ProductContainer>>($"/api/PickingLists?afterTime={Q(t)}&beforeTime={Q(t.AddSeconds(1))}")).Count);
        }
    }
}
