/*
 * Persistent price list entry giving a product's price and discount within one price list.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class PriceListsDetails : XPLiteObject
    {
        public PriceListsDetails(Session session) : base(session) { }

        [Key(true)]
        public int PriceListsDetailId { get; set; }
        public PriceLists PriceListId { get; set; }
        /// <summary>
        /// Child side of Products-PriceListsDetails, tying this entry to the product's collection.
        /// </summary>
        [Association("Products-PriceListsDetails")]
        public Products ProductId { get; set; }
        public decimal Price { get; set; }
        public decimal Discount { get; set; }
    }
}
