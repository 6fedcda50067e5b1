using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Lookup by Code; Colors point here one way, with no collection back.
    /// </summary>
    public class ColorGroups : XPLiteObject
    {
        public ColorGroups(Session session) : base(session) { }

        [Key(true)]
        public int ColorGroupId { get; set; }
        public string Code { get; set; }
    }
}
