using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Container type lookup. XPO generates the int key on save.
    /// </summary>
    public class ProductContainerTypes : XPLiteObject
    {
        public ProductContainerTypes(Session session) : base(session) { }

        [Key(true)]
        public int ProductContainerTypeId { get; set; }
        public string Code { get; set; }
    }
}
