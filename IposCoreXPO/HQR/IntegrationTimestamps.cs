/*
 * Persistent record, per partner and entity name, of a timestamp plus the number and time of the
 * last execution.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class IntegrationTimestamps : XPLiteObject
    {
        public IntegrationTimestamps(Session session) : base(session) { }

        [Key(true)]
        public int IntegrationTimestampId { get; set; }
        public string Partner { get; set; }
        public string EntityName { get; set; }
        public DateTime Timestamp { get; set; }
        public int LastExecutionNumber { get; set; }
        public DateTime LastExecutionTime { get; set; }
    }
}
