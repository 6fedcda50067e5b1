/*
 * A product attribute holding an external id and a name.
 */
using DordeTor.Interfaces;

namespace DordeTor.Models
{
    public class ProductGroup : IProductAttribute
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }
}
