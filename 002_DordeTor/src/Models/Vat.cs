namespace DordeTor.Models
{
    /// <summary>
    /// A VAT class with its rate as a percentage, e.g. 22.
    /// </summary>
    public class Vat
    {
        public int ExternalId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
    }
}
