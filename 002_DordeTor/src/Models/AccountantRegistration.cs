using System;

namespace IposCoreWebApi.Models
{
    /// <summary>
    /// Accountant Registration
    /// </summary>
    public class AccountantRegistration
    {
        /// <summary>
        /// Accountant Registration unique identifier
        /// </summary>
        public int AccountantRegistrationId { get; set; }
        /// <summary>
        /// Accountant Registration internal id
        /// </summary>
        public Guid InternalId { get; set; }
        /// <summary>
        /// Creator ContactId
        /// </summary>
        public Guid? ContactId { get; set; }

        /// <summary>
        /// Company identifier
        /// </summary>
        public int CompanyId { get; set; }
        /// <summary>
        /// Company MBWarehouse Code
        /// </summary>
        public string CompanyCode { get; set; }
        /// <summary>
        /// Store identifier
        /// </summary>
        public int StoreId { get; set; }
        /// <summary>
        /// Store MBWarehouse Code
        /// </summary>
        public string StoreCode { get; set; }
        /// <summary>
        /// Registration number
        /// </summary>
        public int RegistrationNumber { get; set; }

        /// <summary>
        /// Row number
        /// </summary>
        public int RowNumber { get; set; }

        /// <summary>
        /// Registration Date
        /// </summary>
        public DateTime RegistrationDate { get; set; }

        /// <summary>
        /// Accountant Cause
        /// </summary>
        public string AccountantCause { get; set; }

        /// <summary>
        /// Accountant Code
        /// </summary>
        public string AccountantCode { get; set; }

        /// <summary>
        /// Document Number
        /// </summary>
        public string? DocumentNumber { get; set; }

        /// <summary>
        /// Document Date
        /// </summary>
        public DateTime DocumentDate { get; set; }

        /// <summary>
        /// Debit Value
        /// </summary>
        public decimal Debit { get; set; }

        /// <summary>
        /// Credit Value
        /// </summary>
        public decimal Credit { get; set; }

        /// <summary>
        /// Debit Credit Sign
        /// </summary>
        public char DebitCreditSign { get; set; }

        /// <summary>
        /// Value
        /// </summary>
        public decimal? ValueVatExcluded { get; set; }

        /// <summary>
        /// Vat Rate
        /// </summary>
        public string? VatCode { get; set; }

        /// <summary>
        /// Rate
        /// </summary>
        public decimal? VatRate { get; set; }

        /// <summary>
        /// Vat Value
        /// </summary>
        public decimal VatValue { get; set; }

        /// <summary>
        /// Notes
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// Create Time
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// Registration Type
        /// </summary>
        public char RegistrationType { get; set; }

        /// <summary>
        /// Total Document Value
        /// </summary>

        public decimal? TotalDocumentValue { get; set; }

        /// <summary>
        /// Total Document Vat Value
        /// </summary>

        public decimal? TotalDocumentVatValue { get; set; }

        /// <summary>
        /// Store External Code
        /// </summary>

        public string? StoreExternalCode { get; set; }

        /// <summary>
        /// Currency Identifier
        /// </summary>

        public string? CurrencyId { get; set; }

        /// <summary>
        /// Country Vat Code
        /// </summary>
        public string? CountryVatCode { get; set; }

    }
}
