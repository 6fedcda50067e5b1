/*
 * Contract for a product attribute with a settable external identifier and name.
 */
namespace DordeTor.Interfaces
{
    public interface IProductAttribute
    {
        string ExternalId { get; set; }
        string Name { get; set; }
    }
}
