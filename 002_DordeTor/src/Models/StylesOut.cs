namespace DordeTor.Models
{
    /// <summary>
    /// A style as exported with a product: colour name, size code and default barcode.
    /// </summary>
    public class StylesOut
    {
        public int StyleId { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }
        public string Barcode { get; set; }
    }
}
