/*
 * Exercises the Orders Web API end to end against the HQR database. NewRows commits the reference
 * rows an order needs, and Order and Row build a one-row order whose amounts agree with each
 * other. Each test posts that order to SaveOrder, then checks the receipts and movements written
 * to the database, and reads the order and its statuses back through the GET endpoints. The theory
 * breaks one field at a time and expects either a 400 with a given message and nothing saved, or a
 * normal save. The static number counter is shared by every order built here, so orders within one
 * run get distinct numbers.
 */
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

        /// <summary>
        /// Commits in a single unit of work everything one order refers to. Codes for the VAT,
        /// contact, payment types and discount cause come from Hqr.Unique, so calling this once per
        /// test adds fresh rows that do not clash with earlier calls. The contact and the VAT take
        /// the country of the store's company, which is the country the order is placed in.
        /// </summary>
        static Rows NewRows()
        {
            using var uow = Hqr.UnitOfWork();
            // INSERT IGNORE lets every call make sure these cause ids exist without failing on
            // rows that an earlier call already added.
            uow.ExecuteQuery("INSERT IGNORE INTO Causes (CauseId) VALUES (3), (11), (111)", new QueryParameterCollection(), Array.Empty<string>());
            var (store, style, barcode) = EntranceGoodsTests.NewStoreAndStyle(uow);
            var country = store.CompanyId.CountryId;
            string vatCode = Hqr.Unique("V");
            var vat = new HQR.CountryVats(uow) { Code = vatCode, VatId = new HQR.Vats(uow) { Code = vatCode }, CountryId = country, Rate = 22 };
            var contact = new HQR.Contacts(uow) { Email = Hqr.Unique("c") + "@mail.test", FirstName = "Ada", CountryId = country, CreateTime = DateTime.Now };
            // The POS payment type and the payment type get the same code, so the one
            // PaymentTypeCode in the order names both of them.
            var pos = new HQR.PosPaymentTypes(uow) { Code = Hqr.Unique("PP") };
            new HQR.PaymentTypes(uow) { Code = pos.Code };
            var cause = new HQR.DiscountCauses(uow) { Code = Hqr.Unique("DC") };
            // The Admin user is created only when no user with that name exists yet, so repeated
            // calls add no duplicate.
            if (uow.FindObject<HQR.SecuritySystemUser>(DevExpress.Data.Filtering.CriteriaOperator.Parse("UserName = 'Admin'")) == null)
                new HQR.SecuritySystemUser(uow) { UserName = "Admin" };
            uow.CommitChanges();
            // Only codes and ids are returned, because the unit of work is disposed when this
            // method ends; the tests read the rows back through their own units of work.
            return new Rows(store.Code, contact.Email, barcode, style.StyleId, vat.Code, pos.Code, cause.Code);
        }

        /// <summary>
        /// Starts at a random value from 1 to 999,999 and is raised by ++number for every order, so
        /// order numbers from an earlier run against the same database are unlikely to repeat.
        /// </summary>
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

        /// <summary>
        /// Gross is 25.00 a unit and RowNumber is always 1. The single discount entry equals the
        /// row discount, so the sum check holds. For example, Row(rows, 2, 5, 45) is 2 x 25 - 5 =
        /// 45, and the shipped Row(rows, 1, 5, 20) is 1 x 25 - 5 = 20.
        /// </summary>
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
            // The read-back window spans the current time rather than the order's 2024 CreateTime,
            // so the GET endpoints are expected to find the order by when it was saved.
            var from = DateTime.Now.AddMinutes(-1);

            var response = await client.PostAsJsonAsync("/api/Orders/SaveOrder", order);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var saved = await response.Content.ReadFromJsonAsync<OrderDTO>();
            Assert.NotEqual(Guid.Empty, saved.OrderId);

            var uow = Hqr.UnitOfWork();
            var receipt = Assert.Single(uow.Query<HQR.Receipts>().Where(r => r.OrderId == saved.OrderId));
            // The receipt comes from the one shipment. Its fiscal number is the order number, its
            // sign is 1, its total of 20 is the shipped row's net value, its Notes hold the
            // fulfillment id, and its time is the fulfillment's time, one day after the order.
            Assert.Equal((order.OrderNumber, 1, 20m, "SHIP-1", created.AddDays(1)), (receipt.ReceiptFiscalNumber, receipt.TransactionSign, receipt.TotalAmount, receipt.Notes, receipt.CreateTime));
            var sale = Assert.Single(receipt.MovementsCollection);
            // The sale movement (cause 3) is for the single shipped unit: a net unit value of 20
            // with the row's 5.00 discount, which is copied into one movement discount.
            Assert.Equal((3, rows.StyleId, 1m, 20m, 5m), (sale.CauseId.CauseId, sale.StyleId.StyleId, sale.Quantity, sale.NetUnitValueVatIncluded, sale.RowDiscountValue));
            Assert.Equal((rows.DiscountCause, 5m), (Assert.Single(sale.MovementDiscountsCollection).DiscountCauseId.Code, sale.MovementDiscountsCollection[0].DiscountValue));
            Assert.Equal((rows.PosPayment, 20m), (Assert.Single(receipt.ReceiptPaymentsCollection).PosPaymentTypeId.Code, receipt.ReceiptPaymentsCollection[0].Amount));
            // Two units were ordered and one was shipped, so one reservation movement (cause 111)
            // of quantity 1 is expected. Its Notes carry the order number as text. The store is
            // new to this test, so no other reservation matches.
            var reservation = Assert.Single(uow.Query<HQR.Movements>().Where(m => m.StoreId.Code == rows.Store && m.CauseId.CauseId == 111));
            Assert.Equal((rows.StyleId, 1m, order.OrderNumber.ToString()), (reservation.StyleId.StyleId, reservation.Quantity, reservation.Notes));

            var to = DateTime.Now.AddMinutes(1);
            // The order reads back with its ordered quantities (2 units, 45.00), not with the
            // shipped ones; the shipped row appears only under its fulfillment.
            var read = Assert.Single(await client.GetFromJsonAsync<List<OrderDTO>>($"/api/Orders/GetOrder?fromTime={from:s}&toTime={to:s}&storeCode={rows.Store}"));
            Assert.Equal((saved.OrderId, order.OrderNumber, 45m, rows.Email), (read.OrderId, read.OrderNumber, read.NetValueVatIncluded, read.InvoiceContactEmail));
            var detail = Assert.Single(read.OrderDetails);
            Assert.Equal((rows.StyleId, 2m, 45m, rows.VatCode, 5m), (detail.StyleId, detail.Quantity, detail.NetRowValueVatIncluded, detail.VatCode, Assert.Single(detail.OrderDetailDiscounts).DiscountValue));
            Assert.Equal((rows.PosPayment, 45m), (Assert.Single(read.OrderPayments).PaymentTypeCode, read.OrderPayments[0].Amount));
            var shipped = Assert.Single(Assert.Single(read.FulfillmentsDto).FulfillementOrderDetails);
            Assert.Equal(("SHIP-1", 1m, 20m), (read.FulfillmentsDto[0].Id, shipped.Quantity, shipped.NetRowValueVatIncluded));

            // Two controllers each expose a by-time and a by-external-code lookup. All four are
            // expected to return exactly one status for this order, DELIVERED.
            foreach (var url in new[] { $"/api/Orders/GetOrderStatusByTimeStamp?fromTime={from:s}&toTime={to:s}&storeCode={rows.Store}",
                $"/api/OrdersStatus/GetByTimeStamp?fromTime={from:s}&toTime={to:s}&storeCode={rows.Store}",
                $"/api/Orders/GetOrderStatusByExternalCode?externalCode={order.ExternalId}", $"/api/OrdersStatus/GetByExternalCode?externalCode={order.ExternalId}" })
            {
                var status = Assert.Single(await client.GetFromJsonAsync<List<OrderStatus>>(url));
                Assert.Equal((order.ExternalId, "DELIVERED"), (status.ExternalCode, status.Status));
            }
        }

        /// <summary>
        /// NewRows runs once, on first use, and every case of the theory reuses its rows; each case
        /// still gets its own order number and ExternalId from Order.
        /// </summary>
        static readonly Lazy<Rows> shared = new(NewRows);

        /// <summary>
        /// Each case names the fault to inject and a fragment of the expected error text. A null
        /// error means the variant must be accepted and saved exactly once.
        /// </summary>
        [Theory]
        [InlineData("store", "Orders.CreateStoreCode NOWHERE not found in IPOS!")]
        [InlineData("contact", "Invoice Contact is required.")]
        [InlineData("barcode", "OrderDetails.Barcode: 'NOWHERE' not found in IPOS!")]
        [InlineData("vatCode", "OrderDetail.VatCode: 'NOWHERE' not found in IPOS in CountryVats")]
        [InlineData("vatRate", "OrderDetail.VatRate: '19.00' not found in IPOS in CountryVats")]
        [InlineData("currency", "Orders.CurrencyCode: 'XYZ' not found in IPOS")]
        [InlineData("payment", "Payment code: 'NOWHERE' not found!")]
        [InlineData("payments", "Orders.OrderPayments can't contain more than one Payment!")]
        [InlineData("paid", "Orders.OrderPayments value must be equal with the value of the order!")]
        [InlineData("rowValue", "must be equal with orderDetailDto.NetRowValueVatIncluded")]
        [InlineData("discounts", "OrderDetail.RowDiscountValue must be equal with sum(orderDetail.OrderDetailDiscounts")]
        [InlineData("discountCause", "detailDiscount.DiscountCauseCode: 'NOWHERE' not found in IPOS!")]
        [InlineData("vatRateFound", null)]
        [InlineData("noPayments", null)]
        [InlineData("nullPayments", null)]
        [InlineData("noDiscountList", null)]
        [InlineData("refundUnshipped", null)]
        public async Task An_order_failing_a_check_is_refused_with_its_error_and_nothing_is_saved(string fault, string error)
        {
            var order = Order(shared.Value, new DateTime(2024, 6, 2));
            // Most faults go on the shipped row. This is a separate Row instance from
            // OrderDetails[0], so the ordered row stays valid.
            var row = order.FulfillmentsDto[0].FulfillementOrderDetails[0];
            switch (fault)
            {
                case "store": order.CreateStoreCode = "NOWHERE"; break;
                case "contact": order.InvoiceContactEmail = null; break;
                case "barcode": row.Barcode = "NOWHERE"; break;
                case "vatCode": row.VatCode = "NOWHERE"; break;
                // With no VAT code, the rate is matched against CountryVats. The 0.19 rate appears
                // as '19.00' in the message, while the vatRateFound case keeps 0.22, which matches
                // the 22 rate that NewRows created, and is accepted.
                case "vatRate": row.VatCode = null; row.VatRate = 0.19m; break;
                case "vatRateFound": row.VatCode = null; break;
                case "currency": order.CurrencyCode = "XYZ"; break;
                case "payment": order.OrderPayments[0].PaymentTypeCode = "NOWHERE"; break;
                // The added payment has no amount; the check on the payment count must fail first.
                case "payments": order.OrderPayments.Add(new PaymentDTO { PaymentTypeCode = shared.Value.PosPayment }); break;
                // 44.99 is 0.01 short of the order's 45.00 net value.
                case "paid": order.OrderPayments[0].Amount = 44.99m; break;
                // 19.99 differs from 1 x 25.00 - 5.00 = 20.00 on the shipped row.
                case "rowValue": row.NetRowValueVatIncluded = 19.99m; break;
                // The discount list now sums to 4 while RowDiscountValue stays 5.
                case "discounts": row.OrderDetailDiscounts[0].DiscountValue = 4; break;
                case "discountCause": row.OrderDetailDiscounts[0].DiscountCauseCode = "NOWHERE"; break;
                case "noPayments": order.OrderPayments.Clear(); break;
                case "nullPayments": order.OrderPayments = null; break;
                case "noDiscountList": row.OrderDetailDiscounts = null; break;
                // A refund of a row that has no fulfillment, with FulfillmentsDto set to null, is
                // expected to be accepted.
                case "refundUnshipped": order.RefundsDto = new() { new RefundsDTO { Id = "REF-1", RefundOrderDetails = new() { row } } }; order.FulfillmentsDto = null; break;
            }

            var response = await WebApi.Client().PostAsJsonAsync("/api/Orders/SaveOrder", order);

            // The query runs whatever the response was, so a refused order is shown to leave no
            // order row behind.
            var saved = Hqr.UnitOfWork().Query<HQR.Orders>().Where(o => o.ExternalCode == order.ExternalId).ToList();
            if (error == null)
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Single(saved);
                return;
            }
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // Contains is used because the message is only a fragment of the response body.
            Assert.Contains(error, await response.Content.ReadAsStringAsync());
            Assert.Empty(saved);
        }

        [Fact]
        public async Task A_discount_over_12_percent_halves_the_points_and_orders_without_action_or_shipment_id_are_read_back()
        {
            // The test combines two checks: a 10.00 discount on a 50.00 gross (20%, over 12%), and
            // an order saved directly in the database with no payments and no fulfillment, which
            // GetOrder must also return.
            var rows = NewRows();
            var uow = Hqr.UnitOfWork();
            var contact = uow.Query<HQR.Contacts>().Single(c => c.Email == rows.Email);
            // An enabled fidelity card for the contact is what lets the saved receipt gain points.
            new HQR.FidelityCards(uow) { ContactId = contact, CardBarcode = Hqr.Unique("29"), ActivationTime = DateTime.Now, IsEnabled = true };
            // This order is written straight to HQR and has no payments. Its CreateTime is now, so
            // it falls inside the read-back window beside the posted one.
            new HQR.Orders(uow) { OrderNumber = ++number, CreateStoreId = uow.Query<HQR.Stores>().Single(s => s.Code == rows.Store), CreateContactId = contact, CreateTime = DateTime.Now };
            uow.CommitChanges();
            var order = Order(rows, new DateTime(2024, 6, 4));
            // The ordered row becomes 2 x 25 - 10 = 40. The order totals, the payment and a null
            // shipment id are set on the next line to match, while the fulfillment row is still 1
            // x 25 - 5 = 20.
            order.OrderDetails[0] = Row(rows, 2, 10, 40);
            (order.DiscountValue, order.NetValueVatIncluded, order.OrderPayments[0].Amount, order.FulfillmentsDto[0].Id) = (10, 40, 40, null);
            var client = WebApi.Client();
            var from = DateTime.Now.AddMinutes(-1);
            var response = await client.PostAsJsonAsync("/api/Orders/SaveOrder", order);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var orderId = (await response.Content.ReadFromJsonAsync<OrderDTO>()).OrderId;

            var receipt = Assert.Single(Hqr.UnitOfWork().Query<HQR.Receipts>().Where(r => r.OrderId == orderId));
            // The receipt covers only the 20.00 shipped row and is expected to gain 10 points.
            Assert.Equal((20m, 10), (receipt.TotalAmount, receipt.GainedPoints));
            var read = await client.GetFromJsonAsync<List<OrderDTO>>($"/api/Orders/GetOrder?fromTime={from:s}&toTime={DateTime.Now.AddMinutes(1):s}&storeCode={rows.Store}");
            // The store is new to this test, so exactly the two orders made here fall in the
            // window.
            Assert.Equal(2, read.Count);
            Assert.Null(Assert.Single(read.Single(o => o.OrderId == orderId).FulfillmentsDto).Id);
            // The directly saved order reads back with an empty payment list rather than failing
            // the read.
            Assert.Empty(read.Single(o => o.OrderId != orderId).OrderPayments);
        }

        [Fact]
        public async Task An_order_sent_again_adds_receipts_for_new_shipments_and_refunds_only_and_reserves_what_is_still_open()
        {
            var rows = NewRows();
            var created = new DateTime(2024, 6, 3, 9, 0, 0);
            var order = Order(rows, created);
            // A second row of 1 x 25 - 3 = 22. The same object is added to the ordered rows, to
            // SHIP-1 and, later, to the refund.
            var second = Row(rows, 1, 3, 22);
            second.RowNumber = 2;
            second.OrderDetailDiscounts[0].DiscountValue = 3;
            order.OrderDetails.Add(second);
            // Both rows ship in SHIP-1. The totals on the next line are gross 50 + 25 = 75,
            // discount 5 + 3 = 8, and net and payment 45 + 22 = 67.
            order.FulfillmentsDto[0].FulfillementOrderDetails.Add(second);
            (order.GrossValueVatIncluded, order.DiscountValue, order.NetValueVatIncluded, order.OrderPayments[0].Amount) = (75, 8, 67, 67);
            var client = WebApi.Client();
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Orders/SaveOrder", order)).StatusCode);

            // The same order is sent again with SHIP-1 unchanged, plus SHIP-2 for the second unit
            // of row 1.
            order.FulfillmentsDto.Add(new FulfillmentDto { Id = "SHIP-2", CreateTime = created.AddDays(2), FulfillementOrderDetails = new() { Row(rows, 1, 5, 20) } });
            // The refund returns row 2, which SHIP-1 had already shipped.
            order.RefundsDto = new() { new RefundsDTO { Id = "REF-1", CreateTime = created.AddDays(3), RefundOrderDetails = new() { second } } };
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Orders/SaveOrder", order)).StatusCode);

            var uow = Hqr.UnitOfWork();
            var orderId = Assert.Single(uow.Query<HQR.Orders>().Where(o => o.ExternalCode == order.ExternalId)).OrderId;
            var receipts = uow.Query<HQR.Receipts>().Where(r => r.OrderId == orderId).OrderBy(r => r.CreateTime).ToList();
            // SHIP-1 is not booked twice. Its receipt is 20 + 22 = 42, SHIP-2 adds 20, and REF-1
            // has sign -1 with a total of 22.
            Assert.Equal(new[] { ("SHIP-1", 1, 42m), ("SHIP-2", 1, 20m), ("REF-1", -1, 22m) }, receipts.Select(r => (r.Notes, r.TransactionSign, r.TotalAmount)));
            // The SHIP-1 receipt keeps one movement per order row, in row order, each with its own
            // discount: 5 for row 1 and 3 for row 2.
            Assert.Equal(new[] { (1, 5m), (2, 3m) }, receipts[0].MovementsCollection.OrderBy(m => m.ReceiptRowIndex)
                .Select(m => (m.ReceiptRowIndex, Assert.Single(m.MovementDiscountsCollection).DiscountValue)));
            var refund = Assert.Single(receipts[2].MovementsCollection);
            // The refund is booked with cause 11 and a negative quantity.
            Assert.Equal((11, -1m), (refund.CauseId.CauseId, refund.Quantity));
            // Both units of row 1 and the one unit of row 2 are shipped, so nothing remains
            // reserved for this store.
            Assert.Empty(uow.Query<HQR.Movements>().Where(m => m.StoreId.Code == rows.Store && m.CauseId.CauseId == 111));
        }
    }
}
