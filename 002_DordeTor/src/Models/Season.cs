/*
 * A product attribute holding a season's external id and name.
 */
using DordeTor.Interfaces;

namespace DordeTor.Models
{
    public class Season : IProductAttribute
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }
}
