/*
 * Describes a purchase order from a supplier: its id, number, order and creation dates, and its
 * rows, each giving a row index, barcode, quantity and product code.
 */
using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class PurchaseOrderRows
    {
        public int RowIndex { get; set; }
        public string Barcode { get; set; }
        public decimal Quantity { get; set; }
        public string ProductCode { get; set; }
    }
    public class PurchaseOrder
    {
        
        public Guid PurchaseOrderID { get; set; }
        public int OrderNumber { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime CreateDate { get; set; }
        public string SupplierCode { get; set; }
        public IList<PurchaseOrderRows> PurchaseOrdersRows { get; set; }



    }
}
