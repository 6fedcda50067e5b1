using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Order type lookup. XPO generates the int key on save.
    /// </summary>
    public class OrderTypes : XPLiteObject
    {
        public OrderTypes(Session session) : base(session) { }

        [Key(true)]
        public int OrderTypeId { get; set; }
        public string Code { get; set; }
    }
}
