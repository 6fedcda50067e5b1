/*
 * Shapes a product family as a Categoria_Merceologica__c record. ProductFamilyAttributes fixes
 * that type name, and ProductFamilyRecord holds the key, code, name and enabled flag.
 */
namespace DordeTor.Bridavio_Salesforce.Models
{
    public class ProductFamilyAttributes
    {
        public string type { get; } = "Categoria_Merceologica__c";
    }

    /// <summary>
    /// A product family as Categoria_Merceologica__c, keyed by BELTELOR_ProductFamilyId__c.
    /// </summary>
    public class ProductFamilyRecord
    {
        public ProductFamilyAttributes attributes { get; set; }
        public string BELTELOR_ProductFamilyId__c { get; set; }
        public string BELTELOR_Code__c { get; set; }
        public string Name { get; set; }
        public bool BELTELOR_IsEnabled__c { get; set; }
    }
}
