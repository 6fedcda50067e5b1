using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Vats : XPLiteObject
    {
        public Vats(Session session) : base(session) { }

        /// <summary>
        /// Generated by the database on insert, so new objects leave it unset.
        /// </summary>
        [Key(true)]
        public int VatId { get; set; }
        public string Code { get; set; }
        public string ExternalCode { get; set; }
        public string Name { get; set; }
    }
}
