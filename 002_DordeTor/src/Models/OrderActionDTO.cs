/*
 * Describes one action on an order, ordered by ActionIndex, with amount, receipt and invoice data;
 * every field except ActionIndex may be null.
 */
using System;

namespace DordeTor.Models
{
    public class OrderActionDTO
    {
        public int ActionIndex { get; set; }
        public string ActionType { get; set; }
        public DateTime? CreateTime { get; set; }
        public decimal? Amount { get; set; }
        public int? ReceiptNumber { get; set; }
        public DateTime? ReceiptDate { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime? InvoiceDate { get; set; }
        /// <summary>
        /// Raw invoice bytes, with no format fixed by this class.
        /// </summary>
        public byte[] InvoiceDocument { get; set; }

    }

}
