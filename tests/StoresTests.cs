using System.Net;
using System.Net.Http.Json;
using IposCoreWebApi.Controllers;
using IposCoreXPO.HQR;
using Xunit;

namespace IposCore.Tests
{
    public class StoresTests
    {
        [Fact]
        public async Task Stores_are_listed_read_by_id_and_missing_ones_are_404()
        {
            int storeId;
            string code = Hqr.Unique("S");
            using (var uow = Hqr.UnitOfWork())
            {
                var store = Hqr.Store(uow, code);
                store.Name = "Via Roma";
                uow.CommitChanges();
                storeId = store.StoreId;
            }
            var client = WebApi.Client();

            var all = await client.GetFromJsonAsync<List<StoreDTO>>("/api/Stores");
            Assert.Contains(all, s => s.StoreId == storeId && s.Code == code && s.CountryCodeISO3 == "ITA");
            var one = await client.GetFromJsonAsync<StoreDTO>($"/api/Stores/{storeId}");
            Assert.Equal("Via Roma", one.Name);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/Stores/999999")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await WebApi.Client(signedIn: false).GetAsync("/api/Stores")).StatusCode);
        }
    }
}
