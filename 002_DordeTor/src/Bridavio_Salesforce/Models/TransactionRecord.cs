/*
 * Shapes a receipt and its rows as Transaction__c and BELTELOR_Transaction_Item__c records. Each
 * record class pairs with an attributes class whose read-only type names its sObject.
 */
using System;

namespace DordeTor.Bridavio_Salesforce.Models
{
    public class TransactionAttributes
    {
        public string type { get; } = "Transaction__c";
    }

    /// <summary>
    /// A receipt as Transaction__c, keyed by BELTELOR_RecepitId__c.
    /// </summary>
    public class TransactionRecord
    {
        public TransactionAttributes attributes { get; set; }
        public string BELTELOR_RecepitId__c { get; set; }
        public int BELTELOR_StoreId__c { get; set; }
        public int BELTELOR_CashRegister__c { get; set; }
        /// <summary>
        /// Text, the same type as FidelityRecord's BELTELOR_FidelityCardId__c key; null leaves it
        /// unset.
        /// </summary>
        public string BELTELOR_FidelityCardId__c { get; set; }
        public string BELTELOR_CashierUserName__c { get; set; }
        public string BELTELOR_InvoiceNumber__c { get; set; }
        /// <summary>
        /// Nullable, so a receipt without an invoice keeps it empty, while CreateTime below is a
        /// plain DateTime.
        /// </summary>
        public DateTime? BELTELOR_InvoiceDate__c { get; set; }
        public string BELTELOR_InvoiceContactId__c { get; set; }
        public int BELTELOR_TransactionSign__c { get; set; }
        public string BELTELOR_FiscalPrinterSN__c { get; set; }
        /// <summary>
        /// Used and gained points are nullable, so a receipt without points sends null rather than
        /// 0.
        /// </summary>
        public int? BELTELOR_UsedPoints__c { get; set; }
        public int? BELTELOR_GainedPoints__c { get; set; }
        public int BELTELOR_ReceiptNumbe__c { get; set; }
        public decimal BELTELOR_TotalAmount__c { get; set; }
        public DateTime BELTELOR_CreateTime__c { get; set; }
        public bool BELTELOR_HasVoucher__c { get; set; }
        public string BELTELOR_PaymentType1Name__c { get; set; }
        public string BELTELOR_PaymentType2Name__c { get; set; }
    }

    /// <summary>
    /// A receipt row as BELTELOR_Transaction_Item__c, keyed by ReceiptLineId__c.
    /// </summary>
    public class TransactionItemRecord
    {
        /// <summary>
        /// Nested inside TransactionItemRecord, unlike the other attributes classes, so outside
        /// code names it TransactionItemRecord.TransactionItemAttributes.
        /// </summary>
        public class TransactionItemAttributes
        {
            public string type { get; } = "BELTELOR_Transaction_Item__c";
        }

        public TransactionItemAttributes attributes { get; set; }
        /// <summary>
        /// The row key lacks the BELTELOR_ prefix that the other fields carry; use the name as it
        /// stands.
        /// </summary>
        public string ReceiptLineId__c { get; set; }
        public string ReceiptId__c { get; set; }
        public string BELTELOR_ProductId__c { get; set; }
        public int BELTELOR_Quantity__c { get; set; }
        /// <summary>
        /// Unit value, unit cost and discount are plain decimals, so an unset one goes out as 0.
        /// </summary>
        public decimal BELTELOR_NetUnitValueVatIncluded__c { get; set; }
        public decimal BELTELOR_NetUnitCostVatIncluded__c { get; set; }
        public decimal BELTELOR_DiscountValue__c { get; set; }
        public string BELTELOR_Notes__c { get; set; }
    }
}
