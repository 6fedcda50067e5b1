using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Styles : XPLiteObject
    {
        public Styles(Session session) : base(session) { }

        /// <summary>
        /// Generated by the database on insert, so new objects leave it unset.
        /// </summary>
        [Key(true)]
        public int StyleId { get; set; }
        public string Code { get; set; }
        [Association("Products-Styles")]
        public Products ProductId { get; set; }
        public Colors ColorId { get; set; }
        public Sizes SizeId { get; set; }
        public int AttributeId { get; set; }
        /// <summary>
        /// Paired by name with StyleBarcodes.StyleId; both sides must use the same association
        /// name.
        /// </summary>
        [Association("Styles-StyleBarcodes")]
        public XPCollection<StyleBarcodes> StyleBarcodesCollection => GetCollection<StyleBarcodes>(nameof(StyleBarcodesCollection));
    }
}
