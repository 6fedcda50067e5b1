// Replacement of ShopifySharp written for this project: see ShopifyService.cs.
using System.Collections.Generic;
using ShopifySharp.Filters;

namespace ShopifySharp.Lists
{
    public class ListResult<T>
    {
        readonly ListFilter<T> filter;
        readonly int? nextOffset;

        internal ListResult(List<T> items, ListFilter<T> filter, int? nextOffset)
        {
            Items = items;
            this.filter = filter;
            this.nextOffset = nextOffset;
        }

        public IEnumerable<T> Items { get; }

        public bool HasNextPage => nextOffset != null;

        // The next page keeps the conditions of the filter that listed this one; null after the last page.
        public ListFilter<T> GetNextPageFilter(int? limit = null, string fields = null) =>
            HasNextPage ? filter.NextPage(nextOffset.Value, limit, fields) : null;
    }
}
