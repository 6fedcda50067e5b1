/*
 * Tests of the delivery-document endpoint, which takes one document at a time. NewRows commits a
 * source store, a destination store, a style under a barcode and a cause, with both stores'
 * companies in one country that rates the product's VAT at 22. Document builds the request body
 * with one detail row, and Saved reads back the documents stored under an external code. The first
 * test checks the saved header, its detail and the two opposite stock movements. The second checks
 * that rejected or repeated documents are still answered with OK but are not stored again.
 */
using System.Net;
using System.Net.Http.Json;
using DevExpress.Xpo;
using DordeTor.Models;
using Xunit;
using HQR = IposCoreXPO.HQR;

namespace IposCore.Tests
{
    public class DeliveryDocumentsTests
    {
        /// <summary>A warehouse and a store of another company in one country with a 22% VAT, a product of that VAT with a style under a barcode, a cause.</summary>
        static (HQR.Stores warehouse, HQR.Stores store, HQR.Styles style, string barcode, HQR.Causes cause) NewRows(bool sourceIsWarehouse = true)
        {
            // The rows are committed here and the unit of work is disposed on return, so callers
            // use only the keys and codes of the returned objects.
            using var uow = Hqr.UnitOfWork();
            // The store, product, style, barcode and EUR currency come from the entrance tests'
            // helper, which commits them.
            var (store, style, barcode) = EntranceGoodsTests.NewStoreAndStyle(uow);
            var country = new HQR.Countries(uow) { CodeISO2 = "IT" };
            var vat = new HQR.Vats(uow) { Code = Hqr.Unique("V") };
            // This country-VAT row is where the 22 comes from: a net unit value of 10 becomes 10 ×
            // 1.22 = 12.20 in the saved detail and movements.
            new HQR.CountryVats(uow) { Code = Hqr.Unique("CV"), VatId = vat, CountryId = country, Rate = 22 };
            // With sourceIsWarehouse false this store is not a warehouse, which the second test
            // uses as a source that must be rejected.
            var warehouse = new HQR.Stores(uow) { Code = Hqr.Unique("W"), IsWarehouse = sourceIsWarehouse, OpenDate = new DateTime(2020, 1, 1),
                CompanyId = Hqr.Company(uow, "STO", country) };
            uow.CommitChanges();
            // The store from NewStoreAndStyle belonged to a company in a country of its own; it is
            // moved to a company in the country that carries the 22% rate.
            store.CompanyId = Hqr.Company(uow, "STO", country);
            // Giving the product this VAT is what lets the country's rate apply to the style's
            // price.
            style.ProductId.VatId = vat;
            var cause = new HQR.Causes(uow) { ExternalCode = Hqr.Unique("CA") };
            uow.CommitChanges();
            return (warehouse, store, style, barcode, cause);
        }

        /// <summary>
        /// DocumentNumber is sent as text, while the saved number is compared with the int 4711.
        /// The single detail has quantity 3, net 10 and gross 12.5.
        /// </summary>
        static DeliveryDocument Document(string source, string destination, string barcode, string cause, string number = "4711") => new()
        {
            ExternalId = Hqr.Unique("DD"), DocumentNumber = number, DocumentDate = new DateTime(2024, 2, 3, 8, 0, 0), SourceStoreCode = source,
            DestinationStoreCode = destination, CauseExternalId = cause, PackageCount = 2, Notes = "two boxes",
            DeliveryDocumentDetails = new() { new DeliveryDocumentDetail { ExternalId = Guid.NewGuid(), RowNumber = 1, Barcode = barcode,
                Quantity = 3, NetUnitValueVatExcluded = 10m, GrossUnitValueVatExcluded = 12.5m } }
        };

        /// <summary>
        /// An empty list means the service stored nothing under that external code.
        /// </summary>
        static List<HQR.DeliveryDocuments> Saved(UnitOfWork uow, string externalId) =>
            uow.Query<HQR.DeliveryDocuments>().Where(d => d.ExternalCode == externalId).ToList();

