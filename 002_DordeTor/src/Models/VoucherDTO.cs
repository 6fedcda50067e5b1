/*
 * Describes one voucher: number, generator, code, promotion, store and register, discount value
 * and percentage, currency, its times from creation to disable, and a contact.
 */
using System;
using System.Runtime.CompilerServices;

namespace DordeTor.Models
{
    public class VoucherDTO
    {
        public int VoucherNumber { get; set; }
        public int VoucherGeneratorId { get; set; }
        public string VoucherCode { get; set; }
        public int PromotionsId { get; set; }
        /// <summary>
        /// A string here, while the other models in this namespace hold StoreId as an int.
        /// </summary>
        public string StoreId { get; set; }
        public int CashRegister { get; set; }
        public decimal DiscountValue { get; set; }
        public decimal DiscountPercentage { get; set; }
        public string CurrencyId { get; set; }
        public DateTime? CreateTime { get; set; }
        public DateTime? ExpireDate { get; set; }
        public DateTime? ValidityStartDate { get; set; }
        public DateTime? ActivationTime { get; set; }
        public DateTime? DisableTime { get; set; }
        public Guid? ContactId { get; set; }
    }



}
