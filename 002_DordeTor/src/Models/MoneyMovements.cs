/*
 * Records one money movement at a store cash register: an amount moved from a source account to a
 * destination account, with its cause, payment, creating user, movement type and notes. Each
 * lookup is carried both as a numeric id and as a code. StoreDayClosure gathers a list of these.
 */
using System;


namespace DordeTor.Models
{
    public class MoneyMovements
    {

        public Guid MoneyMovementId { get; set; }
        public Guid InternalId { get; set; }
        public int StoreId { get; set; }
        public string StoreCode { get; set; }
        public int CompanyId { get; set; }
        public string CompanyCode { get; set; }
        public int CashRegister { get; set; }
        public DateTime CreateTime { get; set; }
        public int CauseId { get; set; }
        public string CauseCode { get; set; }
        public string CauseValue { get; set; }
        public int SourceAccountId { get; set; }
        public string SourceAccountCode { get; set; }
        public int DestinationAccountId { get; set; }
        public string DestinationAccountCode { get; set; }
        public int PaymentId { get; set; }
        public string PaymentCode { get; set; }
        /// <summary>
        /// A plain decimal, with no range or sign check in this class.
        /// </summary>
        public decimal Amount { get; set; }
        public Guid CreateUserId { get; set; }
        public string CreateUserCode { get; set; }
        public string Notes { get; set; }
        public int MoneyMovementTypeId { get; set; }
        public string MoneyMovementTypeCode { get; set; }
        public string PaymentTypeCode { get; set; }



    }
}
