using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Price list lookup. XPO generates the int key on save.
    /// </summary>
    public class PriceLists : XPLiteObject
    {
        public PriceLists(Session session) : base(session) { }

        [Key(true)]
        public int PriceListId { get; set; }
        public string Code { get; set; }
    }
}
