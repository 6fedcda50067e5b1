/*
 * Describes a supplier company with its codes, tax ids, address and contact details.
 */
namespace DordeTor.Models
{
    /// <summary>
    /// A company of type SUP, with its country as ISO code.
    /// </summary>
    public class Supplier
    {
        /// <summary>
        /// Numeric company id, kept apart from the text Code and ExternalCode.
        /// </summary>
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string ExternalCode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string VatCode { get; set; }
        public string FiscalCode { get; set; }
        public string Address { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        /// <summary>
        /// Country as ISO code text, not as a numeric country id.
        /// </summary>
        public string CountryISO { get; set; }
        public string Tel { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
    }
}
