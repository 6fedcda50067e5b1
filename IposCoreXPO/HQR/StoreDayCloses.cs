/*
 * The certified close of one store cash register's day, with certify and optional receive times,
 * the closing user and notes. Its VAT summary lines, money movements and accountant registrations
 * are child rows loaded through three associations. Each association name must equal the one on
 * the child's reference property, and nameof keeps the collection names in step with the
 * properties.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class StoreDayCloses : XPLiteObject
    {
        public StoreDayCloses(Session session) : base(session) { }

        [Key(true)]
        public Guid StoreDayCloseId { get; set; }
        public Stores StoreId { get; set; }
        public byte CashRegister { get; set; }
        public DateTime Day { get; set; }
        public DateTime CertifyTime { get; set; }
        public DateTime? ReceivedTime { get; set; }
        public SecuritySystemUser UserId { get; set; }
        public string Notes { get; set; }
        [Association("StoreDayCloses-StoreDayCloseVats")]
        public XPCollection<StoreDayCloseVats> StoreDayCloseVatsCollection => GetCollection<StoreDayCloseVats>(nameof(StoreDayCloseVatsCollection));
        [Association("StoreDayCloses-MoneyMovements")]
        public XPCollection<MoneyMovements> MoneyMovementsCollection => GetCollection<MoneyMovements>(nameof(MoneyMovementsCollection));
        [Association("StoreDayCloses-AccountantRegistrations")]
        public XPCollection<AccountantRegistrations> AccountantRegistrationsCollection => GetCollection<AccountantRegistrations>(nameof(AccountantRegistrationsCollection));
    }
}
