using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Size class lookup. XPO generates the int key on save.
    /// </summary>
    public class SizeClasses : XPLiteObject
    {
        public SizeClasses(Session session) : base(session) { }

        [Key(true)]
        public int SizeClassId { get; set; }
        public string Code { get; set; }
    }
}
