/*
 * Describes a product subfamily, linked to its family both by ProductFamilyId and by
 * ExternalFamilyId.
 */
using DordeTor.Interfaces;

namespace DordeTor.Models
{
    public class ProductSubfamily : IProductAttribute
    {
        public int ProductSubfamilyId { get; set; }
        public int ProductFamilyId { get; set; }
        public string ExternalFamilyId { get; set; }
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }
}
