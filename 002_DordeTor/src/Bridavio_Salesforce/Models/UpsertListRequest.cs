namespace DordeTor.Bridavio_Salesforce.Models
{
    /// <summary>
    /// Body of a composite sObject collection upsert; each record carries its type in attributes.
    /// </summary>
    public class UpsertListRequest
    {
        public bool allOrNone { get; set; }
        public object[] records { get; set; }
    }

    /// <summary>
    /// The answer for one upserted record, in request order.
    /// </summary>
    public class UpsertRecordResult
    {
        public bool success { get; set; }
        public object[] errors { get; set; }
    }
}
