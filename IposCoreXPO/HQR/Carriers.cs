using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Referenced by DeliveryDocuments.CarrierId; only Code is mapped.
    /// </summary>
    public class Carriers : XPLiteObject
    {
        public Carriers(Session session) : base(session) { }

        [Key(true)]
        public int CarrierId { get; set; }
        public string Code { get; set; }
    }
}
