/*
 * Persistent delivery document header, keyed by a generated Guid. It holds number, external code,
 * type number, origin and destination stores, cause, carrier, package count, discount, notes and
 * lifecycle times. Its lines come through the DeliveryDocuments-DeliveryDocumentDetails
 * association.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class DeliveryDocuments : XPLiteObject
    {
        public DeliveryDocuments(Session session) : base(session) { }

        [Key(true)]
        public Guid DeliveryDocumentId { get; set; }
        public int? DocumentNumber { get; set; }
        public string ExternalCode { get; set; }
        public int DocumentTypeId { get; set; }
        /// <summary>
        /// StoreId and DestinationStoreId both reference Stores, so XPO maps two separate foreign
        /// keys to that table.
        /// </summary>
        public Stores StoreId { get; set; }
        public Stores DestinationStoreId { get; set; }
        public Causes CauseId { get; set; }
        public Carriers CarrierId { get; set; }
        public int? PackageCount { get; set; }
        public decimal? Discount { get; set; }
        public string Notes { get; set; }
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// Only CreateTime is required; the depart, certify and receive times stay null until they
        /// are set.
        /// </summary>
        public DateTime? DepartDate { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        [Association("DeliveryDocuments-DeliveryDocumentDetails")]
        public XPCollection<DeliveryDocumentDetails> DeliveryDocumentDetailsCollection => GetCollection<DeliveryDocumentDetails>(nameof(DeliveryDocumentDetailsCollection));
    }
}
