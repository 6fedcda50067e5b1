using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class UnitsOfMeasure : XPLiteObject
    {
        public UnitsOfMeasure(Session session) : base(session) { }

        /// <summary>
        /// Generated by the database on insert, so new objects leave it unset.
        /// </summary>
        [Key(true)]
        public int UnitOfMeasureId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
