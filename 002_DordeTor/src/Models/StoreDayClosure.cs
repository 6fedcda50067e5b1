/*
 * Captures one day closure of a store cash register: who closed it and when, notes, and lists of
 * VAT totals, money movements and receipts.
 */
using DordeTor.Interfaces;
using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class StoreDayClosure
    {
        public Guid StoreDayCloseId { get; set; }
        public int StoreId { get; set; }
        public string StoreCode { get; set; }
        public int CashRegister { get; set; }
        public DateTime CreateTime { get; set; }
        public string Username { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// None of the three lists is created here, so each is null until assigned.
        /// </summary>
        public List<StoreDayClosureVats> Vats { get; set; }
        public List<MoneyMovements> MoneyMovements { get; set; }
        public List<Receipt> Receipts { get; set; }
    }

    public class StoreDayClosureVats
    {
        public char DocumentType { get; set; }
        public int VatId { get; set; }
        public string VatCode { get; set; }
        /// <summary>
        /// Held as float, unlike the decimal value fields beside it.
        /// </summary>
        public float VatRate { get; set; }
        public decimal VatValue { get; set; }
        public decimal ValueVatExcluded { get; set; }
        public decimal ValueVatIncluded { get; set; }
    }
}