        [Fact]
        public async Task A_delivery_document_is_saved_with_its_details_and_certified()
        {
            var (warehouse, store, style, barcode, cause) = NewRows();
            var document = Document(warehouse.Code, store.Code, barcode, cause.ExternalCode);

            var response = await WebApi.Client().PostAsJsonAsync("/api/DeliveryDocuments", document);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var uow = Hqr.UnitOfWork();
            var saved = Assert.Single(Saved(uow, document.ExternalId));
            // The document date is kept as the certify time, the source store becomes StoreId and
            // the destination becomes DestinationStoreId.
            Assert.Equal((4711, document.DocumentDate, warehouse.StoreId, store.StoreId, cause.CauseId, 2, "two boxes"),
                (saved.DocumentNumber, saved.CertifyTime, saved.StoreId.StoreId, saved.DestinationStoreId.StoreId, saved.CauseId.CauseId, saved.PackageCount, saved.Notes));
            var detail = Assert.Single(saved.DeliveryDocumentDetailsCollection);
            // The detail's key is the detail ExternalId that was sent, and its row id is the row
            // number. Quantity 3 fills both quantities, gross 12.5 is kept as sent, and Price is
            // 10 × 1.22 = 12.20.
            Assert.Equal((document.DeliveryDocumentDetails[0].ExternalId, 1, style.StyleId, 3m, 3m, 12.5m, 12.20m),
                (detail.DeliveryDocumentDetailsId, detail.RowId, detail.StyleId.StyleId, detail.Quantity, detail.WorkRevealedQuantity, detail.GrossUnitValueVatExcluded, detail.Price));
            var movements = uow.Query<HQR.Movements>().Where(m => m.DeliveryDocumentDetailsId == detail).ToList();
            // OrderBy on Quantity < 0 puts false first, so the warehouse's +3 comes before the
            // store's −3.
            Assert.Equal(new[] { (warehouse.StoreId, 3m), (store.StoreId, -3m) },
                movements.OrderBy(m => m.Quantity < 0).Select(m => (m.StoreId.StoreId, m.Quantity)));
            Assert.All(movements, m => Assert.Equal((cause.CauseId, style.StyleId, 12.20m), (m.CauseId.CauseId, m.StyleId.StyleId, m.NetUnitValueVatIncluded)));
        }

        [Fact]
        public async Task A_delivery_document_is_skipped_when_a_store_is_unknown_the_source_is_no_warehouse_or_it_was_received_before()
        {
            var (warehouse, store, _, barcode, cause) = NewRows();
            // The second set of rows gives a source store that is not a warehouse, together with a
            // barcode of its own.
            var (shop, _, _, shopBarcode, _) = NewRows(sourceIsWarehouse: false);
            var client = WebApi.Client();
            var first = Document(warehouse.Code, store.Code, barcode, cause.ExternalCode);
            await client.PostAsJsonAsync("/api/DeliveryDocuments", first);
            // This document reuses the first one's external id with number 4712. It must be
            // skipped, so the stored number stays 4711.
            var again = Document(warehouse.Code, store.Code, barcode, cause.ExternalCode, number: "4712");
            again.ExternalId = first.ExternalId;
            // Without an external id, a document is known by its stores and number.
            var unnamed = Document(warehouse.Code, store.Code, barcode, cause.ExternalCode, number: "4713");
            // This document has the same stores and number as the one above; once both ids are
            // null, only one of the pair may be stored.
            var unnamedAgain = Document(warehouse.Code, store.Code, barcode, cause.ExternalCode, number: "4713");
            unnamed.ExternalId = unnamedAgain.ExternalId = null;
            // One document has an unknown source, one a source that is not a warehouse, and one an
            // unknown destination.
            var rejected = new[] {
                Document("NOWHERE", store.Code, barcode, cause.ExternalCode),
                Document(shop.Code, store.Code, shopBarcode, cause.ExternalCode),
                Document(warehouse.Code, "NOWHERE", barcode, cause.ExternalCode) };

            // Each post is answered with OK, including the ones that are skipped, so a skip shows
            // only in the database.
            foreach (var document in rejected.Append(again).Append(unnamed).Append(unnamedAgain))
                Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/DeliveryDocuments", document)).StatusCode);

            var uow = Hqr.UnitOfWork();
            // Each rejected document has its own unique external id, so an empty result shows that
            // nothing was stored.
            Assert.All(rejected, d => Assert.Empty(Saved(uow, d.ExternalId)));
            Assert.Equal(4711, Assert.Single(Saved(uow, first.ExternalId)).DocumentNumber);
            // With no external code to look up, the two unnamed documents are found by source
            // store and number, and only one is stored.
            Assert.Single(uow.Query<HQR.DeliveryDocuments>().Where(d => d.StoreId.StoreId == warehouse.StoreId && d.DocumentNumber == 4713).ToList());
        }
    }
}
