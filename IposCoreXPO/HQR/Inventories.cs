/*
 * Persistent stock inventory for a store, with a number, an optional certify time and the
 * movements linked through the Inventories-Movements association.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Inventories : XPLiteObject
    {
        public Inventories(Session session) : base(session) { }

        [Key(true)]
        public Guid InventoryId { get; set; }
        public Stores StoreId { get; set; }
        public int InventoryNumber { get; set; }
        public DateTime? CertifyTime { get; set; }
        /// <summary>
        /// Lists the Movements rows whose InventoryId references this inventory.
        /// </summary>
        [Association("Inventories-Movements")]
        public XPCollection<Movements> MovementsCollection => GetCollection<Movements>(nameof(MovementsCollection));
    }
}
