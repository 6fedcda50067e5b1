using System.Net;
using System.Net.Http.Json;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DordeTor.Models;
using Xunit;
using HQR = IposCoreXPO.HQR;

namespace IposCore.Tests
{
    public class OrdersTests
    {
        /// <summary>The rows an order refers to: store, contact, product, VAT, payment types, discount cause, and the sale (3), refund (11) and reservation (111) causes.</summary>
        record Rows(string Store, string Email, string Barcode, int StyleId, string VatCode, string PosPayment, string DiscountCause);

        static Rows NewRows()
        {
            using var uow = Hqr.UnitOfWork();
            uow.ExecuteQuery("INSERT IGNORE INTO Causes (CauseId) VALUES (3), (11), (111)", new QueryParameterCollection(), Array.Empty<string>());
            var (store, style, barcode) = EntranceGoodsTests.NewStoreAndStyle(uow);
            var country = new HQR.Countries(uow) { CodeISO2 = "IT" };
            store.CompanyId = new HQR.Companies(uow) { Code = Hqr.Unique("C"), CountryId = country };
            string vatCode = Hqr.Unique("V");
            var vat = new HQR.CountryVats(uow) { Code = vatCode, VatId = new HQR.Vats(uow) { Code = vatCode }, CountryId = country, Rate = 22 };
            var contact = new HQR.Contacts(uow) { Email = Hqr.Unique("c") + "@mail.test", FirstName = "Ada", CountryId = country, CreateTime = DateTime.Now };
            var pos = new HQR.PosPaymentTypes(uow) { Code = Hqr.Unique("PP") };
            new HQR.PaymentTypes(uow) { Code = pos.Code };
            var cause = new HQR.DiscountCauses(uow) { Code = Hqr.Unique("DC") };
            if (uow.FindObject<HQR.SecuritySystemUser>(DevExpress.Data.Filtering.CriteriaOperator.Parse("UserName = 'Admin'")) == null)
                new HQR.SecuritySystemUser(uow) { UserName = "Admin" };
            uow.CommitChanges();
            return new Rows(store.Code, contact.Email, barcode, style.StyleId, vat.Code, pos.Code, cause.Code);
        }

        static int number = new Random().Next(1, 1_000_000);

        /// <summary>Row 1: 2 x 25.00 less 5.00; one shipped with its 5.00 discount, the other reserved; paid 45.00.</summary>
        static OrderDTO Order(Rows rows, DateTime created) => new()
        {
            OrderNumber = ++number, ExternalId = Hqr.Unique("X"), CreateStoreCode = rows.Store, InvoiceContactEmail = rows.Email, CreateTime = created,
            GrossValueVatIncluded = 50, DiscountValue = 5, NetValueVatIncluded = 45, CurrencyCode = "EUR",
            OrderDetails = new() { Row(rows, 2, 5, 45) },
            OrderPayments = new() { new PaymentDTO { PaymentTypeCode = rows.PosPayment, Amount = 45 } },
            FulfillmentsDto = new() { new FulfillmentDto { Id = "SHIP-1", CreateTime = created.AddDays(1), FulfillementOrderDetails = new() { Row(rows, 1, 5, 20) } } },
        };

        static OrderDetailDTO Row(Rows rows, decimal quantity, decimal discount, decimal net) => new()
        {
            RowNumber = 1, Barcode = rows.Barcode, ProductName = "Occhiale", Quantity = quantity, GrossUnitValueVatIncluded = 25, RowDiscountValue = discount,
            NetRowValueVatIncluded = net, VatCode = rows.VatCode, VatRate = 0.22m,
            OrderDetailDiscounts = new() { new OrderDetailDiscountsDTO { DiscountCauseCode = rows.DiscountCause, DiscountValue = discount } }
        };

