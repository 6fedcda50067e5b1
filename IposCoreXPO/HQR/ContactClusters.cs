/*
 * Persistent contact cluster with code, name, notes and an active flag. Its stored detail rows
 * come through the named association. It also carries two non-stored members for in-memory use.
 */
using System.Collections.Generic;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class ContactClusters : XPLiteObject
    {
        public ContactClusters(Session session) : base(session) { }

        [Key(true)]
        public int ContactClusterId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Returns the association collection from XPO, which is filled with the detail rows whose
        /// ContactClusterId references this cluster.
        /// </summary>
        [Association("ContactClusters-ContactClusterDetails")]
        public XPCollection<ContactClusterDetails> ContactClusterDetailsCollection => GetCollection<ContactClusterDetails>(nameof(ContactClusterDetailsCollection));

        [NonPersistent]
        public string ExternalId { get; set; }
        /// <summary>
        /// Not stored, and separate from ContactClusterDetailsCollection, so rows put in this list
        /// are not saved through the association.
        /// </summary>
        [NonPersistent]
        public List<ContactClusterDetails> ContactClusterDetails { get; set; }
    }
}
