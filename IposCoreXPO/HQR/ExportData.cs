/*
 * Persistent export log row recording type, store number, document number and date, an internal
 * and an export key, and the export time.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class ExportData : XPLiteObject
    {
        public ExportData(Session session) : base(session) { }

        [Key(true)]
        public int ExportDataId { get; set; }
        public string ExportType { get; set; }
        /// <summary>
        /// StoreId is a nullable int, not a Stores reference, so XPO creates no association for it.
        /// </summary>
        public int? StoreId { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime? DocumentDate { get; set; }
        public string InternalKey { get; set; }
        public string ExportKey { get; set; }
        public DateTime ExportTime { get; set; }
    }
}
