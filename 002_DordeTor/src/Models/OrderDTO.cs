/*
 * Carries a whole order: identity and type, creating and delivery store codes, invoice contact,
 * delivery address, totals and currency, lists of rows, refunds, fulfillments and payments, and
 * flags for what a point of sale may change on it.
 */
using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class OrderDTO
    {
        public Guid OrderId { get; set; }
        public string ExternalId { get; set; }
        public int OrderNumber { get; set; }
        public string Barcode { get; set; }
        public string OrderType { get; set; }
        public string CreateStoreCode { get; set; }
        public string DeliveryStoreCode { get; set; }
        public string ActionType { get; set; }
        public Guid? InvoiceContactId { get; set; }
        public string InvoiceContactEmail { get; set; }
        public string InvoiceContactExternalId { get; set; }
        public DeliveryAddressDTO DeliveryAddress { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? ModifyTime { get; set; }
        public string Notes { get; set; }
        public decimal? GrossValueVatIncluded { get; set; }
        public decimal? DiscountValue { get; set; }
        public decimal? NetValueVatIncluded { get; set; }
        public string CurrencyCode { get; set; }
        public List<OrderDetailDTO> OrderDetails { get; set; }
        /// <summary>
        /// The constructor creates OrderDetails and OrderPayments, but RefundsDto and
        /// FulfillmentsDto start null, so they must be checked before iterating.
        /// </summary>
        public List<RefundsDTO> RefundsDto { get; set; }
        public List<FulfillmentDto> FulfillmentsDto { get; set; }
        public List<PaymentDTO> OrderPayments { get; set; }

        /// <summary>
        /// These flags are nullable, so an unset permission reads null rather than false.
        /// </summary>
        public bool? PosAllowAddProducts { get; set; }
        public bool? PosAllowModifyContact { get; set; }
        public bool? PosAllowApplyPromotions { get; set; }
        public bool? PosAllowChangePrices { get; set; }
        public bool? PosAllowGenerateReservation { get; set; }
        public string TrackingNumber { get; set; }
        public int SaleState { get; set; }
        /// <summary>
        /// Null when no voucher generator applies.
        /// </summary>
        public int? VouhcerGeneratorId { get; set; }

        /// <summary>
        /// Starts both lists empty so rows and payments can be added at once without a null check.
        /// </summary>
        public OrderDTO()
        {
            OrderDetails = new List<OrderDetailDTO>();
            OrderPayments = new List<PaymentDTO>();
        }
    }
}
