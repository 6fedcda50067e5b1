using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Season lookup. XPO generates the int key on save.
    /// </summary>
    public class Seasons : XPLiteObject
    {
        public Seasons(Session session) : base(session) { }

        [Key(true)]
        public int SeasonId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
    }
}
