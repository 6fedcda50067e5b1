/*
 * Persistent fidelity card row tied to a contact, with barcode, card type, activation store and
 * time, and an enabled flag.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class FidelityCards : XPLiteObject
    {
        public FidelityCards(Session session) : base(session) { }

        /// <summary>
        /// The contact reference is itself the key, so any contact can have at most one card row
        /// even though Contacts exposes a collection.
        /// </summary>
        [Key]
        [Association("Contacts-FidelityCards")]
        public Contacts ContactId { get; set; }
        public string CardBarcode { get; set; }
        public FidelityCardTypes FidelityCardTypeId { get; set; }
        public Stores ActivationStoreId { get; set; }
        public DateTime ActivationTime { get; set; }
        public bool IsEnabled { get; set; }
    }
}
