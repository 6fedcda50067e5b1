/*
 * Persistent fidelity card type with a name and a prefix. It references a voucher generator and a
 * redemption type, and each FidelityCards row points to one of these types.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class FidelityCardTypes : XPLiteObject
    {
        public FidelityCardTypes(Session session) : base(session) { }

        [Key(true)]
        public int FidelityCardTypeId { get; set; }
        public string Name { get; set; }
        public string Prefix { get; set; }
        public VoucherGenerators VoucherGeneratorId { get; set; }
        public FidelityRedemptionTypes FidelityRedemptionTypeId { get; set; }
    }
}
