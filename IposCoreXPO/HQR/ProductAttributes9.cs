using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Unlike attributes 0 to 6, this lookup has only Code, with no Name or IsEnabled.
    /// </summary>
    public class ProductAttributes9 : XPLiteObject
    {
        public ProductAttributes9(Session session) : base(session) { }

        [Key(true)]
        public int ProductAttributeId { get; set; }
        public string Code { get; set; }
    }
}
