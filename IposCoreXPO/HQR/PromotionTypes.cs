using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Promotion type lookup. XPO generates the int key on save.
    /// </summary>
    public class PromotionTypes : XPLiteObject
    {
        public PromotionTypes(Session session) : base(session) { }

        [Key(true)]
        public int PromotionTypeId { get; set; }
        public string Code { get; set; }
    }
}
