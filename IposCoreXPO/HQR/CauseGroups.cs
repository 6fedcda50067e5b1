using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class CauseGroups : XPLiteObject
    {
        public CauseGroups(Session session) : base(session) { }

        [Key(true)]
        public int CauseGroupId { get; set; }
        /// <summary>
        /// A plain int; no range is enforced here.
        /// </summary>
        public int AvailableStockSign { get; set; }
    }
}
