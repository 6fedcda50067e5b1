/*
 * Exports point-of-sale data, read through a DevExpress XPO unit of work, into files in a
 * directory taken from configuration. Run sends an operation string to one of three exports: a
 * product catalogue serialized as XML, a single receipt, or a summary of the store's sales and
 * returns between two day closes. The last two are written as text files named with a timestamp
 * and a shared progressive counter. All three exports map internal product subfamily ids to
 * external keys of at least three characters, and derive the family key by dropping the last two
 * characters of the subfamily key.
 */
using DevExpress.Xpo;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

using DordeTor.Dalvifen.Models;

using IposCoreXPO.HQR;

namespace DordeTor.Dalvifen
{
    public class DalvifenIOManager : IOManager {
        /// <summary>
        /// Client id written into the product XML header and used as the prefix of the product file
        /// name.
        /// </summary>
        private int idCliente;
        /// <summary>
        /// The airport, contract and local ids are copied onto the single inventory block of the
        /// product export.
        /// </summary>
        private string idAeropuerto;
        private string idContrato;
        private string idLocal;

        /// <summary>
        /// Target folder for every file this class writes. It is read once in the constructor from
        /// the connection-strings section under "dalvifenSAVIAExportDir", using the null-forgiving
        /// operator.
        /// </summary>
        private string DalvifenExportDir;

        public DalvifenIOManager(string connectionString)
        : base(connectionString, "DALVIFEN", null)
        {
            // The four identifiers are fixed values set here, and nothing else in this class
            // changes them.
            idCliente = 123;
            idAeropuerto = "MyAirport";
            idContrato = "MyContract";
            idLocal = "MyLocal";
    
            // Program.Config must already be loaded when the manager is constructed, because the
            // directory is read here rather than at export time.
            DalvifenExportDir = Program.Config.GetConnectionString("dalvifenSAVIAExportDir")!;
        }
        /// <summary>
        /// Dispatches on the exact operation string. A string that matches no case falls through
        /// the switch and does nothing, with no error raised.
        /// </summary>
        public void Run(string operationType, string objectId)
        {
            switch (operationType)
            {
                // The product export takes no object id, so objectId is ignored here.
                case "EXPORT-PRODUCTS" : 
                    ExportProducts();
                    break;

                case "EXPORT-RECEIPT" :
                    // Receipt and day-close exports need objectId as a Guid string. Null and
                    // unparsable values are rejected with distinct messages before any database
                    // access.
                    if (objectId == null)
                    {
                        throw new Exception("Expecting parameter 'objectId' which was not supplied");
                    }

                    Guid receiptId;
                    if (!Guid.TryParse(objectId, out receiptId))
                    {
                        throw new Exception("The ReceiptId supplied is not a valid Guid");
                    }

                    ExportReceipt(receiptId);
                    break;

                case "EXPORT-DAILYSUMMERYTRANS" :
                    if (objectId == null)
                    {
                        throw new Exception("Expecting parameter 'objectId' which was not supplied");
                    }

                    Guid storeDayCloseId;
                    if (!Guid.TryParse(objectId, out storeDayCloseId))
                    {
                        throw new Exception("The StoreDayCloseId supplied is not a valid Guid");
                    }

                    ExportDailySummaryTransaction(storeDayCloseId);
                    break;
            }
        }

        /// <summary>
        /// Returns the mapping rows whose ExportType is "DALVIFEN-ProductSubfamilies" and whose
        /// InternalKey equals the string form of a product subfamily id. The join acts only as a
        /// filter: it yields the ExportData rows themselves, and rows with no matching subfamily
        /// are dropped.
        /// </summary>
        public List<ExportData> GetExportDataSubfamilies() {
            return unitOfWork.Query<ExportData>()
                    .Join(unitOfWork.Query<ProductSubfamilies>(),
                            ed => new { A = ed.InternalKey, B = ed.ExportType },
                            psf => new { A = psf.ProductSubfamilyId.ToString(), B = "DALVIFEN-ProductSubfamilies" },
                            (ed, psf) => ed)
                    .ToList();
        }

        /// <summary>
        /// Builds the whole catalogue in memory first, so a mapping error on any product aborts the
        /// export before the file is created.
        /// </summary>
        public void ExportProducts()
        {
            articulos articulos = GetAllProducts();
            SerializeProductsToXmlFile(articulos);
        }

