// Replacement of ShopifySharp written for this project: see ShopifyService.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ShopifySharp.Filters;
using ShopifySharp.Lists;

namespace ShopifySharp
{
    /// <summary>
    /// Unlike ShopifySharp, whose service methods await a request to the shop's Admin API, each
    /// Task-returning method here does all its work before returning a task already completed by
    /// Task.FromResult, so an exception is thrown by the call itself rather than when the task is
    /// awaited.
    /// </summary>
    public class CustomerService : ShopifyService
    {
        public CustomerService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<Customer> GetAsync(long customerId) => Task.FromResult(FromJson<Customer>(Find(Load("customers"), customerId)));

        public Task<ListResult<Customer>> SearchAsync(ListFilter<Customer> filter)
        {
            string query = (filter as CustomerSearchListFilter)?.Query;
            return Task.FromResult(Page(Load("customers").Children<JObject>().Where(c => Matches(c, query)), filter));
        }

        public Task<Customer> UpdateAsync(long customerId, Customer customer)
        {
            JArray customers = Load("customers");
            JObject record = Update(customers, customerId, customer);
            SetDefaultAddress(record);
            Save("customers", customers);
            return Task.FromResult(FromJson<Customer>(record));
        }

        // The default address is the one of the customer's addresses flagged default.
        internal static void SetDefaultAddress(JObject customer)
        {
            JToken address = customer["addresses"]?.FirstOrDefault(a => (bool?)a["default"] == true);
            if (address != null) customer["default_address"] = address.DeepClone();
        }
    }

    public class CustomerAddressService : ShopifyService
    {
        public CustomerAddressService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<Address> UpdateAsync(long customerId, long addressId, Address address)
        {
            JArray customers = Load("customers");
            JObject customer = Find(customers, customerId);
            JObject record = Merge(Find(customer["addresses"], addressId), address);
            if (address.Default == true)
                foreach (JToken other in customer["addresses"]) other["default"] = other == record;
            CustomerService.SetDefaultAddress(customer);
            customer["updated_at"] = DateTimeOffset.Now;
            Save("customers", customers);
            return Task.FromResult(FromJson<Address>(record));
        }
    }

    public class OrderService : ShopifyService
    {
        public OrderService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<Order> GetAsync(long orderId) => Task.FromResult(FromJson<Order>(Find(LoadOrders(), orderId)));

        public Task<ListResult<Order>> ListAsync(ListFilter<Order> filter = null)
        {
            var f = filter as OrderListFilter;
            // Of the order filter's own fields, only CreatedAtMin and Status narrow the orders
            // here, whereas ShopifySharp sends every field that is set to Shopify, which filters
            // on each of them.
            return Task.FromResult(Page(LoadOrders().Children<JObject>().Where(o =>
                (f?.CreatedAtMin == null || Date(o["created_at"]) >= f.CreatedAtMin) && HasStatus(o, f?.Status)), filter));
        }

        static bool HasStatus(JObject order, string status) => status switch
        {
            "any" => true,
            "closed" => order["closed_at"] != null,
            "cancelled" => order["cancelled_at"] != null,
            _ => order["closed_at"] == null && order["cancelled_at"] == null
        };

        JArray LoadOrders()
        {
            JArray orders = Load("orders"), customers = Load("customers");
            foreach (JToken order in orders)
            {
                JToken customer = customers.FirstOrDefault(c => order["customer"]?["id"] != null && (long?)c["id"] == (long?)order["customer"]["id"]);
                if (customer != null) order["customer"] = customer;
            }
            return orders;
        }
    }

    public class MetaFieldService : ShopifyService
    {
        public MetaFieldService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<ListResult<MetaField>> ListAsync(long resourceId, string resourceType) =>
            Task.FromResult(Page(Owned(Load("metafields"), resourceId, resourceType), (ListFilter<MetaField>)null));

        // A metafield with the namespace and key of one the owner already has replaces it.
        public Task<MetaField> CreateAsync(MetaField metafield, long resourceId, string resourceType)
        {
            JArray metafields = Load("metafields");
            JObject record = Owned(metafields, resourceId, resourceType)
                .FirstOrDefault(m => (string)m["namespace"] == metafield.Namespace && (string)m["key"] == metafield.Key);
            if (record != null)
                record = Update(metafields, (long)record["id"], metafield);
            else
            {
                record = Create(metafields, metafield);
                record["owner_id"] = resourceId;
                record["owner_resource"] = resourceType;
            }
            Save("metafields", metafields);
            return Task.FromResult(FromJson<MetaField>(record));
        }

        static IEnumerable<JObject> Owned(JArray metafields, long resourceId, string resourceType) =>
            metafields.Children<JObject>().Where(m => (long?)m["owner_id"] == resourceId && (string)m["owner_resource"] == resourceType);
    }

    public class GiftCardService : ShopifyService
    {
        public GiftCardService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<ListResult<GiftCard>> ListAsync(ListFilter<GiftCard> filter = null) =>
            Task.FromResult(Page(Load("gift_cards").Children<JObject>(), filter));

        public Task<ListResult<GiftCard>> SearchAsync(ListFilter<GiftCard> filter)
        {
            string query = (filter as GiftCardSearchFilter)?.Query;
            return Task.FromResult(Page(Load("gift_cards").Children<JObject>().Where(g => Matches(g, query)), filter));
        }

