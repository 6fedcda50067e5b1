using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Lookup table with a generated int key and a Code.
    /// </summary>
    public class BarcodeTypes : XPLiteObject
    {
        public BarcodeTypes(Session session) : base(session) { }

        [Key(true)]
        public int BarcodeTypeId { get; set; }
        public string Code { get; set; }
    }
}
