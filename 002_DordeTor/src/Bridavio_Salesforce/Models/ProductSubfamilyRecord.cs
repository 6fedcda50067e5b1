namespace DordeTor.Bridavio_Salesforce.Models
{
    public class ProductSubfamilyAttributes
    {
        public string type { get; } = "SottoCategoria_Merceologica__c";
    }

    /// <summary>
    /// A product subfamily as SottoCategoria_Merceologica__c, keyed by
    /// BELTELOR_ProductSubfamilyId__c and pointing at its family's id.
    /// </summary>
    public class ProductSubfamilyRecord
    {
        public ProductSubfamilyAttributes attributes { get; set; }
        public int BELTELOR_ProductSubfamilyId__c { get; set; }
        public string BELTELOR_SubFamCode__c { get; set; }
        public string Name { get; set; }
        public int BELTELOR_ProductFamilyId__c { get; set; }
        public bool BELTELOR_IsEnabled__c { get; set; }
    }
}
