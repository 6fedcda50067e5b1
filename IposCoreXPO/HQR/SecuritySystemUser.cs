/*
 * A user row keyed by a generated Guid Oid, with a name and a numeric code. Receipts, day closes
 * and vouchers refer to it.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class SecuritySystemUser : XPLiteObject
    {
        public SecuritySystemUser(Session session) : base(session) { }

        [Key(true)]
        public Guid Oid { get; set; }
        public string UserName { get; set; }
        public int UserCode { get; set; }
    }
}
