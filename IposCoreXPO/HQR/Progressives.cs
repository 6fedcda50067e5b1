using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Counter row. StoreId is a plain int here, not a Stores reference. CashRegister is a byte, so
    /// its range is 0 to 255.
    /// </summary>
    public class Progressives : XPLiteObject
    {
        public Progressives(Session session) : base(session) { }

        [Key(true)]
        public int ProgressiveId { get; set; }
        public string KeyTable { get; set; }
        public int StoreId { get; set; }
        public byte CashRegister { get; set; }
        public int KeyYear { get; set; }
        public int Counter { get; set; }
    }
}
