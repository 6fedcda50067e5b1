using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Payment type lookup. XPO generates the int key on save.
    /// </summary>
    public class PaymentTypes : XPLiteObject
    {
        public PaymentTypes(Session session) : base(session) { }

        [Key(true)]
        public int PaymentTypeId { get; set; }
        public string Code { get; set; }
    }
}
