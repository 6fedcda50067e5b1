using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Product group lookup. XPO generates the int key on save.
    /// </summary>
    public class ProductGroups : XPLiteObject
    {
        public ProductGroups(Session session) : base(session) { }

        [Key(true)]
        public int ProductGroupId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