        public articulos GetAllProducts()
        {
            // Mapping rows are fetched once and searched in memory for each product, instead of
            // running one query per product.
            List<ExportData> exportDataSubfamilies = GetExportDataSubfamilies();
            var products = unitOfWork.Query<Products>();
            List<articulosInventariosInventarioArticulo> inventarios = new List<articulosInventariosInventarioArticulo>();
            // Every product is exported; nothing here filters by status or store.
            foreach (Products prod in products)
            {
                articulosInventariosInventarioArticulo invprod = new articulosInventariosInventarioArticulo();
                invprod.idArticulo = prod.Code;
                invprod.desCorta = prod.Name;
                invprod.desLarga = prod.Description;
                // The barcode is the first barcode of the product's first style. A product with no
                // styles or no barcodes gets a null idGS1.
                invprod.idGS1 = prod.StylesCollection.FirstOrDefault()?.StyleBarcodesCollection.FirstOrDefault()?.Barcode;

                // When one subfamily has duplicate mapping rows, the first one found is used.
                string? ProductSubfamilyKey = exportDataSubfamilies.FirstOrDefault(ed => ed.InternalKey == prod.ProductSubfamilyId.ProductSubfamilyId.ToString())?.ExportKey;
                // A product whose subfamily has no mapping row stops the whole export with this
                // exception, and the message names the row to add.
                if (ProductSubfamilyKey == null) { throw new Exception($"ProductSubfamilyId {prod.ProductSubfamilyId.ProductSubfamilyId} not present in the mapping table. Add a row with InternalKey={prod.ProductSubfamilyId.ProductSubfamilyId} and ExternalKey=<DALVIFEN Subfamily Id>"); }
                // The trimmed key must have at least three characters, so that a family key
                // remains after the last two are cut off.
                if (ProductSubfamilyKey.Trim().Length < 3) { throw new Exception($"ProductSubfamilyId {prod.ProductSubfamilyId.ProductSubfamilyId} mapping incorrect. SubfamilyId must be at least 3 chars"); }

                invprod.idSubfamilia = ProductSubfamilyKey;
                // The family is the subfamily key minus its last two characters; for example,
                // subfamily "10203" gives family "102".
                invprod.idFamilia = ProductSubfamilyKey.Remove(invprod.idSubfamilia.Length - 2, 2);

                inventarios.Add(invprod);
            }


            // The header date is split into year, two-digit month and two-digit day, so month 3 is
            // written as "03". All products go into one inventory block.
            return new articulos
            {
                version = "1.0",
                cliente = new articulosCliente() { id = idCliente },
                fecha = new articulosFecha()
                {
                    anio = DateTime.Now.Year.ToString(),
                    mes = DateTime.Now.Month.ToString().PadLeft(2, '0'),
                    dia = DateTime.Now.Day.ToString().PadLeft(2, '0'),
                },
                inventarios = new articulosInventarios()
                {
                    inventario = new articulosInventariosInventario()
                    {
                        idAeropuerto = this.idAeropuerto,
                        idContrato = this.idContrato,
                        idLocal = this.idLocal,
                        articulo = inventarios.ToArray()
                    }
                }
            };
        }

        /// <summary>
        /// Serializes with XmlSerializer straight into the file. FileMode.Create overwrites an
        /// existing file of the same name, so a second run in the same month replaces that month's
        /// file.
        /// </summary>
        public void SerializeProductsToXmlFile(articulos articulos) {
            if (articulos == null)
            {
                throw new ArgumentNullException(nameof(articulos));
            }

            XmlSerializer Serializer = new XmlSerializer(typeof(articulos));
            // The name is the client id, the four-digit year, the two-digit month and a fixed
            // suffix; for example, client 123 in month 7 gives "123" + year +
            // "07DeclaraArticulos.xml". The day is not part of the name.
            string name = $"{idCliente}{DateTime.Now.Year}{DateTime.Now.Month.ToString().PadLeft(2, '0')}DeclaraArticulos.xml";
            using FileStream file = new FileStream(Path.Combine(DalvifenExportDir, name), FileMode.Create);
            Serializer.Serialize(file, articulos);
        }

        /// <summary>
        /// The transaction code for the file name is read from the cabeceraTransaccion type itself,
        /// not from the instance built inside GetReceipt.
        /// </summary>
        public void ExportReceipt(Guid receiptId)
        {
            string receipt = GetReceipt(receiptId);
            SaveFileToDisc(receipt, cabeceraTransaccion.COD_TRANSACC.ToString());
        }

