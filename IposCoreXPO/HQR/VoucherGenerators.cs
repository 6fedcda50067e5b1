/*
 * Defines a kind of voucher: code, name, category code, enabled flag and prefix, plus an optional
 * validity length in days or a validity start date. Vouchers and Promotions point to it.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class VoucherGenerators : XPLiteObject
    {
        public VoucherGenerators(Session session) : base(session) { }

        [Key(true)]
        public int VoucherGeneratorId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string CategoryCode { get; set; }
        public bool IsEnabled { get; set; }
        public string Prefix { get; set; }
        public int? ValidityDays { get; set; }
        public DateTime? ValidityStartDate { get; set; }
    }
}
