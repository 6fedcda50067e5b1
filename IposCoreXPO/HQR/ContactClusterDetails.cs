/*
 * Persistent row linking one contact to a contact cluster, with the contact's external code, an
 * enabled flag and a last update time.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class ContactClusterDetails : XPLiteObject
    {
        public ContactClusterDetails(Session session) : base(session) { }

        [Key(true)]
        public int ContactClusterDetailId { get; set; }
        /// <summary>
        /// Child side of the named association: the cluster's collection loads the rows whose
        /// ContactClusterId points to it.
        /// </summary>
        [Association("ContactClusters-ContactClusterDetails")]
        public ContactClusters ContactClusterId { get; set; }
        public Contacts ContactId { get; set; }
        public string ContactExternalCode { get; set; }
        public bool IsEnabled { get; set; }
        public DateTime LastUpdateTime { get; set; }
    }
}
