using System.Net;
using System.Net.Http.Json;
using System.Text;
using DevExpress.Xpo;
using DordeTor.Models;
using IposCoreXPO.HQR;
using Xunit;

namespace IposCore.Tests
{
    public class StoreVisitorsTests
    {
        static string NewStore()
        {
            using var uow = Hqr.UnitOfWork();
            return EntranceGoodsTests.NewStoreAndStyle(uow).store.Code;
        }

        static List<StoreVisitors> Visitors(string storeCode)
        {
            using var uow = Hqr.UnitOfWork();
            // Ordered by slot time so the rows can be compared with an ordered list.
            return uow.Query<StoreVisitors>().Where(v => v.StoreId.Code == storeCode).OrderBy(v => v.Date).ToList();
        }

        [Fact]
        public async Task Json_slots_are_saved_anonymously_and_a_slot_sent_again_overwrites_its_counts()
        {
            string code = NewStore();
            var nine = new DateTime(2024, 5, 6, 9, 0, 0);
            // The visitor endpoints are called without signing in.
            var client = WebApi.Client(signedIn: false);
            var slots = new[] {
                new StoreVisitorTimeSlot { StoreCode = code, VisitorDate = nine, CountIn = 12, CountOut = 10 },
                new StoreVisitorTimeSlot { StoreCode = code, VisitorDate = nine.AddHours(1), CountIn = 7, CountOut = 5 } };
            // The route's name contains a space, sent escaped as %20.
            var response = await client.PostAsJsonAsync("/api/StoreVisitors/Save%20StoreVisitors", slots);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Sending the 9:00 slot again replaces its counts of 12 and 10 with 15 and 14, and
            // leaves the 10:00 slot as it was.
            response = await client.PostAsJsonAsync("/api/StoreVisitors/Save%20StoreVisitors",
                new[] { new StoreVisitorTimeSlot { StoreCode = code, VisitorDate = nine, CountIn = 15, CountOut = 14 } });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var rows = Visitors(code);
            Assert.Equal(new[] { (nine, (short)15, (short)14), (nine.AddHours(1), (short)7, (short)5) },
                rows.Select(r => (r.Date, r.CountIn, r.CountOut)));
        }

        [Fact]
        public async Task A_Brickstream_report_is_saved_as_one_slot_summing_its_intervals()
        {
            string code = NewStore();
            // SiteId carries the store code the report is saved under.
            string xml = $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <Metrics SiteId="{code}" Sitename="Via Roma" DeviceId="1" Devicename="door" DivisionId="1">
                  <Properties />
                  <ReportData>
                    <Report Date="2024-05-07">
                      <Object>
                        <Count StartTime="10:15:00" Enters="4" Exits="3" />
                        <Count StartTime="10:30:00" Enters="6" Exits="2" />
                      </Object>
                    </Report>
                  </ReportData>
                </Metrics>
                """;
            var response = await WebApi.Client(signedIn: false).PostAsync("/api/BrickstreamVisitors", new StringContent(xml, Encoding.UTF8, "application/xml"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var row = Assert.Single(Visitors(code));
            // The two intervals are summed into one slot at the first start time: enters 4 + 6 =
            // 10, exits 3 + 2 = 5.
            Assert.Equal((new DateTime(2024, 5, 7, 10, 15, 0), (short)10, (short)5), (row.Date, row.CountIn, row.CountOut));
        }
    }
}
