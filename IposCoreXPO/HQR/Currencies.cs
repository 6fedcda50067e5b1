/*
 * Currency row keyed by a string that the caller must set, because it is not generated.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Currencies : XPLiteObject
    {
        public Currencies(Session session) : base(session) { }

        [Key]
        public string CurrencyId { get; set; }
    }
}
