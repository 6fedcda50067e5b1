using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Attribute lookup referenced by Products.Attribute4Id. XPO generates the int key.
    /// </summary>
    public class ProductAttributes4 : XPLiteObject
    {
        public ProductAttributes4(Session session) : base(session) { }

        [Key(true)]
        public int ProductAttributeId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
    }
}
