/*
 * Turns stored orders into transfer objects and reports whether orders were delivered, with every
 * query going through the class's shared unitOfWork. ConvertOrderToOrderDTO is the single mapper:
 * it copies the order header, picks a delivery address, copies detail rows with their discounts,
 * adds the first order action as a payment, and turns the order's receipts into fulfillments (sign
 * 1) and refunds (sign -1). GetOrders and GetOrderById only select orders and pass each one to
 * that mapper. The two status methods skip the mapper and label an order DELIVERED when any
 * receipt references it, otherwise ORDERED.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DordeTor.Models;
using IposCoreXPO.HQR;

namespace DordeTor
{
    public partial class IOManager
    {
        /// <summary>
        /// Builds the whole DTO for one order, issuing extra queries for the order action and for
        /// the receipts, so one call costs several round trips. The order must have a creating
        /// contact, and the chosen address must have a country, because both are dereferenced
        /// without null checks.
        /// </summary>
        public OrderDTO ConvertOrderToOrderDTO(Orders order)
        {
            OrderDTO orderDTO = new OrderDTO();

            orderDTO.OrderId = order.OrderId;
            orderDTO.OrderNumber = order.OrderNumber;
            orderDTO.CreateStoreCode = order.CreateStoreId?.Code;
            orderDTO.DeliveryStoreCode = order.DeliveryStoreId?.Code;
            // OrderType and ActionType are fixed codes, the same for every order whatever its
            // data.
            orderDTO.OrderType = "ECM";
            orderDTO.Barcode = order.Barcode;
            orderDTO.GrossValueVatIncluded = order.GrossValueVatIncluded;
            orderDTO.DiscountValue = order.DiscountValue;
            orderDTO.NetValueVatIncluded = order.NetValueVatIncluded;
            orderDTO.CurrencyCode = order.CurrencyId?.CurrencyId;
            orderDTO.ActionType = "RVS";
            orderDTO.Notes = order.Notes;
            // The sale state is passed on as its underlying integer value.
            orderDTO.SaleState = (int)order.SaleState;
            orderDTO.InvoiceContactExternalId = order.CreateContactId.ExternalCode;
            orderDTO.InvoiceContactEmail = order.CreateContactId.Email;
            orderDTO.InvoiceContactId = order.CreateContactId.ContactId;
            orderDTO.CreateTime = order.CreateTime;
            orderDTO.ModifyTime = order.ModifyTime;
            // The detail list starts empty so the loop below can append to it, and an order with
            // no detail rows yields an empty list rather than null.
            orderDTO.OrderDetails = new List<OrderDetailDTO>();

            Contacts contact = order.CreateContactId;
            AlternativeAddresses alternativeAddress = order.AlternativeAddressId;

            // A stored alternative address wins over the contact's own address; without one the
            // delivery address is built from the creating contact.
            if (alternativeAddress != null)
            {
                orderDTO.DeliveryAddress = new DeliveryAddressDTO
                {
                    DeliveryAddressId = order.AlternativeAddressId.AlternativeAddressId,
                    ExternalId = alternativeAddress.Code,
                    Email = alternativeAddress.Email,
                    Name = alternativeAddress.Name,
                    DeliveryStoreCode = order.DeliveryStoreId?.Code,
                    PostalCode = alternativeAddress.PostalCode,
                    CountryCode = alternativeAddress.CountryId.CodeISO2,
                    RegionCode = alternativeAddress.RegionCode,
                    City = alternativeAddress.City,
                    StreetName = alternativeAddress.StreetName,
                    StreetNumber = alternativeAddress.StreetNumber,
                    ApartmentNumber = alternativeAddress.ApartmentNumber,
                    Phone = alternativeAddress.Tel,
                };
            }
            else
            {
                // In this branch DeliveryAddressId keeps its default value, which is how callers
                // can tell the address came from the contact. The name is joined with one space,
                // so a contact with first name Anna and last name Rossi gives "Anna Rossi", and a
                // null last name gives "Anna " with a trailing space. The phone comes from the
                // contact's mobile rather than from Tel.
                orderDTO.DeliveryAddress = new DeliveryAddressDTO
                {
                    DeliveryAddressId = default,
                    ExternalId = contact.ExternalCode,
                    Email = contact.Email,
                    Name = contact.FirstName + " " + contact.LastName,
                    DeliveryStoreCode = order.DeliveryStoreId?.Code,
                    PostalCode = contact.PostalCode,
                    CountryCode = contact.CountryId.CodeISO2,
                    RegionCode = contact.RegionCode,
                    City = contact.City,
                    StreetName = contact.StreetName,
                    StreetNumber = contact.StreetNumber,
                    ApartmentNumber = contact.ApartmentNumber,
                    Phone = contact.Mobile,
                };
            }

            // Each stored detail row becomes one OrderDetailDTO, kept in the collection's order.
            foreach (var detail in order.OrderDetailsCollection)
            {
                // A row counts as a gift card only when its RowType is exactly "GFT". VatValue
                // multiplies the stored rate directly, with no division by 100, so rate 0.22 and
                // net 122 give 26.84.
                var orderDetailDTO = new OrderDetailDTO
                {

                    Barcode = detail.Barcode,
                    GrossUnitValueVatIncluded = detail.GrossUnitValueVatIncluded,
                    NetRowValueVatIncluded = detail.NetRowValueVatIncluded,
                    HasGiftCard = detail.RowType == "GFT",
                    RowNumber = detail.OrderDetailRowNumber,
                    Notes = detail.Notes,
                    ProductCode = detail.StyleId.ProductId.Code,
                    ProductName = detail.StyleId.ProductId.Name,
                    Quantity = detail.OrderedQuantity,
                    StyleId = detail.StyleId.StyleId,
                    StyleCode = detail.StyleId.Code,
                    RowDiscountValue = detail.DiscountValue,
                    RowType = detail.RowType,
                    VatCode = detail.VatId?.Code,
                    VatRate = detail.VatRate,
                    VatValue = detail.VatRate * detail.NetRowValueVatIncluded,
                    OrderDetailDiscounts = new List<OrderDetailDiscountsDTO>()
                };

                // Discount causes are optional here; a discount without a cause gets a null code.
                foreach (var discount in detail.OrderDetailDiscountsCollection)
                {
                    var orderDetailDiscountDTO = new OrderDetailDiscountsDTO
                    {
                        DiscountValue = discount.DiscountValue,
                        DiscountCauseCode = discount.DiscountCauseId?.Code,
                    };
                    orderDetailDTO.OrderDetailDiscounts.Add(orderDetailDiscountDTO);
                }

                orderDTO.OrderDetails.Add(orderDetailDTO);
            }

        // Only the first order action found for the order becomes the payment entry. Any further
        // actions for the same order are not reported, and an order without actions has no payment.
        var orderAction =  unitOfWork.Query<OrderActions>().Where(x => x.OrderId.OrderId == order.OrderId).FirstOrDefault();

            // With no matching action the payment list is left as it came from the DTO.
            if (orderAction != null)
            {
                var paymentDTO = new PaymentDTO
                {
                    Amount = (decimal)orderAction.Amount,
                    PaymentTypeCode = orderAction.PaymentTypeCode
                };
                orderDTO.OrderPayments.Add(paymentDTO);
            }

            orderDTO.FulfillmentsDto = new List<FulfillmentDto>();
            // Only receipts with TransactionSign 1 count as fulfillments. A receipt with any other
            // sign appears in neither this list nor the refund list.
            var fulfillmentReceipts = unitOfWork.Query<Receipts>().Where(x => x.OrderId == order.OrderId && x.TransactionSign == 1).ToList();

            foreach (var receipt in fulfillmentReceipts)
            {
                // The fulfillment Id is the receipt's Notes text, not its ReceiptId as in refunds.
                var fulfillment = new FulfillmentDto
                {
                    CreateTime = receipt.CreateTime,
                    Id = receipt.Notes,
                    FulfillementOrderDetails = new List<OrderDetailDTO>(),
                };

                // Only movements with positive quantity are listed, so zero-quantity rows are
                // dropped and negative rows are left to the refund section.
                var movements = receipt.MovementsCollection.Where(x => x.Quantity > 0).ToList();
                foreach (var movement in movements)
                {
                    // Movements store the VAT rate as a percentage, so it is divided by 100. For
                    // example, rate 22 gives VatRate 0.22, and with net 100 VatValue is 22. Unlike
                    // order rows, VatId and DiscountCauseId are dereferenced directly here, so
                    // each movement needs a VAT entry and each movement discount a cause.
                    var orderDetailFulfillmentDTO = new OrderDetailDTO
                    {
                        Barcode = movement.Barcode,
                        GrossUnitValueVatIncluded = movement.GrossUnitValueVatIncluded,
                        NetRowValueVatIncluded = movement.NetRowValueVatIncluded,
                        RowNumber = movement.ReceiptRowIndex,
                        Notes = movement.Notes,
                        ProductCode = movement.StyleId.ProductId.Code,
                        ProductName = movement.StyleId.ProductId.Name,
                        Quantity = movement.Quantity,
                        StyleId = movement.StyleId.StyleId,
                        StyleCode = movement.StyleId.Code,
                        RowDiscountValue = movement.RowDiscountValue,
                        VatCode = movement.VatId.Code,
                        VatRate = (decimal)movement.VatRate / 100,
                        VatValue = ((decimal)movement.VatRate / 100) * movement.NetRowValueVatIncluded,
                        OrderDetailDiscounts = new List<OrderDetailDiscountsDTO>()
                    };

                    // The row is added before its discounts are filled. The list holds the same
                    // object, so the discounts added below still show up in it.
                    fulfillment.FulfillementOrderDetails.Add(orderDetailFulfillmentDTO);

                    foreach (var discount in movement.MovementDiscountsCollection)
                    {
                        var orderDetailDiscountDTO = new OrderDetailDiscountsDTO
                        {
                            DiscountValue = discount.DiscountValue,
                            DiscountCauseCode = discount.DiscountCauseId.Code,
                        };
                        orderDetailFulfillmentDTO.OrderDetailDiscounts.Add(orderDetailDiscountDTO);
                    }


                }

                orderDTO.FulfillmentsDto.Add(fulfillment);
            }

            orderDTO.RefundsDto = new List<RefundsDTO>();
            // Receipts with TransactionSign -1 are treated as refunds and identified by their
            // ReceiptId in text form.
            var refundReceipts = unitOfWork.Query<Receipts>().Where(x => x.OrderId == order.OrderId && x.TransactionSign == -1).ToList();

            foreach (var receipt in refundReceipts)
            {
                var refundOrder = new RefundsDTO
                {
                    CreateTime = receipt.CreateTime,
                    Id = receipt.ReceiptId.ToString(),
                    RefundOrderDetails = new List<OrderDetailDTO>(),
                };

                // Only negative-quantity movements are kept, and Quantity is copied with its minus
                // sign, so a return of two items reads -2.
                var movements = receipt.MovementsCollection.Where(x => x.Quantity < 0).ToList();
                foreach (var movement in movements)
                {
                    var orderDetailRefundDTO = new OrderDetailDTO()
                    {
                        Barcode = movement.Barcode,
                        GrossUnitValueVatIncluded = movement.GrossUnitValueVatIncluded,
                        NetRowValueVatIncluded = movement.NetRowValueVatIncluded,
                        RowNumber = movement.ReceiptRowIndex,
                        Notes = movement.Notes,
                        ProductCode = movement.StyleId.ProductId.Code,
                        ProductName = movement.StyleId.ProductId.Name,
                        Quantity = movement.Quantity,
                        StyleId = movement.StyleId.StyleId,
                        StyleCode = movement.StyleId.Code,
                        RowDiscountValue = movement.RowDiscountValue,
                        VatCode = movement.VatId.Code,
                        VatRate = (decimal)movement.VatRate / 100,
                        VatValue = ((decimal)movement.VatRate / 100) * movement.NetRowValueVatIncluded,
                        OrderDetailDiscounts = new List<OrderDetailDiscountsDTO>()
                    };

                    refundOrder.RefundOrderDetails.Add(orderDetailRefundDTO);

                    foreach (var discount in movement.MovementDiscountsCollection)
                    {
                        var orderDetailDiscountDTO = new OrderDetailDiscountsDTO
                        {
                            DiscountValue = discount.DiscountValue,
                            DiscountCauseCode = discount.DiscountCauseId.Code,
                        };
                        orderDetailRefundDTO.OrderDetailDiscounts.Add(orderDetailDiscountDTO);
                    }


                }

                orderDTO.RefundsDto.Add(refundOrder);
            }

            return orderDTO;
        }


        /// <summary>
        /// Both period bounds are inclusive here, as in GetOrderStatuses.
        /// </summary>
        public List<OrderDTO> GetOrders(DateTime fromDate, DateTime toDate, string storeCode = null)
        {
            // The query is deferred: it runs only when the foreach below enumerates it, so the
            // optional store filter can still be added first.
            var orders = unitOfWork.Query<Orders>().Where(x => x.ModifyTime >= fromDate && x.ModifyTime <= toDate);
            // A null store code means orders from every store; otherwise only orders created by
            // that store are kept.
            if (storeCode != null)
            {
                orders = orders.Where(x => x.CreateStoreId.Code == storeCode);
            }

            var ordersDTO = new List<OrderDTO>();
            // Each order is fully converted, so the cost grows with the number of orders times the
            // queries made per conversion.
            foreach (var order in orders)
            {
                ordersDTO.Add(ConvertOrderToOrderDTO(order));
            }

            return ordersDTO;
        }

        /// <summary>
        /// The order is looked up by its primary id. When no order matches, null is returned.
        /// </summary>
        public OrderDTO GetOrderById(Guid id)
        {
            // When several orders match, only the first one returned by the query is used.
            var order = unitOfWork.Query<Orders>().Where(x => x.OrderId == id).FirstOrDefault();

            return order == null ? null : ConvertOrderToOrderDTO(order);
        }

        /// <summary>
        /// Reports each order in the period as DELIVERED or ORDERED, keyed by its external code.
        /// Both period bounds are inclusive.
        /// </summary>
        public List<OrderStatus> GetOrderStatuses(DateTime fromDate, DateTime toDate, string storeCode)
        {
            // The query shares the class's unitOfWork, so it sees the same session as the other
            // methods.
            var query = new XPQuery<Orders>(unitOfWork);
           var ordersStatuses = new List<OrderStatus>();
            List<Orders> orders;

            // A null store code leaves out the store condition; otherwise the created-store code
            // must match as well. ToList runs the query at once.
            if (storeCode == null)
            {
                 orders = query.Where(x => x.ModifyTime >= fromDate && x.ModifyTime <= toDate).ToList();
            }
            else
            {
                 orders = query.Where(x => x.ModifyTime >= fromDate && x.ModifyTime <= toDate && x.CreateStoreId.Code == storeCode).ToList();
            }


            foreach (Orders order in orders)
            {
                var orderStatus = new OrderStatus();
                // One receipt query runs per order, and receipts of any sign count. An order with
                // only a refund receipt is therefore still reported as DELIVERED.
                var receipts = new XPQuery<Receipts>(unitOfWork).Where(r => r.OrderId == order.OrderId).ToList();

                // The external code is read from a second lookup of the same order by OrderId
                // through a criteria string.
                var externalCode = unitOfWork.FindObject<Orders>(CriteriaOperator.Parse("OrderId= ?",order.OrderId)).ExternalCode;
                if (receipts.Count > 0)
                {
                        orderStatus.ExternalCode = externalCode;
                        orderStatus.Status = "DELIVERED";
                }
                else
                {
                    orderStatus.ExternalCode = externalCode;
                    orderStatus.Status = "ORDERED";
                }
                ordersStatuses.Add(orderStatus);
            }

            return ordersStatuses;
        }


        /// <summary>
        /// Returns a list because several orders may share one external code; an unknown code gives
        /// an empty list. Each order gets the same DELIVERED or ORDERED rule as in
        /// GetOrderStatuses.
        /// </summary>
        public List<OrderStatus> GetOrderStatusByExternalCode(string externalCode)
        {
            var query = new XPQuery<Orders>(unitOfWork);
            var ordersStatuses = new List<OrderStatus>();
            var orders = query.Where(o => o.ExternalCode == externalCode).ToList();


            foreach (Orders order in orders)
            {
                var orderStatus = new OrderStatus();
                // Any receipt referencing the order, whatever its sign, marks it DELIVERED.
                var receipts = new XPQuery<Receipts>(unitOfWork).Where(r => r.OrderId == order.OrderId).ToList();

                if (receipts.Count > 0)
                {
                    orderStatus.ExternalCode = order.ExternalCode;
                    orderStatus.Status = "DELIVERED";
                }
                else
                {
                    orderStatus.ExternalCode = order.ExternalCode;
                    orderStatus.Status = "ORDERED";
                }
                ordersStatuses.Add(orderStatus);
            }

            return ordersStatuses;
        }
    }
}
