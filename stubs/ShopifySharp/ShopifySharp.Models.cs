// Replacement of ShopifySharp written for this project: see ShopifyService.cs.
using System;
using System.Collections.Generic;

namespace ShopifySharp
{
    /// <summary>
    /// These models keep only some of the properties of ShopifySharp's (its Customer also has tags,
    /// for one), and they take their JSON names from the snake_case naming in ShopifyService.cs,
    /// not from attributes on each property.
    /// </summary>
    public class Customer
    {
        public long? Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Note { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
        public Address DefaultAddress { get; set; }
        public IEnumerable<Address> Addresses { get; set; }
        public MarketingConsent EmailMarketingConsent { get; set; }
        public MarketingConsent SmsMarketingConsent { get; set; }
    }

    public class MarketingConsent
    {
        public string State { get; set; }
    }

    public class Address
    {
        public long? Id { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string Zip { get; set; }
        public string ProvinceCode { get; set; }
        public string CountryCode { get; set; }
        public bool? Default { get; set; }
    }

    public class Order
    {
        public long? Id { get; set; }
        public int? OrderNumber { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
        public Customer Customer { get; set; }
        public string Currency { get; set; }
        public string Note { get; set; }
        public decimal? TotalLineItemsPrice { get; set; }
        public decimal? CurrentTotalDiscounts { get; set; }
        public decimal? CurrentSubtotalPrice { get; set; }
        public Address ShippingAddress { get; set; }
        public IEnumerable<LineItem> LineItems { get; set; }
        public IEnumerable<Fulfillment> Fulfillments { get; set; }
        public IEnumerable<Refund> Refunds { get; set; }
    }

    public class LineItem
    {
        public long? Id { get; set; }
        public long? VariantId { get; set; }
        public string Name { get; set; }
        public int? Quantity { get; set; }
        public decimal? Price { get; set; }
        public IEnumerable<TaxLine> TaxLines { get; set; }
        public IEnumerable<DiscountAllocation> DiscountAllocations { get; set; }
    }

    public class TaxLine
    {
        public decimal? Rate { get; set; }
        public decimal? Price { get; set; }
    }

    public class DiscountAllocation
    {
        public string Amount { get; set; }
    }

    public class Fulfillment
    {
        public long? Id { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public IEnumerable<LineItem> LineItems { get; set; }
    }

    public class Refund
    {
        public long? Id { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public IEnumerable<RefundLineItem> RefundLineItems { get; set; }
    }

    public class RefundLineItem
    {
        public LineItem LineItem { get; set; }
        public int? Quantity { get; set; }
    }

    /// <summary>
    /// ShopifySharp's MetaField also carries OwnerId and OwnerResource; here the owner lives only
    /// in the stored JSON.
    /// </summary>
    public class MetaField
    {
        public long? Id { get; set; }
        public string Namespace { get; set; }
        public string Key { get; set; }
        public object Value { get; set; }
        public string Type { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
    }

    public class GiftCard
    {
        public long? Id { get; set; }
        public string Code { get; set; }
        public decimal? InitialValue { get; set; }
        public decimal? Balance { get; set; }
        public string Currency { get; set; }
        public long? CustomerId { get; set; }
        public long? OrderId { get; set; }
        public DateTime? ExpiresOn { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
    }

    public class GiftCardAdjustment
    {
        public long? Id { get; set; }
        public decimal Amount { get; set; }
    }

    public class Product
    {
        public long? Id { get; set; }
        public string Title { get; set; }
        public string BodyHtml { get; set; }
        public string Status { get; set; }
        public DateTimeOffset? PublishedAt { get; set; }
        public IEnumerable<ProductOption> Options { get; set; }
        public IEnumerable<ProductVariant> Variants { get; set; }
    }

    public class ProductOption
    {
        public string Name { get; set; }
    }

    public class ProductVariant
    {
        public long? Id { get; set; }
        public string Title { get; set; }
        public string Barcode { get; set; }
        public string SKU { get; set; }
        public string Option1 { get; set; }
        public string Option2 { get; set; }
        public decimal? Price { get; set; }
        public long? InventoryItemId { get; set; }
    }

    public class ProductImage
    {
        public long? Id { get; set; }
        public int? Position { get; set; }
        public string Src { get; set; }
    }

    public class InventoryLevel
    {
        public long? InventoryItemId { get; set; }
        public long? LocationId { get; set; }
        public long? Available { get; set; }
    }

    public class Location
    {
        public long? Id { get; set; }
        public string Name { get; set; }
    }
}
