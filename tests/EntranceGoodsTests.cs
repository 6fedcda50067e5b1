/*
 * Tests of the entrance-goods endpoint, which takes an array of entrances. NewStoreAndStyle
 * commits the store, style and barcode that the goods jobs read, and the delivery-document tests
 * use it too. Entrance builds an entrance with one row and a certify time three hours after its
 * date, and Entrances reads back a store's entrances ordered by entrance number. The tests check
 * how an entrance is created and then updated when sent again, how a row with an unknown barcode
 * is saved, and that entrances are matched on store, document date and document number.
 */
using System.Net;
using System.Net.Http.Json;
using DevExpress.Xpo;
using DordeTor.Models;
using Xunit;
using HQR = IposCoreXPO.HQR;

namespace IposCore.Tests
{
    public class EntranceGoodsTests
    {
        /// <summary>A store of a company in Italy, and a product with one style under a barcode, as the goods jobs read them.</summary>
        internal static (HQR.Stores store, HQR.Styles style, string barcode) NewStoreAndStyle(UnitOfWork uow)
        {
            var store = Hqr.Store(uow);
            var product = new HQR.Products(uow) { ProductId = Hqr.Unique("P"), Code = Hqr.Unique("PC"), Name = "Occhiale", CreateTime = DateTime.Now };
            var style = new HQR.Styles(uow) { Code = Hqr.Unique("ST"), ProductId = product };
            string barcode = Hqr.Unique("80");
            // The barcode is enabled and default, and it is what a row's Barcode is looked up by
            // to find the style.
            new HQR.StyleBarcodes(uow) { Barcode = barcode, StyleId = style, IsEnabled = true, IsDefault = true };
            // The currency is keyed by "EUR", so it is created only when no earlier run has made
            // it; saved rows expect EUR as their order currency.
            if (uow.GetObjectByKey<HQR.Currencies>("EUR") == null) new HQR.Currencies(uow) { CurrencyId = "EUR" };
            uow.CommitChanges();
            return (store, style, barcode);
        }

        /// <summary>
        /// Each entrance carries a single row at RowIndex 1; the certify time is date + 3 hours,
        /// which the first test reads back.
        /// </summary>
        static EntranceGoods Entrance(HQR.Stores store, string number, DateTime date, string entranceNumber, string barcode, decimal quantity) => new()
        {
            StoreId = store.StoreId, StoreCode = store.Code, DocumentNumber = number, DocumentDate = date, EntranceNumber = entranceNumber,
            CertifyTime = date.AddHours(3),
            EntranceGoodsOrderDetails = new() { new EntranceGoodsOrderDetail { RowIndex = 1, Barcode = barcode, ArrivedQuantity = quantity } }
        };

        /// <summary>
        /// A new unit of work each time reads what the service has committed so far. Ordering by
        /// entrance number lets tests compare whole sequences.
        /// </summary>
        static List<HQR.EntranceGoods> Entrances(int storeId)
        {
            var uow = Hqr.UnitOfWork();
            return uow.Query<HQR.EntranceGoods>().Where(e => e.StoreId.StoreId == storeId).OrderBy(e => e.EntranceNumber).ToList();
        }

