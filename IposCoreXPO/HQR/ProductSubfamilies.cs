using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    /// <summary>
    /// Subfamily lookup under a family.
    /// </summary>
    public class ProductSubfamilies : XPLiteObject
    {
        public ProductSubfamilies(Session session) : base(session) { }

        [Key(true)]
        public int ProductSubfamilyId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// This is a plain reference with no association, so families expose no subfamily
        /// collection.
        /// </summary>
        public ProductFamilies ProductFamilyId { get; set; }
    }
}
