using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Visitor counts. CountIn and CountOut are shorts, so each is capped at 32767.
    /// </summary>
    public class StoreVisitors : XPLiteObject
    {
        public StoreVisitors(Session session) : base(session) { }

        [Key(true)]
        public int StoreVisitorId { get; set; }
        public Stores StoreId { get; set; }
        public DateTime Date { get; set; }
        public short CountIn { get; set; }
        public short CountOut { get; set; }
    }
}