        [Fact]
        public async Task An_entrance_from_a_supplier_is_created_with_its_rows_then_updated_when_sent_again()
        {
            HQR.Stores store; HQR.Styles style; string barcode;
            // Only the keys, codes and barcode are used after this unit of work is disposed.
            using (var uow = Hqr.UnitOfWork()) (store, style, barcode) = NewStoreAndStyle(uow);
            var date = new DateTime(2024, 3, 4);
            var client = WebApi.Client();

            var response = await client.PostAsJsonAsync("/api/EntranceGoods", new[] { Entrance(store, "F-17", date, "E1", barcode, 6) });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var entrance = Assert.Single(Entrances(store.StoreId));
            Assert.Equal(("F-17", date, "E1", date.AddHours(3)), (entrance.DocumentNumber, entrance.DocumentDate, entrance.EntranceNumber, entrance.CertifyTime));
            var row = Assert.Single(entrance.EntranceGoodsOrderDetailsCollection);
            // RowIndex 1 is saved as RowNumber 1, and the 6 that arrived fills both the document
            // and revealed quantities.
            Assert.Equal((1, style.StyleId, 6m, 6m, "EUR"), (row.RowNumber, row.StyleId.StyleId, row.DocumentQuantity, row.RevealedQuantity, row.OrderCurrencyId.CurrencyId));
            // Each row is also given a purchase-order style row with the same style and quantity.
            Assert.Equal((style.StyleId, 6m), (row.PurchaseOrderStyleId.StyleId.StyleId, row.PurchaseOrderStyleId.Quantity));

            // The same store, document number and date are sent with entrance number E2 and
            // quantity 7. The test expects the existing entrance to be updated, not a second one
            // to be added.
            response = await client.PostAsJsonAsync("/api/EntranceGoods", new[] { Entrance(store, "F-17", date, "E2", barcode, 7) });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            entrance = Assert.Single(Entrances(store.StoreId));
            Assert.Equal("E2", entrance.EntranceNumber);
            // The row sent again updates the stored one.
            var resent = Assert.Single(entrance.EntranceGoodsOrderDetailsCollection);
            // The row keeps its detail id and takes the new quantity of 7.
            Assert.Equal((row.EntranceGoodsOrderDetailId, 7m), (resent.EntranceGoodsOrderDetailId, resent.DocumentQuantity));
        }

        [Fact]
        public async Task A_row_whose_barcode_matches_no_style_is_saved_without_style()
        {
            HQR.Stores store; string barcode;
            using (var uow = Hqr.UnitOfWork()) (store, _, barcode) = NewStoreAndStyle(uow);
            var entrance = Entrance(store, "F-18", new DateTime(2024, 3, 4), "E1", barcode, 2);
            // The second row's barcode is unique and has no style behind it.
            entrance.EntranceGoodsOrderDetails.Add(new EntranceGoodsOrderDetail { RowIndex = 2, Barcode = Hqr.Unique("89"), ArrivedQuantity = 1 });

            var response = await WebApi.Client().PostAsJsonAsync("/api/EntranceGoods", new[] { entrance });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var rows = Assert.Single(Entrances(store.StoreId)).EntranceGoodsOrderDetailsCollection.OrderBy(r => r.RowNumber).ToList();
            // Row 1 found a style and row 2 did not, yet both still get a purchase-order style row
            // with their quantities 2 and 1.
            Assert.Equal(new[] { (1, true, 2m), (2, false, 1m) }, rows.Select(r => (r.RowNumber, r.StyleId != null, r.PurchaseOrderStyleId.Quantity)));
            Assert.Null(rows[1].PurchaseOrderStyleId.StyleId);
            Assert.Equal("EUR", rows[1].OrderCurrencyId.CurrencyId);
        }

        [Fact]
        public async Task An_entrance_is_matched_on_store_date_and_number()
        {
            HQR.Stores store, other; string barcode;
            // A second store is made to show that the store is part of the match.
            using (var uow = Hqr.UnitOfWork()) { (store, _, barcode) = NewStoreAndStyle(uow); (other, _, _) = NewStoreAndStyle(uow); }
            var date = new DateTime(2024, 3, 4);
            var client = WebApi.Client();
            await client.PostAsJsonAsync("/api/EntranceGoods", new[] { Entrance(store, "F-1", date, "A", barcode, 1) });

            // B differs from A only by date, C only by number, and D only by store, so each must
            // become a new entrance.
            await client.PostAsJsonAsync("/api/EntranceGoods", new[] {
                Entrance(store, "F-1", date.AddDays(1), "B", barcode, 1),
                Entrance(store, "F-2", date, "C", barcode, 1),
                Entrance(other, "F-1", date, "D", barcode, 1) });
            Assert.Equal(new[] { "A", "B", "C" }, Entrances(store.StoreId).Select(e => e.EntranceNumber));
            Assert.Equal("D", Assert.Single(Entrances(other.StoreId)).EntranceNumber);

            // Same store, number and date as C, so C is updated in place to C2 while A and B stay.
            await client.PostAsJsonAsync("/api/EntranceGoods", new[] { Entrance(store, "F-2", date, "C2", barcode, 1) });
            Assert.Equal(new[] { "A", "B", "C2" }, Entrances(store.StoreId).Select(e => e.EntranceNumber));
        }
    }
}