        /// <summary>
        /// Builds a venta from one receipt: one article line per movement, one tax line per VAT id
        /// and rate pair, one payment line per payment, and a main body with totals, flight and
        /// customer data. The returned text is whatever venta's ToString produces.
        /// </summary>
        public string GetReceipt(Guid receiptId)
        {
            venta venda = new venta();

            // An unknown id leaves rec null, and the first access to its movements then throws.
            var rec = unitOfWork.Query<Receipts>().FirstOrDefault(x => x.ReceiptId == receiptId);

            List<lineasDeArticulos> lineasDeArticulos = new List<lineasDeArticulos>();
            List<lineasDeImpuestos> lineasDeImpuestos = new List<lineasDeImpuestos>();
            List<lineasDeFormasDePago> lineasDeFormasDePago = new List<lineasDeFormasDePago>();

            // Running totals are filled line by line in the loop and copied to the main body
            // afterwards. N_ARTICULOS sums signed quantities, not line counts.
            decimal IMPNETO_T = 0;
            decimal IMPBRUTO_T = 0;
            decimal IMPIMPUESTOS_T = 0;
            decimal N_ARTICULOS = 0;

            // Movements are processed in receipt row order, so the article lines keep that order.
            foreach (Movements mov in rec.MovementsCollection.OrderBy(x => x.ReceiptRowIndex))
            {
                lineasDeArticulos line = new lineasDeArticulos();
                line.ID_REGISTRO_A = mov.ReceiptRowIndex + 500;
                line.CD_ARTICULO = mov.StyleId.ProductId.Code;
                line.DESC_CORTA = mov.StyleId.ProductId.Name;

                // Uses the base-class key mapping for the subfamily, then applies the same
                // three-character rule and family derivation as the product export.
                string ProductSubfamilyKey = GetExternalKey<string>(mov.StyleId.ProductId.ProductSubfamilyId.ProductSubfamilyId.ToString(), "DALVIFEN-ProductSubfamilies");
                if (ProductSubfamilyKey.Trim().Length < 3) { throw new Exception($"ProductSubfamilyId {mov.StyleId.ProductId.ProductSubfamilyId.ProductSubfamilyId} mapping incorrect. SubfamilyId must be at least 3 chars"); }
                line.TIPO_SUBFAMILIA = ProductSubfamilyKey;
                line.TIPO_FAMILIA = ProductSubfamilyKey.Remove(line.TIPO_SUBFAMILIA.Length - 2, 2);

                // The net amount is rounded to two decimals per line before the sign is applied.
                // For example, quantity 3 at 1.333 gives 3.999, which rounds to 4.00, and on a
                // receipt with TransactionSign -1 it becomes -4.00.
                line.IMPNETO_A = Math.Round(mov.NetUnitValueVatExcluded * mov.Quantity, 2) * mov.ReceiptId.TransactionSign;
                line.IMPBRUTO_A = mov.NetRowValueVatIncluded * mov.ReceiptId.TransactionSign;
                line.TIPO_UDS = 4;
                line.UDS = mov.Quantity * mov.ReceiptId.TransactionSign;
                // The sale value is the gross unit price times quantity, signed and not rounded.
                line.IMPVENTA_A = mov.GrossUnitValueVatIncluded * mov.Quantity * mov.ReceiptId.TransactionSign;

                // The movement's discounts are ordered by promotion and numbered from 1. Only rows
                // 1 to 3 are read below, so any further discount on the same movement is not
                // written.
                var movdisc = mov.MovementDiscountsCollection.OrderBy(x => x.PromotionId).Select((x, index) => new { RowNumber = index + 1, x.PromotionId, x.DiscountValue });

                var movDisc1 = movdisc.FirstOrDefault(x => x.RowNumber == 1);
                if (movDisc1 != null) {
                    // The promotion is looked up again by id to reach the voucher generator code;
                    // a blank is written for a discount without promotion or generator, or a null code.
                    var promotionCode = movDisc1.PromotionId != null ? unitOfWork.Query<Promotions>().FirstOrDefault(x => x.PromotionId == movDisc1.PromotionId.PromotionId)!.TriggerVoucherGeneratorId?.Code : null;
                    line.CD_PROMOCIÓN = promotionCode != null ? promotionCode : " ";
                    line.IMPDESCUENTO_A = movDisc1.DiscountValue;
                    // The percentage is taken against the discount plus IMPBRUTO_A; for example, a
                    // discount of 2 with IMPBRUTO_A of 8 gives 2 / 10 × 100 = 20.
                    line.PERC_DESCUENTO_A = (line.IMPDESCUENTO_A / (line.IMPDESCUENTO_A + line.IMPBRUTO_A)) * 100;
                }
                else
                {
                    // Without a first discount, the code field holds a single space and both
                    // amounts are zero; the second and third slots use the same blank convention.
                    line.CD_PROMOCIÓN = " ";
                    line.IMPDESCUENTO_A = 0;
                    line.PERC_DESCUENTO_A = 0;
                }

                var movDisc2 = movdisc.FirstOrDefault(x => x.RowNumber == 2);
                if (movDisc2 != null)
                {
                    var promotionCode = movDisc2.PromotionId != null ? unitOfWork.Query<Promotions>().FirstOrDefault(x => x.PromotionId == movDisc2.PromotionId.PromotionId)!.TriggerVoucherGeneratorId?.Code : null;
                    line.CD_PROMOCIÓN_2 = promotionCode != null ? promotionCode : " ";
                    line.IMPDESCUENTO2_A = movDisc2.DiscountValue;
                    line.PERC_DESCUENTO2_A = (line.IMPDESCUENTO2_A / (line.IMPDESCUENTO2_A + line.IMPBRUTO_A)) * 100;
                }
                else
                {
                    line.CD_PROMOCIÓN_2 = " ";
                    line.IMPDESCUENTO2_A = 0;
                    line.PERC_DESCUENTO2_A = 0;
                }

                var movDisc3 = movdisc.FirstOrDefault(x => x.RowNumber == 3);
                if (movDisc3 != null)
                {
                    var promotionCode = movDisc3.PromotionId != null ? unitOfWork.Query<Promotions>().FirstOrDefault(x => x.PromotionId == movDisc3.PromotionId.PromotionId)!.TriggerVoucherGeneratorId?.Code : null;
                    line.CD_PROMOCIÓN_3 = promotionCode != null ? promotionCode : " ";
                    line.IMPDESCUENTO3_A = movDisc3.DiscountValue;
                    line.PERC_DESCUENTO3_A = (line.IMPDESCUENTO3_A / (line.IMPDESCUENTO3_A + line.IMPBRUTO_A)) * 100;
                }
                else
                {
                    line.CD_PROMOCIÓN_3 = " ";
                    line.IMPDESCUENTO3_A = 0;
                    line.PERC_DESCUENTO3_A = 0;
                }

                // TIPO_FISCAL is 1 for zero-rated lines and 2 for any other rate.
                line.TIPO_FISCAL = mov.VatRate == 0 ? 1 : 2;
                line.PERC_IMPUESTO_A = Convert.ToDecimal(mov.VatRate);
                // Tax is net times rate divided by 100, rounded per line; for example, net 10.00
                // at rate 21 gives 2.10.
                line.IMP_IMPUESTO_A = Math.Round(mov.NetUnitValueVatExcluded * mov.Quantity * Convert.ToDecimal(mov.VatRate) / 100, 2) * mov.ReceiptId.TransactionSign;

                IMPNETO_T += line.IMPNETO_A;
                IMPBRUTO_T += line.IMPBRUTO_A;
                IMPIMPUESTOS_T += line.IMP_IMPUESTO_A;
                N_ARTICULOS += line.UDS;

                lineasDeArticulos.Add(line);
            }

            // Groups movements by VAT id and rate, numbering the groups in the order they first
            // appear. Each group's value sums the same per-movement rounded, signed tax used for
            // IMP_IMPUESTO_A. The query is deferred, so it runs again when NL_IMPUESTO is counted.
            var movVats = rec.MovementsCollection.GroupBy(x => new { x.VatId, x.VatRate }).Select((g, index) => new { RowNumber = index + 1, g.Key.VatId, g.Key.VatRate, VatValue = g.Sum(m => (Math.Round(m.NetUnitValueVatExcluded * m.Quantity * (decimal)m.VatRate / 100, 2)) * m.ReceiptId.TransactionSign) }).OrderBy(x => x.RowNumber);
            foreach (var vat in movVats)
            {
                lineasDeImpuestos lineaimp = new lineasDeImpuestos();
                lineaimp.ID_REGISTRO_I = vat.RowNumber + 600;
                // Every tax line gets TIPO_IMPUESTO 1, whatever its rate.
                lineaimp.TIPO_IMPUESTO = 1;
                lineaimp.PERC_IMPUESTO_I = Convert.ToDecimal(vat.VatRate);
                lineaimp.IMPIMPUESTO_I = vat.VatValue;

                lineasDeImpuestos.Add(lineaimp);
            }

            // Flight details exist only when the receipt carries a boarding pass. Every field
            // taken from them falls back to a single space.
            FlightInfo? flightInfo = null;
            string? boardingPass = rec.BoardingPass;
            if (boardingPass != null) {
                flightInfo = new DordeTor.Dalvifen.FlightInfo(boardingPass);
            }

            // The internal payment type id is mapped to an integer through the base-class lookup.
            // The conditions below test that mapped value, not the internal id.
            var recPayments = rec.ReceiptPaymentsCollection.Select((x, index) => new { RowNumber = index + 1, PosPaymentTypeId = GetExternalKey<int>(x.PosPaymentTypeId.PosPaymentTypeId.ToString(), "DALVIFEN-PosPaymentTypes"), x.Amount }).OrderBy(x => x.RowNumber);
            foreach (var recpaym in recPayments)
            {
                lineasDeFormasDePago lineapago = new lineasDeFormasDePago();
                lineapago.ID_REGISTRO_P = recpaym.RowNumber + 700;
                lineapago.TIPO_PAGO = recpaym.PosPaymentTypeId;
                // For payment type 7 the customer code is the first two characters of the
                // operating carrier from the boarding pass; without a boarding pass it is blank.
                lineapago.CD_CLIENTE = recpaym.PosPaymentTypeId == 7 && flightInfo != null ? flightInfo.OperatingCarrierDesignator.Substring(0, 2) : " ";
                // Mapped payment type 8 gets ID_TICKET_DESCUENTO 1111, and every other type gets
                // 0.
                lineapago.ID_TICKET_DESCUENTO = recpaym.PosPaymentTypeId == 8 ? 1111 : 0;
                lineapago.IMPBRUTO_P = recpaym.Amount;

                lineasDeFormasDePago.Add(lineapago);
            }

            cuerpoPrincipal cuerpoPrincipal = new cuerpoPrincipal();
            // The main body's record id is the fixed string "000", and CD_TICKET is always 0.
            cuerpoPrincipal.ID_REGISTRO_T = "000";
            cuerpoPrincipal.CD_TICKET = 0;
            cuerpoPrincipal.FECHA_CONTABLE = rec.Day;
            // Any sign other than 1 sets the sale type to 2.
            cuerpoPrincipal.TIPO_VENTA = rec.TransactionSign == 1 ? 1 : 2;

            string? fidelityCardTypeId = null;
            // The card is loaded by key only to reach its card type id, which is then mapped to
            // the external client type.
            if (rec.FidelityCardId != null)
            {
                fidelityCardTypeId = unitOfWork.GetObjectByKey<FidelityCards>(rec.FidelityCardId).FidelityCardTypeId.FidelityCardTypeId.ToString();
            }
            // Client type precedence: the loyalty card's mapped type if there is a card, otherwise
            // 2 when a contact is attached, otherwise 1.
            cuerpoPrincipal.TIPO_CLIENTE = fidelityCardTypeId != null ? GetExternalKey<int>(fidelityCardTypeId, "DALVIFEN-FidelityCardTypes") : (rec.ContactId != null ? 2 : 1);
            cuerpoPrincipal.ORIGEN = flightInfo?.FromCity != null ? flightInfo.FromCity : " ";
            cuerpoPrincipal.DESTINO = flightInfo?.ToCity != null ? flightInfo.ToCity : " ";
            cuerpoPrincipal.NUMVUELO = flightInfo?.FlightNumber != null ? flightInfo.FlightNumber : " ";
            cuerpoPrincipal.IMPNETO_T = IMPNETO_T;
            cuerpoPrincipal.IMPBRUTO_T = IMPBRUTO_T;
            cuerpoPrincipal.IMPIMPUESTOS_T = IMPIMPUESTOS_T;

            // Receipt-level discounts are numbered from 1, and only the first three are written.
            // DiscountPercentage is multiplied by 100, so 0.15 becomes 15.
            var recDiscounts = rec.ReceiptDiscountsCollection.OrderBy(x => x.ReceiptId).Select((x, index) => new { RowNumber = index + 1, x.DiscountValue, x.DiscountPercentage });

            var receiptDisc1 = recDiscounts.FirstOrDefault(x => x.RowNumber == 1);
            if (receiptDisc1 != null)
            {
                cuerpoPrincipal.IMPDESCUENTO_T = receiptDisc1.DiscountValue;
                cuerpoPrincipal.PERC_DESCUENTO_T = receiptDisc1.DiscountPercentage * 100;
            }
            else {
                cuerpoPrincipal.IMPDESCUENTO_T = 0;
                cuerpoPrincipal.PERC_DESCUENTO_T = 0;
            }

            var receiptDisc2 = recDiscounts.FirstOrDefault(x => x.RowNumber == 2);
            if (receiptDisc2 != null)
            {
                cuerpoPrincipal.IMPDESCUENTO2_T = receiptDisc2.DiscountValue;
                cuerpoPrincipal.PERC_DESCUENTO2_T = receiptDisc2.DiscountPercentage * 100;
            }
            else {
                cuerpoPrincipal.IMPDESCUENTO2_T = 0;
                cuerpoPrincipal.PERC_DESCUENTO2_T = 0;
            }

            var receiptDisc3 = recDiscounts.FirstOrDefault(x => x.RowNumber == 3);
            if (receiptDisc3 != null)
            {
                cuerpoPrincipal.IMPDESCUENTO3_T = receiptDisc3.DiscountValue;
                cuerpoPrincipal.PERC_DESCUENTO3_T = receiptDisc3.DiscountPercentage * 100;
            }
            else {
                cuerpoPrincipal.IMPDESCUENTO3_T = 0;
                cuerpoPrincipal.PERC_DESCUENTO3_T = 0;
            }

            // Line counts come from the source collections. NL_ARTICULO equals the number of
            // article lines, because one line is built per movement.
            cuerpoPrincipal.NL_ARTICULO = rec.MovementsCollection.Count();
            cuerpoPrincipal.NL_IMPUESTO = movVats.Count();
            cuerpoPrincipal.NL_FORMAPAGO = rec.ReceiptPaymentsCollection.Count();
            cuerpoPrincipal.N_ARTICULOS = N_ARTICULOS;
            // Nationality is the ISO two-letter code of the contact's country, or a space when
            // there is no contact, country or code.
            cuerpoPrincipal.CODNACIONALIDAD = rec.ContactId?.CountryId?.CodeISO2 != null ? rec.ContactId.CountryId.CodeISO2 : " ";
            // Metadata is split on '|' and its first two tokens feed COD_AENACLI and COD_CLIE_PAX,
            // so the metadata must hold at least two tokens; without metadata both are blank.
            cuerpoPrincipal.COD_AENACLI = DeserializeMetaData(rec.Metadata)[0];
            // The boarding pass itself is not written. Its MD5 hash is stored as 32 uppercase hex
            // characters, or a space when there is no boarding pass.
            cuerpoPrincipal.COD_TARJETA = rec.BoardingPass != null ? CreateMD5(rec.BoardingPass) : " ";
            cuerpoPrincipal.COD_CLIE_PAX = DeserializeMetaData(rec.Metadata)[1];
            cuerpoPrincipal.CORREO_PAX = rec.ContactId?.Email != null ? rec.ContactId.Email : " ";
            cuerpoPrincipal.STATUS_PAX = flightInfo?.PassengerStatus != null ? flightInfo.PassengerStatus : " ";
            cuerpoPrincipal.FECHA_VUELO = flightInfo?.DayOfFlight != null ? flightInfo.DayOfFlight : " ";
            cuerpoPrincipal.NUM_SEAT = flightInfo?.SeatNumber != null ? flightInfo.SeatNumber : " ";
            cuerpoPrincipal.NUM_CHECKIN = flightInfo?.CheckInSequenceNumber != null ? flightInfo.CheckInSequenceNumber : " ";

            cabeceraTransaccion cabeceraTransaccion = new cabeceraTransaccion();
            // Both real date and time fields take the moment of export, not the receipt time.
            cabeceraTransaccion.FECHA_REAL = DateTime.Now;
            cabeceraTransaccion.HORA_REAL = DateTime.Now;

            venda.cabeceraTransaccion = cabeceraTransaccion;
            venda.cuerpoPrincipal = cuerpoPrincipal;
            venda.lineasDeArticulos = lineasDeArticulos;
            venda.lineasDeImpuestos = lineasDeImpuestos;
            venda.lineasDeFormasDePago = lineasDeFormasDePago;
                
            return venda.ToString();
        }

