/*
 * Defines seven attribute types with the same two fields, an external id and a name; being
 * distinct types, one cannot be passed where another is expected.
 */
using DordeTor.Interfaces;

namespace DordeTor.Models
{
    public class ProductAttribute0 : IProductAttribute
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }

    public class ProductAttribute1 : IProductAttribute
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }

    public class ProductAttribute2 : IProductAttribute
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }

    public class ProductAttribute3 : IProductAttribute
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Unlike the other five types here, this and ProductAttribute5 do not implement
    /// IProductAttribute, so they cannot be used where that interface is required.
    /// </summary>
    public class ProductAttribute4
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }

    public class ProductAttribute5
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }

    public class ProductAttribute6 : IProductAttribute
    {
        public string ExternalId { get; set; }
        public string Name { get; set; }
    }
}
