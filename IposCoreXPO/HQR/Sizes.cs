/*
 * A size with a code and a name that belongs to a SizeClasses object; Styles.SizeId refers to it.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Sizes : XPLiteObject
    {
        public Sizes(Session session) : base(session) { }

        [Key(true)]
        public int SizeId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public SizeClasses SizeClassId { get; set; }
    }
}
