namespace DordeTor.Models
{
    /// <summary>
    /// A unit of measure, matched on ExternalId against the stored Code.
    /// </summary>
    public class UnitOfMeasure
    {
        public string ExternalId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
