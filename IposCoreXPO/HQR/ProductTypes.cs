using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Product type lookup. XPO generates the int key on save.
    /// </summary>
    public class ProductTypes : XPLiteObject
    {
        public ProductTypes(Session session) : base(session) { }

        [Key(true)]
        public int ProductTypeId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
