// Replacement of ShopifySharp written for this project: see ShopifyService.cs.
using System;
using System.Collections.Generic;

namespace ShopifySharp.Filters
{
    public class ListFilter<T>
    {
        public int? Limit { get; set; }
        public string Fields { get; set; }
        /// <summary>
        /// Pages are counted by offset here, where ShopifySharp's list filters carry the shop's
        /// page_info cursor.
        /// </summary>
        internal int Offset;

        internal ListFilter<T> NextPage(int offset, int? limit, string fields)
        {
            var next = (ListFilter<T>)MemberwiseClone();
            next.Offset = offset;
            next.Limit = limit;
            next.Fields = fields;
            return next;
        }
    }

    public class CustomerSearchListFilter : ListFilter<Customer>
    {
        public string Query { get; set; }
    }

    public class GiftCardSearchFilter : ListFilter<GiftCard>
    {
        public string Query { get; set; }
    }

    public class OrderListFilter : ListFilter<Order>
    {
        public DateTimeOffset? CreatedAtMin { get; set; }
        public string Status { get; set; }
    }

    public class ProductListFilter : ListFilter<Product>
    {
        public string Status { get; set; }
    }

    public class InventoryLevelListFilter : ListFilter<InventoryLevel>
    {
        public IEnumerable<long> InventoryItemIds { get; set; }
        public IEnumerable<long> LocationIds { get; set; }
    }
}
