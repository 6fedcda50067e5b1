using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// POS payment type lookup, referenced by ReceiptPayments. XPO generates the int key.
    /// </summary>
    public class PosPaymentTypes : XPLiteObject
    {
        public PosPaymentTypes(Session session) : base(session) { }

        [Key(true)]
        public int PosPaymentTypeId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
