using System.Net.Http.Json;
using DordeTor.Models;
using IposCoreXPO.HQR;
using Xunit;

namespace IposCore.Tests
{
    public class StockAndPricesTests
    {
        /// <summary>
        /// Milliseconds are kept so the one-second windows below are exact, and the result is
        /// escaped because colons and dots go into a query string.
        /// </summary>
        static string Q(DateTime t) => Uri.EscapeDataString(t.ToString("yyyy-MM-ddTHH:mm:ss.fff"));

        // A time of this year no other test uses, so the windows below hold only this test's rows.
        static DateTime UniqueTimeThisYear() => new DateTime(DateTime.Now.Year, 1, 1).AddSeconds(Random.Shared.Next(3600, 86400 * 25)).AddMilliseconds(Random.Shared.Next(1000));

        [Fact]
        public async Task Stock_by_barcode_sums_each_store_by_the_cause_groups_signs_and_by_time_reads_the_view()
        {
            string barcode = Hqr.Unique("B"), code1 = Hqr.Unique("S"), code2 = Hqr.Unique("S");
            var t = UniqueTimeThisYear();
            using (var uow = Hqr.UnitOfWork())
            {
                var product = new Products(uow) { ProductId = Hqr.Unique("P"), Code = Hqr.Unique("P") };
                var style = new Styles(uow) { ProductId = product };
                new StyleBarcodes(uow) { Barcode = barcode, StyleId = style, IsDefault = true };
                // The cause group's sign decides whether a movement adds to or takes from
                // available stock.
                var load = new Causes(uow) { CauseGroupId = new CauseGroups(uow) { AvailableStockSign = 1 } };
                var sale = new Causes(uow) { CauseGroupId = new CauseGroups(uow) { AvailableStockSign = -1 } };
                var store1 = Hqr.Store(uow, code1);
                var store2 = Hqr.Store(uow, code2);
                // Every movement shares the style and barcode, so each store's stock is the signed
                // sum of its own movements only.
                void Move(Stores store, Causes cause, decimal quantity, DateTime at) => new Movements(uow)
                {
                    StoreId = store, CauseId = cause, StyleId = style, Barcode = barcode, Quantity = quantity, CSO = 'S',
                    Year = (short)DateTime.Now.Year, MovementTime = at, SystemTime = at,
                };
                // Store1 gets +10 then -3, giving 7; store2 gets +5.
                Move(store1, load, 10, t);
                // One second later, so the by-time row must report this later movement as its
                // ModifyTime.
                Move(store1, sale, 3, t.AddSeconds(1));
                Move(store2, load, 5, t);
                uow.CommitChanges();
            }
            var client = WebApi.Client();

            var one = await client.GetFromJsonAsync<List<Stock>>($"/api/Stock/GetByBarcode?barcode={barcode}&storeCode={code1}");
            Assert.Equal((code1, 7, barcode), (one[0].StoreCode, Assert.Single(one).AvailableQuantity, one[0].Barcode));
            Assert.Equal(5, Assert.Single(await client.GetFromJsonAsync<List<Stock>>($"/api/Stock/GetByBarcode?barcode={barcode}&storeCode={code2}")).AvailableQuantity);

            // The window from t to t+2s holds both of store1's movements, so the view's row
            // carries the sum 7 and the latest time t+1s.
            var byTime = await client.GetFromJsonAsync<List<Stock>>($"/api/Stock/GetByTimeStamp?storeCode={code1}&fromDate={Q(t)}&toDate={Q(t.AddSeconds(2))}");
            var row = Assert.Single(byTime);
            Assert.Equal((code1, 7, barcode, t.AddSeconds(1)), (row.StoreCode, row.AvailableQuantity, row.Barcode, row.ModifyTime));
            Assert.Equal(5, Assert.Single(await client.GetFromJsonAsync<List<Stock>>($"/api/Stock/GetByTimeStamp?storeCode={code2}&fromDate={Q(t)}&toDate={Q(t.AddSeconds(2))}")).AvailableQuantity);
            // A window starting after the last movement returns nothing, so rows are selected by
            // movement time, not current stock.
            Assert.Empty(await client.GetFromJsonAsync<List<Stock>>($"/api/Stock/GetByTimeStamp?storeCode={code1}&fromDate={Q(t.AddSeconds(2))}&toDate={Q(t.AddSeconds(3))}"));
        }

        [Fact]
        public async Task Prices_changed_between_after_and_before_time_give_each_stores_net_price()
        {
            string storeCode = Hqr.Unique("S"), productCode = Hqr.Unique("P");
            // Taken from the database clock so it compares with the stamps the database writes.
            var before = await Now();
            Stores store;
            using (var uow = Hqr.UnitOfWork())
            {
                var priceList = new PriceLists(uow) { Code = Hqr.Unique("L") };
                store = Hqr.Store(uow, storeCode);
                // The store's list is valid from a day before to a day after, so it is active at
                // query time.
                new B2CPriceLists(uow) { StoreId = store, PriceListId = priceList, StartDate = before.AddDays(-1), EndDate = before.AddDays(1) };
                // A price of 50 with a 0.2 discount gives a net price of 40.
                new PriceListsDetails(uow) { PriceListId = priceList, ProductId = new Products(uow) { ProductId = Hqr.Unique("P"), Code = productCode }, Price = 50m, Discount = 0.2m };
                uow.CommitChanges();
            }
            // The extra millisecond keeps a stamp equal to this reading inside the window.
            var after = (await Now()).AddMilliseconds(1);
            var client = WebApi.Client();

            var prices = await client.GetFromJsonAsync<List<PriceOut>>($"/api/Prices?afterTime={Q(before)}&beforeTime={Q(after)}&storeCode={storeCode}");
            var price = Assert.Single(prices);
            Assert.Equal((storeCode, productCode, 40m), (price.StoreCode, price.ProductCode, price.Price));
            Assert.InRange(price.ModifyTime, before, after);
            // Nothing changed after the commit, so the later window is empty.
            Assert.Empty(await client.GetFromJsonAsync<List<PriceOut>>($"/api/Prices?afterTime={Q(after)}&beforeTime={Q(after.AddMinutes(1))}&storeCode={storeCode}"));
            // The id in place of the code matches no store, so the filter is on the store code.
            Assert.Empty(await client.GetFromJsonAsync<List<PriceOut>>($"/api/Prices?afterTime={Q(before)}&beforeTime={Q(after)}&storeCode={store.StoreId}"));
        }

        // The database's clock, which stamps PriceListsDetails.ModifyTime.
        static async Task<DateTime> Now()
        {
            using var uow = Hqr.UnitOfWork();
            // NOW(3) keeps milliseconds, matching the precision Q sends.
            var now = (DateTime)uow.ExecuteQuery("SELECT NOW(3)", new DevExpress.Xpo.DB.QueryParameterCollection(), Array.Empty<string>()).ResultSet[0].Rows[0].Values[0];
            // The pause keeps rows written after this call stamped later than the returned time.
            await Task.Delay(5);
            return now;
        }
    }
}
