using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Stores : XPLiteObject
    {
        public Stores(Session session) : base(session) { }

        [Key(true)]
        public int StoreId { get; set; }
        public string Code { get; set; }
        public string ExternalCode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Companies CompanyId { get; set; }
        public string FiscalCode { get; set; }
        public string VatCode { get; set; }
        public string Address { get; set; }
        public string StreetNumber { get; set; }
        public string ApartmentNumber { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        public Countries CountryId { get; set; }
        public string Tel { get; set; }
        public string Email { get; set; }
        public decimal? LocationLat { get; set; }
        public decimal? LocationLong { get; set; }
        public string BusinessHours { get; set; }
        public DateTime OpenDate { get; set; }
        public DateTime? CloseDate { get; set; }
        /// <summary>
        /// An int count, while other classes store a single cash register number as a byte ranging
        /// from 0 to 255.
        /// </summary>
        public int CashRegisterCount { get; set; }
        public bool IsWarehouse { get; set; }
        public bool IsLaboratory { get; set; }
        public string Notes { get; set; }
    }
}
