/*
 * Persistent color row with a code and a name; ColorGroupId holds the ColorGroups object itself,
 * which XPO stores as a foreign key.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Colors : XPLiteObject
    {
        public Colors(Session session) : base(session) { }

        [Key(true)]
        public int ColorId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public ColorGroups ColorGroupId { get; set; }
    }
}