        [Fact]
        public async Task An_order_is_saved_as_order_and_receipt_and_read_back_with_its_statuses()
        {
            var rows = NewRows();
            var created = new DateTime(2024, 6, 1, 10, 30, 0);
            var order = Order(rows, created);
            var client = WebApi.Client();
            var from = DateTime.Now.AddMinutes(-1);

            var response = await client.PostAsJsonAsync("/api/Orders/SaveOrder", order);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var saved = await response.Content.ReadFromJsonAsync<OrderDTO>();
            Assert.NotEqual(Guid.Empty, saved.OrderId);

            var uow = Hqr.UnitOfWork();
            var receipt = Assert.Single(uow.Query<HQR.Receipts>().Where(r => r.OrderId == saved.OrderId));
            Assert.Equal((order.OrderNumber, 1, 20m, "SHIP-1", created.AddDays(1)), (receipt.ReceiptFiscalNumber, receipt.TransactionSign, receipt.TotalAmount, receipt.Notes, receipt.CreateTime));
            var sale = Assert.Single(receipt.MovementsCollection);
            Assert.Equal((3, rows.StyleId, 1m, 20m, 5m), (sale.CauseId.CauseId, sale.StyleId.StyleId, sale.Quantity, sale.NetUnitValueVatIncluded, sale.RowDiscountValue));
            Assert.Equal((rows.DiscountCause, 5m), (Assert.Single(sale.MovementDiscountsCollection).DiscountCauseId.Code, sale.MovementDiscountsCollection[0].DiscountValue));
            Assert.Equal((rows.PosPayment, 20m), (Assert.Single(receipt.ReceiptPaymentsCollection).PosPaymentTypeId.Code, receipt.ReceiptPaymentsCollection[0].Amount));
            var reservation = Assert.Single(uow.Query<HQR.Movements>().Where(m => m.StoreId.Code == rows.Store && m.CauseId.CauseId == 111));
            Assert.Equal((rows.StyleId, 1m, order.OrderNumber.ToString()), (reservation.StyleId.StyleId, reservation.Quantity, reservation.Notes));

            var to = DateTime.Now.AddMinutes(1);
            var read = Assert.Single(await client.GetFromJsonAsync<List<OrderDTO>>($"/api/Orders/GetOrder?fromTime={from:s}&toTime={to:s}&storeCode={rows.Store}"));
            Assert.Equal((saved.OrderId, order.OrderNumber, 45m, rows.Email), (read.OrderId, read.OrderNumber, read.NetValueVatIncluded, read.InvoiceContactEmail));
            var detail = Assert.Single(read.OrderDetails);
            Assert.Equal((rows.StyleId, 2m, 45m, rows.VatCode, 5m), (detail.StyleId, detail.Quantity, detail.NetRowValueVatIncluded, detail.VatCode, Assert.Single(detail.OrderDetailDiscounts).DiscountValue));
            Assert.Equal((rows.PosPayment, 45m), (Assert.Single(read.OrderPayments).PaymentTypeCode, read.OrderPayments[0].Amount));
            Assert.Equal(("SHIP-1", 1m), (Assert.Single(read.FulfillmentsDto).Id, Assert.Single(read.FulfillmentsDto[0].FulfillementOrderDetails).Quantity));

            foreach (var url in new[] { $"/api/Orders/GetOrderStatusByTimeStamp?fromTime={from:s}&toTime={to:s}&storeCode={rows.Store}",
                $"/api/OrdersStatus/GetByTimeStamp?fromTime={from:s}&toTime={to:s}&storeCode={rows.Store}",
                $"/api/Orders/GetOrderStatusByExternalCode?externalCode={order.ExternalId}", $"/api/OrdersStatus/GetByExternalCode?externalCode={order.ExternalId}" })
            {
                var status = Assert.Single(await client.GetFromJsonAsync<List<OrderStatus>>(url));
                Assert.Equal((order.ExternalId, "DELIVERED"), (status.ExternalCode, status.Status));
            }
        }
    }
}
