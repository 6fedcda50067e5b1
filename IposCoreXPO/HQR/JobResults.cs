/*
 * Persistent result of an external job: order number, processing time, status, error text and a
 * receipt handle.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class JobResults : XPLiteObject
    {
        public JobResults(Session session) : base(session) { }

        /// <summary>
        /// The Guid key is not generated, so each row takes its key from the external job id set by
        /// the caller.
        /// </summary>
        [Key]
        public Guid ExternalSystemJobId { get; set; }
        public string PegasoOrderNumber { get; set; }
        public DateTime ElaboratedOn { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public string ReceiptHandle { get; set; }
    }
}
