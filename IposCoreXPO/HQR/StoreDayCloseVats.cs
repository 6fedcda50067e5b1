/*
 * One VAT line of a day close, per document type and VAT. The rate is a float, while the tax, net
 * and gross amounts are decimals. StoreDayCloseId links the line to
 * StoreDayCloses.StoreDayCloseVatsCollection.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class StoreDayCloseVats : XPLiteObject
    {
        public StoreDayCloseVats(Session session) : base(session) { }

        [Key(true)]
        public Guid StoreDayCloseVatId { get; set; }
        [Association("StoreDayCloses-StoreDayCloseVats")]
        public StoreDayCloses StoreDayCloseId { get; set; }
        public char DocumentType { get; set; }
        public Vats VatId { get; set; }
        public float VatRate { get; set; }
        public decimal VatValue { get; set; }
        public decimal ValueVatExcluded { get; set; }
        public decimal ValueVatIncluded { get; set; }
    }
}
