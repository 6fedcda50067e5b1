/*
 * Links a Vats row to a Countries row, with a float Rate and a FiscalPrinterDepartment number;
 * Contacts.CountryVatId points to these rows.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class CountryVats : XPLiteObject
    {
        public CountryVats(Session session) : base(session) { }

        [Key(true)]
        public int CountryVatId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public Vats VatId { get; set; }
        public Countries CountryId { get; set; }
        public float Rate { get; set; }
        public int FiscalPrinterDepartment { get; set; }
    }
}
