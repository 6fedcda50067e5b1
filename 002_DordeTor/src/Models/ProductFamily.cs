using DordeTor.Interfaces;
using System.Collections.Generic;

namespace DordeTor.Models
{
    /// <summary>
    /// A family and its subfamilies. ProductSubfamilies stays null unless assigned.
    /// </summary>
    public class ProductFamily : IProductAttribute
    {
        public string ExternalId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public List<ProductSubfamily> ProductSubfamilies { get; set; }
    }
}
