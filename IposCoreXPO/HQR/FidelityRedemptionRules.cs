/*
 * Persistent redemption rule: within its redemption type, RequiredPoints maps to a decimal
 * RedemptionValue.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class FidelityRedemptionRules : XPLiteObject
    {
        public FidelityRedemptionRules(Session session) : base(session) { }

        [Key(true)]
        public int FidelityRedemptionRuleId { get; set; }
        /// <summary>
        /// Child side of FidelityRedemptionTypes-FidelityRedemptionRules; the parent type's rule
        /// collection loads from this reference.
        /// </summary>
        [Association("FidelityRedemptionTypes-FidelityRedemptionRules")]
        public FidelityRedemptionTypes FidelityRedemptionTypeId { get; set; }
        public int RequiredPoints { get; set; }
        public decimal RedemptionValue { get; set; }
    }
}
