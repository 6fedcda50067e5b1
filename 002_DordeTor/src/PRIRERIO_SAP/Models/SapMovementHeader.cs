using System;
using System.Collections.Generic;

namespace DordeTor.PRIRERIO_SAP.Models
{
    /// <summary>
    /// One stock movement document of a MOV file: the E2MBXYH header and its E2J3XYI rows.
    /// </summary>
    public class SapMovementHeader
    {
        public string DocumentNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime RegistrationDate { get; set; }
        public List<SapMovementRow> Rows { get; set; }
    }

    /// <summary>
    /// One movement row. Store codes are SAP's; the sign of Quantity gives the S/H flag.
    /// </summary>
    public class SapMovementRow
    {
        public string SapStoreCode { get; set; }
        public string DestinationSapStoreCode { get; set; }
        public string CauseCode { get; set; }
        public string ProductCode { get; set; }
        public string ColorCode { get; set; }
        public string SizeCode { get; set; }
        public decimal Quantity { get; set; }
        public string UnitOfMeasureCode { get; set; }
        public bool CompanyIsInConsignment { get; set; }
    }
}
