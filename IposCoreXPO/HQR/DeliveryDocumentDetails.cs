/*
 * Persistent line of a delivery document, holding row number, style, optional season, quantities,
 * a value and a price. It belongs to one DeliveryDocuments row through a named association and
 * lists its movements through another.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class DeliveryDocumentDetails : XPLiteObject
    {
        public DeliveryDocumentDetails(Session session) : base(session) { }

        /// <summary>
        /// Plain Key without auto-generation: a new row needs a unique Guid assigned before it is
        /// saved.
        /// </summary>
        [Key]
        public Guid DeliveryDocumentDetailsId { get; set; }
        [Association("DeliveryDocuments-DeliveryDocumentDetails")]
        public DeliveryDocuments DeliveryDocumentId { get; set; }
        public int RowId { get; set; }
        public Styles StyleId { get; set; }
        public int? SeasonId { get; set; }
        public decimal Quantity { get; set; }
        public decimal WorkRevealedQuantity { get; set; }
        public decimal GrossUnitValueVatExcluded { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Lists the Movements rows whose DeliveryDocumentDetailsId references this line.
        /// </summary>
        [Association("DeliveryDocumentDetails-Movements")]
        public XPCollection<Movements> MovementsCollection1 => GetCollection<Movements>(nameof(MovementsCollection1));
    }
}
