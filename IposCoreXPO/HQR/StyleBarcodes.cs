/*
 * A barcode for one style, with its type and default and enabled flags; it is listed in
 * Styles.StyleBarcodesCollection. The barcode text itself is the key, so the caller must set it
 * before saving.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class StyleBarcodes : XPLiteObject
    {
        public StyleBarcodes(Session session) : base(session) { }

        [Key]
        public string Barcode { get; set; }
        [Association("Styles-StyleBarcodes")]
        public Styles StyleId { get; set; }
        public BarcodeTypes BarcodeTypeId { get; set; }
        public bool IsDefault { get; set; }
        public bool IsEnabled { get; set; }
    }
}
