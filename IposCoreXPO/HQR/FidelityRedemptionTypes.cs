/*
 * Persistent redemption type that groups redemption rules and is referenced by fidelity card
 * types.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class FidelityRedemptionTypes : XPLiteObject
    {
        public FidelityRedemptionTypes(Session session) : base(session) { }

        [Key(true)]
        public int FidelityRedemptionTypeId { get; set; }
        /// <summary>
        /// Lists the FidelityRedemptionRules rows whose FidelityRedemptionTypeId references this
        /// type.
        /// </summary>
        [Association("FidelityRedemptionTypes-FidelityRedemptionRules")]
        public XPCollection<FidelityRedemptionRules> FidelityRedemptionRulesCollection => GetCollection<FidelityRedemptionRules>(nameof(FidelityRedemptionRulesCollection));
    }
}
