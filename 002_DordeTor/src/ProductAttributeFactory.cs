/*
 * Maps a two-digit type code to a new model instance behind the shared attribute interface, so
 * callers must check for null on unknown codes.
 */
namespace DordeTor
{
    public static class ProductAttributeFactory
    {
        public static Interfaces.IProductAttribute CreateProductAttribute(string type)
        {
            // Matching is exact string equality, so "1" or " 01" will not match "01".
            switch (type)
            {
                case "01":
                    return new Models.Season();
                case "02":
                    return new Models.Producer();
                case "03":
                    return new Models.ProducerLine();
                case "04":
                    return new Models.ProductSubfamily();
                case "05":
                    return new Models.ProductGroup();
                case "06":
                    return new Models.ProductType();
                case "07":
                    return new Models.ProductAttribute1();
                case "08":
                    return new Models.ProductFamily();
                case "09":
                    return new Models.ProductAttribute2();
                case "10":
                    return new Models.ProductAttribute3();
                // A null or unrecognised code falls through here rather than throwing.
                default:
                    return null;
            }
        }
    }
}
