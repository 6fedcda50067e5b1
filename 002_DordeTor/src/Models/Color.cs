namespace DordeTor.Models
{
    /// <summary>
    /// A colour and the code of its colour group.
    /// </summary>
    public class Color
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ColorGrupCode { get; set; }
    }
}
