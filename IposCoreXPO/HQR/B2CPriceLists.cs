/*
 * Assigns a price list to a store for the period from StartDate to EndDate, as an XPO persistent
 * object with a generated int key.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class B2CPriceLists : XPLiteObject
    {
        public B2CPriceLists(Session session) : base(session) { }

        [Key(true)]
        public int B2CPriceListId { get; set; }
        public Stores StoreId { get; set; }
        public PriceLists PriceListId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
