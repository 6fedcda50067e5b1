/*
 * Persistent cause row with an external code and a reference to its cause group; delivery
 * documents and movements point at it.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Causes : XPLiteObject
    {
        public Causes(Session session) : base(session) { }

        [Key(true)]
        public int CauseId { get; set; }
        public string ExternalCode { get; set; }
        public CauseGroups CauseGroupId { get; set; }
    }
}