        /// <summary>
        /// Builds the day-close summary text and saves it under the code read from the
        /// cabeceraTransaccionResumen type.
        /// </summary>
        public void ExportDailySummaryTransaction(Guid storeDayCloseId) {
            string closingSale = GetDailySummaryTransaction(storeDayCloseId);
            SaveFileToDisc(closingSale, cabeceraTransaccionResumen.COD_TRANSACC.ToString());
        }

        /// <summary>
        /// Summarises the store's receipt movements created after the previous day close and up to
        /// this close's certify time. They are grouped by mapped subfamily and VAT id, and the main
        /// body carries the overall totals.
        /// </summary>
        public string GetDailySummaryTransaction(Guid storeDayCloseId)
        {
            resumenCierre resumenCierre = new resumenCierre();

            // The close is fetched by id, and its CertifyTime is the upper bound of the window.
            IposCoreXPO.HQR.StoreDayCloses storeDayClose = unitOfWork.Query<StoreDayCloses>().Where(sdc => sdc.StoreDayCloseId == storeDayCloseId).FirstOrDefault()!;
            DateTime previousStoreDayCloseDate = GetPreviousStoreDayCloseDate(storeDayClose);

            // The window is half open: a movement created exactly at the previous close time is
            // left out, while one created exactly at this close's CertifyTime is included.
            // Movements without a receipt are excluded, and the filter matches on store only, not
            // on cash register.
            List<IposCoreXPO.HQR.Movements> movs = unitOfWork.Query<IposCoreXPO.HQR.Movements>().Where(x => x.ReceiptId != null && x.ReceiptId.CreateTime <= storeDayClose.CertifyTime && x.ReceiptId.CreateTime > previousStoreDayCloseDate && x.StoreId == storeDayClose.StoreId).ToList();

            List<lineasDeAgregacion> agregaciones = new List<lineasDeAgregacion>();//contiene a todas las lineas
            // Groups are formed in memory by subfamily and VAT id, and VatRate is taken from the
            // first movement of each group. Counts are of movements, not quantities, split by
            // receipt sign. Gross and net values are multiplied by the sign, while discount totals
            // are summed without it.
            var lineasDeAgregacion = movs.GroupBy(x => new { x.StyleId.ProductId.ProductSubfamilyId, x.VatId }).ToList().Select((g, index) => new { RowNumber = index + 1, ProductSubfamilyId = GetExternalKey<string>(g.Key.ProductSubfamilyId.ProductSubfamilyId.ToString(), "DALVIFEN-ProductSubfamilies"), VatRate = g.Select(m => m.VatRate).FirstOrDefault(), nrArticlesRec = g.Where(m => m.ReceiptId.TransactionSign > 0).Count(), nrArticlesRet = g.Where(m => m.ReceiptId.TransactionSign < 0).Count(), grossValueRec = g.Sum(m => m.ReceiptId.TransactionSign > 0 ? m.NetRowValueVatIncluded * m.ReceiptId.TransactionSign : 0), grossValueRet = g.Sum(m => m.ReceiptId.TransactionSign < 0 ? m.NetRowValueVatIncluded * m.ReceiptId.TransactionSign : 0), netValueRec = g.Sum(m => m.ReceiptId.TransactionSign > 0 ? Math.Round(m.NetUnitValueVatExcluded * m.Quantity, 2) * m.ReceiptId.TransactionSign : 0), netValueRet = g.Sum(m => m.ReceiptId.TransactionSign < 0 ? Math.Round(m.NetUnitValueVatExcluded * m.Quantity, 2) * m.ReceiptId.TransactionSign : 0), discountValueRec = g.Sum(m => m.ReceiptId.TransactionSign > 0 ? m.MovementDiscountsCollection.Sum(md => md.DiscountValue) : 0), discountValueRet = g.Sum(m => m.ReceiptId.TransactionSign < 0 ? m.MovementDiscountsCollection.Sum(md => md.DiscountValue) : 0)  }).OrderBy(x => x.RowNumber);
            foreach (var line in lineasDeAgregacion)
            {
                lineasDeAgregacion aggregationLine = new lineasDeAgregacion();
                // Aggregation lines are numbered 1, 2, 3 and so on, with no offset, unlike the
                // receipt lines.
                aggregationLine.ID_REGISTRO = line.RowNumber;

                // Applies the same three-character rule and family derivation as the other
                // exports, checked after mapping.
                if (line.ProductSubfamilyId.Trim().Length < 3) { throw new Exception($"ProductSubfamilyId {line.ProductSubfamilyId} mapping incorrect. SubfamilyId must be at least 3 chars"); }
                aggregationLine.TIPO_SUBFAMILIA = line.ProductSubfamilyId;
                aggregationLine.TIPO_FAMILIA = line.ProductSubfamilyId.Remove(aggregationLine.TIPO_SUBFAMILIA.Length - 2, 2);
                aggregationLine.TIPO_FISCAL = line.VatRate == 0 ? 1 : 2;
                aggregationLine.ARTICULOS_V = line.nrArticlesRec;
                aggregationLine.IMPBRUTO_VSFZ = line.grossValueRec;
                aggregationLine.IMPNETO_VSFZ = line.netValueRec;
                aggregationLine.IMPDESCUENTO_VSFZ = line.discountValueRec;
                aggregationLine.ARTICULOS_D = line.nrArticlesRet;
                aggregationLine.IMPBRUTO_DSFZ = line.grossValueRet;
                aggregationLine.IMPNETO_DSFZ = line.netValueRet;
                aggregationLine.IMPDESCUENTO_DSFZ = line.discountValueRet;
                // The annulment columns are always written as zero.
                aggregationLine.ARTICULOS_A = 0;
                aggregationLine.IMPBRUTO_ASFZ = 0;
                aggregationLine.IMPNETO_ASFZ = 0;
                aggregationLine.IMPDESCUENTO_ASFZ = 0;
                aggregationLine.ARTICULOS_AD = 0;
                aggregationLine.IMPBRUTO_ADSFZ = 0;
                aggregationLine.IMPNETO_ADSFZ = 0;
                aggregationLine.IMPDESCUENTO_ADSFZ = 0;

                agregaciones.Add(aggregationLine);//adiciono à lista das lineas a linha
            }

            cuerpoPrincipalResumen cuerpoPrincipalResumen = new cuerpoPrincipalResumen();
            cuerpoPrincipalResumen.ID_REGISTRO_T = "000";
            cuerpoPrincipalResumen.CD_OP = 1;
            // The accounting date is the moment of export, not the close's CertifyTime.
            cuerpoPrincipalResumen.FECHA_CONTABLE = DateTime.Now;
            // The first and last ticket numbers are fixed values.
            cuerpoPrincipalResumen.CD_TICKET_I = 1;
            cuerpoPrincipalResumen.CD_TICKET_F = 9;
            // N_VENTAS and N_DEVOLUCIONES count movements on positive and negative receipts, not
            // receipts. Their amounts repeat the per-group formulas over all movements, so each
            // total equals the sum of the matching column across the aggregation lines.
            cuerpoPrincipalResumen.N_VENTAS = movs.Count(x => x.ReceiptId.TransactionSign > 0);
            cuerpoPrincipalResumen.IMPBRUTO_V = movs.Sum(m => m.ReceiptId.TransactionSign > 0 ? m.NetRowValueVatIncluded * m.ReceiptId.TransactionSign : 0);
            cuerpoPrincipalResumen.IMPNETO_V = movs.Sum(m => m.ReceiptId.TransactionSign > 0 ? Math.Round(m.NetUnitValueVatExcluded * m.Quantity, 2) * m.ReceiptId.TransactionSign : 0);
            cuerpoPrincipalResumen.IMPDESCUENTO_V = movs.Sum(m => m.ReceiptId.TransactionSign > 0 ? m.MovementDiscountsCollection.Sum(md => md.DiscountValue) : 0);
            cuerpoPrincipalResumen.N_DEVOLUCIONES = movs.Count(x => x.ReceiptId.TransactionSign < 0);
            cuerpoPrincipalResumen.IMPBRUTO_D = movs.Sum(m => m.ReceiptId.TransactionSign < 0 ? m.NetRowValueVatIncluded * m.ReceiptId.TransactionSign : 0);
            cuerpoPrincipalResumen.IMPNETO_D = movs.Sum(m => m.ReceiptId.TransactionSign < 0 ? Math.Round(m.NetUnitValueVatExcluded * m.Quantity, 2) * m.ReceiptId.TransactionSign : 0);
            cuerpoPrincipalResumen.IMPDESCUENTO_D = movs.Sum(m => m.ReceiptId.TransactionSign < 0 ? m.MovementDiscountsCollection.Sum(md => md.DiscountValue) : 0);
            // Annulments, annulled returns and cancellations are always zero.
            cuerpoPrincipalResumen.N_ANULACIONES = 0;
            cuerpoPrincipalResumen.IMPBRUTO_A = 0;
            cuerpoPrincipalResumen.IMPNETO_A = 0;
            cuerpoPrincipalResumen.IMPDESCUENTO_A = 0;
            cuerpoPrincipalResumen.N_A_DEVOLUCION = 0;
            cuerpoPrincipalResumen.IMPBRUTO_AD = 0;
            cuerpoPrincipalResumen.IMPNETO_AD = 0;
            cuerpoPrincipalResumen.IMPDESCUENTO_AD = 0;
            cuerpoPrincipalResumen.N_CANCELACIONES = 0;
            cuerpoPrincipalResumen.IMPBRUTO_C = 0;
            // Counting runs the deferred group query again, including its key lookups. The result
            // equals the number of aggregation lines added above.
            cuerpoPrincipalResumen.NUM_REG_01 = lineasDeAgregacion.Count();//Numeros de linhas de agregações no body

            cabeceraTransaccionResumen cabeceraTransaccionResumen = new cabeceraTransaccionResumen();
            cabeceraTransaccionResumen.FECHA_REAL = DateTime.Now;
            cabeceraTransaccionResumen.HORA_REAL = DateTime.Now;

            resumenCierre.cabeceraTransaccion = cabeceraTransaccionResumen;
            resumenCierre.cuerpoPrincipal = cuerpoPrincipalResumen;
            resumenCierre.lineasDeAgregacions = agregaciones;

            return resumenCierre.ToString();
        }

