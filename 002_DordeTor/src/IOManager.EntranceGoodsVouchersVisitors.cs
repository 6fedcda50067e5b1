/*
 * Moves goods receipts, sync timestamps, export marks, vouchers and store visitor counts between
 * the program's models and XPO entities, working mostly through the shared unitOfWork field.
 * Receipts are read out of the entity tables into model lists, and supplier receipts are written
 * back by updating or creating the receipt header and its detail rows. GetTimestamp and
 * SetTimestamp keep one IntegrationTimestamps row per Partner and entity name, and the export
 * helpers add and look up ExportData rows. A voucher's barcode is drawn through a second unit of
 * work inside its own transaction, while the voucher and its movement are built in the shared one.
 * Visitor counts come from an XML report or a slot list and are saved per store and slot time.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DordeTor.Models;
using IposCoreXPO;
using IposCoreXPO.HQR;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using System.IO;
using static DordeTor.IOManager;
using System.Net.Mail;
using System.Linq.Expressions;
using EntranceGoods = DordeTor.Models.EntranceGoods;

namespace DordeTor
{
    public partial class IOManager
    {
        #region Entrance

        /// <summary>
        /// Lists certified receipts that have a delivery document with an external code and were
        /// received, or certified if never received, after fromDate.
        /// </summary>
        internal List<EntranceGoods> GetEntranceGoods(DateTime fromDate)
        {
            var result = new List<EntranceGoods>();

            var entrances = new XPQuery<IposCoreXPO.HQR.EntranceGoods>(unitOfWork);

            // The time tested against fromDate is ReceiveTime when set, else CertifyTime. With
            // fromDate at noon, a receipt received at 11:00 is skipped even if certified at 13:00,
            // while one never received but certified at 13:00 is listed.
            foreach (var item in entrances.Where(x => x.CertifyTime != null &&
                                                      ((x.ReceiveTime != null && x.ReceiveTime > fromDate) ||
                                                       (x.ReceiveTime == null && x.CertifyTime > fromDate)) &&
                                                      x.DeliveryDocumentId.ExternalCode != null))
            {
                // ReceiveTime takes the same fallback as the filter, so a receipt with no receive
                // time reports its certify time in both places.
                var eg = new EntranceGoods
                {
                    DeliveryDocumentId = item.DeliveryDocumentId.DeliveryDocumentId,
                    EntranceGoodsId = item.EntranceGoodsId,
                    StoreCode = item.StoreId.Code,                   
                    StoreId = item.StoreId.StoreId,
                    DocumentNumber = item.DocumentNumber,
                    CertifyTime = item.CertifyTime.Value,
                    ReceiveTime = ((item.ReceiveTime == null) ? item.CertifyTime.Value : item.ReceiveTime.GetValueOrDefault()),
                };
                result.Add(eg);
            }

            return result;
        }

        /// <summary>
        /// Updates or creates one receipt entity per model and its detail rows, then commits.
        /// Details are saved one at a time, so the header and earlier details are already stored if
        /// a later detail fails.
        /// </summary>
        public void CreateEntranceGoodsFromSupplier(List<EntranceGoods> entranceGoods)
        {
            foreach (var eg in entranceGoods)
            {
                // An existing receipt is found by store id, document date and document number
                // together. A change to any of them makes a new receipt.
                var entranceGoodsEntity = new XPQuery<IposCoreXPO.HQR.EntranceGoods>(unitOfWork).FirstOrDefault(x => x.StoreId.StoreId == eg.StoreId && x.DocumentDate == eg.DocumentDate && x.DocumentNumber == eg.DocumentNumber);

                if (entranceGoodsEntity == null)
                {
                    // A new receipt gets a fresh Guid as its key; an existing one keeps its key.
                    entranceGoodsEntity = new IposCoreXPO.HQR.EntranceGoods(unitOfWork);
                    entranceGoodsEntity.EntranceGoodsId = Guid.NewGuid();
                }

                entranceGoodsEntity.DocumentNumber = eg.DocumentNumber;
                entranceGoodsEntity.EntranceNumber = eg.EntranceNumber;
                entranceGoodsEntity.DocumentDate = eg.DocumentDate;
                entranceGoodsEntity.CertifyTime = eg.CertifyTime;
                // CreateTime is reset to now on every call, including updates of a receipt that
                // already exists.
                entranceGoodsEntity.CreateTime = DateTime.Now;

                // The store is set from StoreCode, not from the StoreId used in the match above. A
                // code with no store leaves StoreId null.
                var store = unitOfWork.FindObject<Stores>(CriteriaOperator.Parse("Code=?", eg.StoreCode));
                entranceGoodsEntity.StoreId = store;
                foreach (var egod in eg.EntranceGoodsOrderDetails)
                {
                    // A detail is matched by its row number among the receipt's details, stored or
                    // created during this call, so a resent row updates its detail.
                    var entranceGoodsOrderEntity = entranceGoodsEntity.EntranceGoodsOrderDetailsCollection.FirstOrDefault(x => x.RowNumber == egod.RowIndex);

                    if (entranceGoodsOrderEntity == null)
                    {
                        entranceGoodsOrderEntity = new IposCoreXPO.HQR.EntranceGoodsOrderDetails(unitOfWork);
                        entranceGoodsOrderEntity.EntranceGoodsOrderDetailId = Guid.NewGuid();
                    }

                    // With no matching barcode the detail keeps whatever style it had, which for a
                    // new detail is none.
                    var styleBarcode = unitOfWork.FindObject<StyleBarcodes>(CriteriaOperator.Parse("Barcode = ?", egod.Barcode));

                    if (styleBarcode != null)
                    {
                        entranceGoodsOrderEntity.StyleId = styleBarcode.StyleId;
                    }

                    // LotNumber is looked up as a season code; an unknown lot leaves SeasonId
                    // unchanged.
                    var season = unitOfWork.FindObject<Seasons>(CriteriaOperator.Parse("Code = ?", egod.LotNumber));
                    if (season != null)
                    {
                        entranceGoodsOrderEntity.SeasonId = season.SeasonId;
                    }

                    entranceGoodsOrderEntity.EntranceGoodsId = entranceGoodsEntity;
                    entranceGoodsOrderEntity.RowNumber = egod.RowIndex;
                    // Both the revealed and the document quantity take the arrived quantity.
                    entranceGoodsOrderEntity.RevealedQuantity = egod.ArrivedQuantity;
                    entranceGoodsOrderEntity.DocumentQuantity = egod.ArrivedQuantity;
                    // This commit stores the receipt and this detail before the currency and
                    // purchase order style below are set. Those two are written by the next
                    // commit, either the next detail's or the one after the loop.
                    unitOfWork.CommitChanges();
                    // Every detail gets the EUR currency, whatever the receipt carries.
                    entranceGoodsOrderEntity.OrderCurrencyId = unitOfWork.FindObject<Currencies>(CriteriaOperator.Parse("CurrencyId=?", "EUR"));
                    // An unknown barcode leaves the purchase order style without a style too.
                    entranceGoodsOrderEntity.PurchaseOrderStyleId = new PurchaseOrderStyles(unitOfWork)
                    {
                        PurchaseOrderStyleGuid = Guid.NewGuid(),
                        StyleId = styleBarcode?.StyleId,
                        Quantity = egod.ArrivedQuantity
                    };
                    entranceGoodsEntity.EntranceGoodsOrderDetailsCollection.Add(entranceGoodsOrderEntity);
                }
            }
            // Writes the changes made after the last detail's commit, including a receipt that had
            // no details at all.
            unitOfWork.CommitChanges();
        }

        /// <summary>
        /// Lists receipts with a delivery document whose receive time lies strictly between the two
        /// bounds.
        /// </summary>
        public List<EntranceGoods> GetEntranceGoodsFromHQ(DateTime fromDate, DateTime toDate)
        {
            var result = new List<EntranceGoods>();

            var entrances = new XPQuery<IposCoreXPO.HQR.EntranceGoods>(unitOfWork);

            foreach (var item in entrances.Where(x => x.ReceiveTime > fromDate && x.ReceiveTime < toDate && x.DeliveryDocumentId != null))
            {
                // StoreId is not filled here; only StoreCode identifies the store.
                var eg = new EntranceGoods
                {
                    DeliveryDocumentId = item.DeliveryDocumentId.DeliveryDocumentId,
                    EntranceGoodsId = item.EntranceGoodsId,
                    StoreCode = item.StoreId.Code,
                    DocumentNumber = item.DocumentNumber,
                    CertifyTime = item.CertifyTime.Value,
                    ReceiveTime = ((item.ReceiveTime == null) ? item.CertifyTime.Value : item.ReceiveTime.GetValueOrDefault())
                };
                result.Add(eg);
            }

            return result;
        }

        #endregion Entrance
        #region Common

        /// <summary>
        /// Reads the last saved sync time for this Partner and entity.
        /// </summary>
        protected DateTime GetTimestamp(ApiEntity entity)
        {
            var timestamp = unitOfWork.FindObject<IntegrationTimestamps>(CriteriaOperator.Parse("Partner=? AND EntityName=?", Partner, entity.ToString()));
            if (timestamp == null)
            {
                // With no saved row, the start of the year 2000 is returned, so the first run
                // takes every record after that date.
                return new DateTime(2000, 1, 1);
            }
            else
            {
                return timestamp.Timestamp;
            }
        }

        /// <summary>
        /// Store actual timestamp for the api entity.
        /// </summary>
        /// <param name="entity">entity name</param>
        /// <param name="timestamp"></param>
        protected void SetTimestamp(ApiEntity entity, DateTimeOffset timestamp)
        {
            // There is one timestamp row per Partner and entity name; the first call creates it.
            var entityTimestamp = unitOfWork.FindObject<IntegrationTimestamps>(CriteriaOperator.Parse("Partner=? AND EntityName=?", Partner, entity.ToString()));
            if (entityTimestamp == null)
            {
                entityTimestamp = new IntegrationTimestamps(unitOfWork);
                entityTimestamp.Partner = Partner;
                entityTimestamp.EntityName = entity.ToString();
            }

            // Only the clock time of the offset value is kept, as it reads in its own offset.
            entityTimestamp.Timestamp = timestamp.DateTime;
            // Counts the runs, starting from the field's default on a new row, and records when
            // this one ran.
            entityTimestamp.LastExecutionNumber++;
            entityTimestamp.LastExecutionTime = DateTime.Now;
            unitOfWork.CommitChanges();
        }

        #endregion

        #region Export

        /// <summary>
        /// Adds an entry to the ExportData table to identify data that has already been integrated
        /// </summary>
        /// <param name="type"></param>
        /// <param name="storeId"></param>
        /// <param name="documentNumber"></param>
        /// <param name="documentDate"></param>
        /// <param name="internalKey"></param>
        /// <param name="exportKey"></param>
        protected void MarkDocumentAsExported(string type, int storeId, string documentNumber, DateTime documentDate, string internalKey, string exportKey = null)
        {
            // Each call adds a new row and commits it, with no check for an existing mark, so
            // IsDocumentExported should be asked first to avoid duplicates.
            var exportData = new ExportData(unitOfWork);
            exportData.ExportType = type;
            exportData.StoreId = storeId;
            exportData.DocumentNumber = documentNumber;
            exportData.DocumentDate = documentDate;
            exportData.InternalKey = internalKey;
            exportData.ExportKey = exportKey;
            exportData.ExportTime = DateTime.Now;
            unitOfWork.CommitChanges();
        }

        /// <summary>
        /// Checks whether exists an entry with type and external order number and date
        /// </summary>
        /// <param name="type"></param>
        /// <param name="storeId"></param>
        /// <param name="documentNumber"></param>
        /// <param name="documentDate"></param>
        /// <returns></returns>
        protected bool IsDocumentExported(string type, int storeId, string documentNumber, DateTime documentDate)
        {
            // The given date is cut to its day, so a row matches only if its stored DocumentDate
            // has no time part.
            return new XPQuery<ExportData>(unitOfWork).Where(x => x.StoreId == storeId && x.ExportType == type && x.DocumentNumber == documentNumber && x.DocumentDate == documentDate.Date).Any();
        }

        /// <summary>
        /// Checks whether exists an entry with type and internal key
        /// </summary>
        /// <param name="type"></param>
        /// <param name="internalKey"></param>
        /// <returns></returns>
        protected bool IsDocumentExported(string type, string internalKey)
        {
            // Matches on type and internal key alone, whatever the store, number or date.
            return new XPQuery<ExportData>(unitOfWork).Where(x => x.InternalKey == internalKey && x.ExportType == type).Any();
        }
        #endregion

        #region Vouchers

        public async Task<List<Vouchers>> GetModifiedVouchers(DateTime ts)
        {
            // Returns vouchers activated strictly after ts.
            return await new XPQuery<Vouchers>(unitOfWork).Where(x => x.ActivationTime > ts).ToListAsync();
        }

        /// <summary>
        /// Makes a voucher with its opening movement and returns it. uow runs on its own data layer
        /// and transaction, used only to draw the voucher barcode.
        /// </summary>
        public Vouchers CreateVoucher(decimal discountValue, Currencies currency, Contacts contact, Stores store, int voucherGeneratorId)
        {
            using (UnitOfWork uow = new UnitOfWork(ProgressivesHelper.CreateSimpleDataLayer(out IDisposable[] disposableObjects, ConnectionString)))
            {
                try
                {
                    uow.ExplicitBeginTransaction();

                    // The generator and the Admin user are read through the shared unitOfWork, not
                    // through uow.
                    var voucherGenerator = unitOfWork.FindObject<VoucherGenerators>(CriteriaOperator.Parse("VoucherGeneratorId = ?", voucherGeneratorId));
                    var adminUser = unitOfWork.FindObject<SecuritySystemUser>(CriteriaOperator.Parse("UserName = 'Admin'"));

                    // The voucher is created in the shared unitOfWork, so it belongs to that
                    // session.
                    var voucher = GenerateVoucher(discountValue, uow, unitOfWork, voucherGenerator, currency, adminUser, contact, store);

                    GenerateVoucherMovements(voucher, unitOfWork, voucher.DiscountValue);

                    // Commits only the work done in uow, the barcode draw. The voucher and
                    // movement stay in the shared unitOfWork until its next CommitChanges.
                    uow.ExplicitCommitTransaction();

                    return voucher;
                }
                finally
                {
                    // The data layer's connections are released once the code is drawn.
                    foreach (IDisposable disposable in disposableObjects)
                    {
                        disposable.Dispose();
                    }
                }
            }
        }

        public VoucherMovements GenerateVoucherMovements(Vouchers voucher, UnitOfWork unitOfWork, decimal amount)
        {
            // The movement is created in the class's own unit of work and is not committed here.
            // It carries the full amount with fixed register 0, movement 0, receipt number 1 and
            // no receipt.
            var mov = new VoucherMovements(this.unitOfWork)
            {
                VoucherCode = voucher,
                StoreId = voucher.StoreId,
                CashRegister = 0,
                MovementNumber = 0,
                ReceiptDay = DateTime.Now,
                ReceiptNumber = 1,
                MovementTime = DateTime.Now,
                Value = amount,
                ReceiptId = null
            };
            return mov;
        }

        private Vouchers GenerateVoucher(decimal discountValue, UnitOfWork transactionUnitOfWork, UnitOfWork unitOfWork,
        VoucherGenerators voucherGenerator, Currencies currencyPayment, SecuritySystemUser adminUser, Contacts contact, Stores store)
        {
            // The barcode is an EAN-13 code built with the generator's prefix through the
            // transaction's unit of work.
            var code = ProgressivesHelper.GenerateNewCardBarcodeEAN13(transactionUnitOfWork, "Vouchers", voucherGenerator.Prefix);

            // Takes the highest voucher number so far; the new voucher gets the next one, so with
            // a maximum of 41 it gets 42.
            var maxVoucherNumber = new XPQuery<Vouchers>(unitOfWork).Max(x => x.VoucherNumber);

            // The voucher is valid from today's midnight and expires ValidityDays after now, so 30
            // days gives an expiry 30 days from this moment.
            var voucher = new Vouchers(unitOfWork)
            {
                VoucherCode = code,
                VoucherGeneratorId = voucherGenerator,
                DiscountValue = discountValue,
                DiscountPercentage = 0,
                ActivationTime = DateTime.Now,
                ExpireDate = DateTime.Now.AddDays((double)voucherGenerator.ValidityDays),
                ContactId = contact.ContactId,
                CurrencyId = currencyPayment,
                CreateUserId = adminUser,
                StoreId = store,
                CashRegister = 0,
                VoucherNumber = maxVoucherNumber + 1,
                CreateTime = DateTime.Now,
                ValidityStartDate = DateTime.Now.Date
            };

            return voucher;
        }

        public Vouchers GetVoucherByVoucherCode(string voucherCode)
        {
            // FindObject gives null when no voucher has this code.
            return unitOfWork.FindObject<Vouchers>(CriteriaOperator.Parse("VoucherCode=?", voucherCode));
        }

        #endregion

        #region Metrics
        /// <summary>
        /// Reads one people counter XML report and saves its counts as a single slot for the
        /// report's store.
        /// </summary>
        public void ConvertXMLToStoreVisitorTimeSlot(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Metrics));
            StringReader reader = new StringReader(xml);
            Metrics metrics = (Metrics)serializer.Deserialize(reader);

            // The report's SiteId must equal a store code; otherwise the method throws before
            // anything is saved.
            Stores iposStore = new XPQuery<Stores>(unitOfWork).FirstOrDefault(x => x.Code == metrics.SiteId);

            if (iposStore == null)
            {
                throw new Exception("SiteId " + metrics.SiteId + " is incorrectly configured on the people counter. Cannot find a store with StoreCode=" + metrics.SiteId);
            }

            // The slot time is the report's date plus the time of day of the first interval. A
            // first interval starting at 09:00 gives 09:00 on the report's day, whatever times the
            // later intervals hold.
            var firstIntervalStart = metrics.ReportData.Report.Object.Count.FirstOrDefault().StartTime;
            DateTime slotTime = metrics.ReportData.Report.Date + firstIntervalStart.TimeOfDay;

            StoreVisitorTimeSlot visitorTimeSlot = new StoreVisitorTimeSlot();
            visitorTimeSlot.StoreCode = iposStore.Code;
            visitorTimeSlot.VisitorDate = slotTime;

            foreach (var item in metrics.ReportData.Report.Object.Count)
            {
                // All intervals add into one slot, so a report with intervals of 5 and 7 enters
                // stores 12 in. Each value is converted to a 16-bit integer, so a count beyond
                // that range throws.
                visitorTimeSlot.CountIn += Convert.ToInt16(item.Enters);
                visitorTimeSlot.CountOut += Convert.ToInt16(item.Exits);
            }

            SaveStoreVisitors(visitorTimeSlot);
        }

        /// <summary>
        /// Each slot is saved and committed on its own; an unknown store code throws and stops the
        /// loop, but the slots saved before it stay stored.
        /// </summary>
        public void UpdateIposStoreVisitors(List<StoreVisitorTimeSlot> slotsList)
        {
            foreach (var slot in slotsList)
            {
                SaveStoreVisitors(slot);
            }
        }


        /// <summary>
        /// Finds the store by code, then updates the row for that store and slot time, or creates
        /// it.
        /// </summary>
        private void SaveStoreVisitors(StoreVisitorTimeSlot visitorTimeSlot)
        {
            var iposStore = new XPQuery<Stores>(unitOfWork).FirstOrDefault(x => x.Code == visitorTimeSlot.StoreCode);
            if (iposStore == null)
            {
                throw new Exception("StoreCode " + visitorTimeSlot.StoreCode + " is invalid");
            }

            // A row is matched on its exact date and time, so slots at different times of the same
            // day are kept as separate rows.
            var visitor = new XPQuery<StoreVisitors>(unitOfWork).Where(x => x.Date == visitorTimeSlot.VisitorDate && x.StoreId == iposStore).FirstOrDefault();
            if (visitor != null)
            {
                // The counts are replaced only when one of them differs; otherwise the row is left
                // as it is.
                if (visitor.CountIn != visitorTimeSlot.CountIn || visitor.CountOut != visitorTimeSlot.CountOut)
                {
                    visitor.CountIn = visitorTimeSlot.CountIn;
                    visitor.CountOut = visitorTimeSlot.CountOut;
                }
            }
            else
            {
                visitor = new StoreVisitors(unitOfWork);
                visitor.StoreId = iposStore;
                visitor.Date = visitorTimeSlot.VisitorDate;
                visitor.CountIn = visitorTimeSlot.CountIn;
                visitor.CountOut = visitorTimeSlot.CountOut;
            }

            // Commits after both branches, so each slot is stored as soon as it is handled.
            unitOfWork.CommitChanges();
        }
        #endregion

        /// <summary>
        /// NonPersistent means XPO maps no table for this class; it only carries store prices and
        /// needs a Session to be built.
        /// </summary>
        [NonPersistent]
        public class PricesOut : XPLiteObject
        {
            public string StoreCode;
            public string ProductCode;
            public decimal Price;
            public DateTime ModifyTime;

            public PricesOut(Session session) : base(session)
            {
            }
        }

        /// <summary>
        /// Also unmapped, it carries a style's available stock for one store, by id and by code.
        /// </summary>
        [NonPersistent]
        public class StyleStock : XPLiteObject
        {
            public int StyleId;
            public int StoreId;
            public string StoreCode;
            public decimal AvailableStockQuantity;
            public DateTime ModifyTime;

            public StyleStock(Session session) : base(session)
            {
            }
        }
    }
}
