namespace DordeTor.Models
{
    /// <summary>
    /// A product's sale price. A null UnitPrice is saved as 1.
    /// </summary>
    public class Price
    {
        public string ProductCode { get; set; }
        public decimal? UnitPrice { get; set; }
    }
}
