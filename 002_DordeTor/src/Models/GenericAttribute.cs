/*
 * Holds a plain code and name pair.
 */
namespace DordeTor.Models
{
    public class GenericAttribute
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
