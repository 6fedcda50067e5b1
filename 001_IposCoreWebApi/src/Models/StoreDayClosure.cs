using System;
using System.Collections.Generic;

namespace IposCoreWebApi.Models
{
    /// <summary>
    /// Store DayClosure
    /// </summary>
    public class StoreDayClosure
    {
        /// <summary>
        /// StoreDayClosure unique identifier
        /// </summary>
        public Guid StoreDayCloseId { get; set; }

        /// <summary>
        /// Store identifier
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Store 3rd Code
        /// </summary>
        public string? StoreCode { get; set; }

        /// <summary>
        /// CashRegister
        /// </summary>
        public int CashRegister { get; set; }

        /// <summary>
        /// StoreDayClosure creation date/time
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// UserName
        /// </summary>
        public string? Username { get; set; }

        /// <summary>
        /// Notes
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// Store DayClosure Vats
        /// </summary>
        public List<StoreDayClosureVats> Vats { get; set; }

        /// <summary>
        /// Money Movements (Final day cash)
        /// </summary>
        public List<MoneyMovements> MoneyMovements { get; set; }

        /// <summary>
        /// Receipts of the cash register since the previous closure
        /// </summary>
        public List<Receipt> Receipts { get; set; }

    }
}