        /// <summary>
        /// Finds the latest other close of the same store and cash register certified strictly
        /// before this one. If there is none, the window starts at midnight of this close's certify
        /// date.
        /// </summary>
        private DateTime GetPreviousStoreDayCloseDate(IposCoreXPO.HQR.StoreDayCloses storeDayClose)
        {
            IposCoreXPO.HQR.StoreDayCloses previousStoreDayClose = unitOfWork.Query<StoreDayCloses>().Where(s => s.StoreDayCloseId != storeDayClose.StoreDayCloseId && s.StoreId.StoreId == storeDayClose.StoreId.StoreId && s.CashRegister == storeDayClose.CashRegister && s.CertifyTime < storeDayClose.CertifyTime).OrderByDescending(s => s.CertifyTime).FirstOrDefault()!;
            return previousStoreDayClose != null ? previousStoreDayClose.CertifyTime : storeDayClose.CertifyTime.Date;
        }

        /// <summary>
        /// Both text exports draw from the same progressive key, "ExportReceipt", so receipts and
        /// day summaries share one counter.
        /// </summary>
        private void SaveFileToDisc(string fileContent, string transactionCode)
        {
            string? progressive = GetNextProgressiveAndIncrement("ExportReceipt", DateTime.Now.Year, 1, 1);
            // The name is the 14-digit timestamp, the progressive padded to four digits and the
            // transaction code; for example, progressive 7 becomes 0007, and a longer progressive
            // is not cut. File.WriteAllText replaces any file of the same name.
            string filename = DateTime.Now.ToString("yyyyMMddHHmmss") + progressive.PadLeft(4, '0') + transactionCode + ".txt";
            File.WriteAllText(Path.Combine(DalvifenExportDir, filename), fileContent);
        }

        /// <summary>
        /// Returns the hash as uppercase hexadecimal. The method is static, so it needs no
        /// instance.
        /// </summary>
        public static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = MD5.Create())
            {
                // ASCII encoding turns each non-ASCII character into '?', so such strings hash the
                // same as their '?' forms.
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                return Convert.ToHexString(hashBytes);
            }
        }

        /// <summary>
        /// Splits the metadata on '|' and keeps empty tokens; for example, "A||C" gives "A", "" and
        /// "C". Null metadata yields two single spaces, enough for the two indexes read by
        /// GetReceipt.
        /// </summary>
        public string[] DeserializeMetaData(string? metaData)
        {
            string[] tokens = metaData != null ? metaData.Split('|') : new[] { " ", " " };
            return tokens;
        }
    }
}
