using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Code names the company type, such as SUP for suppliers.
    /// </summary>
    public class CompanyTypes : XPLiteObject
    {
        public CompanyTypes(Session session) : base(session) { }

        [Key(true)]
        public int CompanyTypeId { get; set; }
        public string Code { get; set; }
    }
}