        public Task<GiftCard> CreateAsync(GiftCard giftCard)
        {
            JArray giftCards = Load("gift_cards");
            JObject record = Create(giftCards, giftCard);
            Save("gift_cards", giftCards);
            return Task.FromResult(FromJson<GiftCard>(record));
        }
    }

    public class GiftCardAdjustmentService : ShopifyService
    {
        public GiftCardAdjustmentService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<IEnumerable<GiftCardAdjustment>> ListAsync(long giftCardId) =>
            Task.FromResult<IEnumerable<GiftCardAdjustment>>(Load("gift_card_adjustments").Children<JObject>()
                .Where(a => (long?)a["gift_card_id"] == giftCardId).OrderBy(a => (long)a["id"]).Select(FromJson<GiftCardAdjustment>).ToList());

        public Task<GiftCardAdjustment> CreateAsync(long giftCardId, GiftCardAdjustment adjustment)
        {
            JArray giftCards = Load("gift_cards"), adjustments = Load("gift_card_adjustments");
            JObject giftCard = Find(giftCards, giftCardId);
            giftCard["balance"] = ((decimal?)giftCard["balance"] ?? 0) + adjustment.Amount;
            giftCard["updated_at"] = DateTimeOffset.Now;
            JObject record = Create(adjustments, adjustment);
            record["gift_card_id"] = giftCardId;
            Save("gift_cards", giftCards);
            Save("gift_card_adjustments", adjustments);
            return Task.FromResult(FromJson<GiftCardAdjustment>(record));
        }
    }

    public class ProductService : ShopifyService
    {
        public ProductService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<Product> GetAsync(long productId) => Task.FromResult(FromJson<Product>(Find(Load("products"), productId)));

        public Task<ListResult<Product>> ListAsync(ListFilter<Product> filter = null)
        {
            string status = (filter as ProductListFilter)?.Status;
            return Task.FromResult(Page(Load("products").Children<JObject>()
                .Where(p => status == null || string.Equals((string)p["status"], status, StringComparison.OrdinalIgnoreCase)), filter));
        }

        public Task<Product> CreateAsync(Product product)
        {
            JArray products = Load("products");
            return Task.FromResult(SaveVariants(products, Create(products, product)));
        }

        public Task<Product> UpdateAsync(long productId, Product product)
        {
            JArray products = Load("products");
            return Task.FromResult(SaveVariants(products, Update(products, productId, product)));
        }

        // Variants without an id are new: they get an id and an inventory item id.
        Product SaveVariants(JArray products, JObject product)
        {
            List<JToken> variants = products.SelectMany(p => p["variants"] ?? new JArray()).ToList();
            foreach (JToken variant in (product["variants"] ?? new JArray()).Where(v => v["id"] == null))
            {
                variant["id"] = NextId(variants.Select(v => v["id"]));
                variant["inventory_item_id"] = NextId(variants.Select(v => v["inventory_item_id"]));
            }
            Save("products", products);
            return FromJson<Product>(product);
        }
    }

    public class ProductVariantService : ShopifyService
    {
        public ProductVariantService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<ProductVariant> GetAsync(long variantId) =>
            Task.FromResult(FromJson<ProductVariant>(Find(Load("products").SelectMany(p => p["variants"] ?? new JArray()), variantId)));
    }

    public class ProductImageService : ShopifyService
    {
        public ProductImageService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        /// <summary>
        /// The image is kept apart from the product records, so it does not appear among a product
        /// read back through ProductService, unlike Shopify, which returns a product's images with
        /// it.
        /// </summary>
        public Task<ProductImage> CreateAsync(long productId, ProductImage image)
        {
            JArray images = Load("product_images");
            JObject record = Create(images, image);
            record["product_id"] = productId;
            Save("product_images", images);
            return Task.FromResult(FromJson<ProductImage>(record));
        }
    }

    public class InventoryLevelService : ShopifyService
    {
        public InventoryLevelService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<ListResult<InventoryLevel>> ListAsync(ListFilter<InventoryLevel> filter = null)
        {
            var f = filter as InventoryLevelListFilter;
            return Task.FromResult(Page(Load("inventory_levels").Children<JObject>().Where(l =>
                (f?.InventoryItemIds == null || f.InventoryItemIds.Contains((long)l["inventory_item_id"])) &&
                (f?.LocationIds == null || f.LocationIds.Contains((long)l["location_id"]))), filter));
        }

        // Sets the available quantity of the inventory item at the location.
        public Task<InventoryLevel> SetAsync(InventoryLevel level)
        {
            JArray levels = Load("inventory_levels");
            JObject record = levels.Children<JObject>()
                .FirstOrDefault(l => (long)l["inventory_item_id"] == level.InventoryItemId && (long)l["location_id"] == level.LocationId);
            if (record == null) levels.Add(record = new JObject());
            Merge(record, level)["updated_at"] = DateTimeOffset.Now;
            Save("inventory_levels", levels);
            return Task.FromResult(FromJson<InventoryLevel>(record));
        }
    }

    public class LocationService : ShopifyService
    {
        public LocationService(string shopUrl, string accessToken) : base(shopUrl, accessToken) { }

        public Task<ListResult<Location>> ListAsync(ListFilter<Location> filter = null) =>
            Task.FromResult(Page(Load("locations").Children<JObject>(), filter));
    }
}
