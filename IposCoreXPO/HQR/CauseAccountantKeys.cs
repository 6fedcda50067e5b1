using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Referenced by MoneyMovements.CauseAccountantKeyId; only Code is mapped.
    /// </summary>
    public class CauseAccountantKeys : XPLiteObject
    {
        public CauseAccountantKeys(Session session) : base(session) { }

        [Key(true)]
        public int CauseAccountantKeyId { get; set; }
        public string Code { get; set; }
    }
}
