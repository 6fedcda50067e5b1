/*
 * Names a product type by an external id and a name.
 */
using DordeTor.Interfaces;

namespace DordeTor.Models
{
    public class ProductType : IProductAttribute
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }
}
