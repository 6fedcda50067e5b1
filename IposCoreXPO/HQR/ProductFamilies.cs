using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Product family lookup. IsEnabled and IsInventoriable are independent flags.
    /// </summary>
    public class ProductFamilies : XPLiteObject
    {
        public ProductFamilies(Session session) : base(session) { }

        [Key(true)]
        public int ProductFamilyId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsInventoriable { get; set; }
    }
}
