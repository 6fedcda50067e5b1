using System;
using System.Collections.Generic;

namespace DordeTor.PRIRERIO_SAP.Models
{
    /// <summary>
    /// One accounting document of a COR or INC file: the E2FIKPF header and its E2FISEG rows.
    /// </summary>
    public class SapAccountantRegistrationHeader
    {
        public int AccountantRegistrationId { get; set; }
        public DateTime DocumentDate { get; set; }
        public string CurrencyId { get; set; }
        public string StoreCode { get; set; }
        public List<SapAccountantRegistrationRow> Rows { get; set; }
    }

    /// <summary>
    /// One accounting row. DebitCreditSign 'A' posts Credit, any other sign posts Debit;
    /// RegistrationType (E, F, G, H, V) chooses the account fields.
    /// </summary>
    public class SapAccountantRegistrationRow
    {
        public int RowNumber { get; set; }
        public char DebitCreditSign { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string AccountantCode { get; set; }
        public DateTime DocumentDate { get; set; }
        public decimal ValueVatExcluded { get; set; }
        public string Notes { get; set; }
        public string StoreExternalCode { get; set; }
        public string VatCode { get; set; }
        public char RegistrationType { get; set; }
    }
}
