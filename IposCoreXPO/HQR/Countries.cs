/*
 * Persistent country row with several codes, a name, an IsUE flag and a reference to its
 * Currencies row, whose key is a string.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Countries : XPLiteObject
    {
        public Countries(Session session) : base(session) { }

        [Key(true)]
        public int CountryId { get; set; }
        public string Code { get; set; }
        public string CodeISO2 { get; set; }
        public string CodeISO3 { get; set; }
        public string Name { get; set; }
        public bool IsUE { get; set; }
        public Currencies CurrencyId { get; set; }
    }
}
