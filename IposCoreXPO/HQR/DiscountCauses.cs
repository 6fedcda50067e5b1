using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Referenced by MovementDiscounts.DiscountCauseId; only Code is mapped.
    /// </summary>
    public class DiscountCauses : XPLiteObject
    {
        public DiscountCauses(Session session) : base(session) { }

        [Key(true)]
        public int DiscountCauseId { get; set; }
        public string Code { get; set; }
    }
}
