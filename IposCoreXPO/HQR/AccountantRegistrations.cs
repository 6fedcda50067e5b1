/*
 * Maps one accounting registration row of HQR as an XPO persistent object, linked to its company,
 * store, contact and store day close.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class AccountantRegistrations : XPLiteObject
    {
        public AccountantRegistrations(Session session) : base(session) { }

        /// <summary>
        /// Key(true) makes the integer key generated on save, so new rows need not set it.
        /// </summary>
        [Key(true)]
        public int AccountantRegistrationId { get; set; }
        public Guid AccountantRegistrationGuid { get; set; }
        public Companies CompanyId { get; set; }
        public Stores StoreId { get; set; }
        public Contacts ContactId { get; set; }
        /// <summary>
        /// The association name must match the one on the StoreDayCloses side for XPO to pair the
        /// two ends.
        /// </summary>
        [Association("StoreDayCloses-AccountantRegistrations")]
        public StoreDayCloses StoreDayCloseId { get; set; }
        public int RegistrationNumber { get; set; }
        public int RowNumber { get; set; }
        public DateTime Date { get; set; }
        public string AccountantCause { get; set; }
        public string AccountantCode { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public char DebitCreditSign { get; set; }
        public decimal? ValueVatExcluded { get; set; }
        public string VatCode { get; set; }
        public decimal? VatRate { get; set; }
        /// <summary>
        /// VatValue is a plain decimal while the other VAT fields are nullable, so an unset
        /// VatValue reads 0.
        /// </summary>
        public decimal VatValue { get; set; }
        public string Notes { get; set; }
        public DateTime CreateTime { get; set; }
        public char RegistrationType { get; set; }
        public decimal? TotalDocumentValue { get; set; }
        public decimal? TotalDocumentVatValue { get; set; }
    }
}
