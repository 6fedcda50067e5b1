/*
 * Connects an XPO database to the external API models: it writes incoming product families,
 * subfamilies, producers, producer lines and products into the database, and reads suppliers,
 * producers, picking lists, products and prices back out as output models. The constructor runs in
 * a fixed order: it sets up configuration and logging, then the unit of work, then reads the
 * voucher generator id, the defaults and the registry collections. All reads and writes go through
 * the single shared unitOfWork, and each save method commits it. Incoming records are matched to
 * database rows by their ExternalId, which is stored in the row's Code, so each save updates an
 * existing row or creates a new one. ReadDefaults also sets a static price list on Products, and
 * that value is shared by every instance in the process.
 */
using System;
using System.IO;
using System.Linq;
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using Microsoft.Extensions.Configuration;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DordeTor.Models;
using System.Collections.Generic;

namespace DordeTor
{
    public partial class IOManager
    {
        /// <summary>
        /// Read from the configuration's connection-strings section under the key
        /// voucherGeneratorId, so it is null when that key is absent.
        /// </summary>
        public string voucherGeneratorId;
        /// <summary>
        /// The one session for every query and save in this class. Objects it loads or creates stay
        /// tracked until CommitChanges writes them out.
        /// </summary>
        protected UnitOfWork unitOfWork;
        protected string Partner;
        protected string ConnectionString;
        /// <summary>
        /// Filled by ReadDefaults through FindObject on fixed codes, so any of these is null when
        /// the database has no matching row.
        /// </summary>
        protected ProductSubfamilies defaultProductSubfamily;
        protected Vats defaultVat;
        protected SizeClasses defaultSizeClass;
        protected Seasons defaultSeason;
        protected Sizes defaultSize;
        protected Colors defaultColor;
        protected BarcodeTypes defaultBarcodeType;
        protected Countries defaultCountry;
        protected Stores defaultStore;
        protected PriceLists defaultB2CPriceList;
        protected PriceLists defaultACQPriceList;

        /// <summary>
        /// Built once by LoadRegistryCollections over the shared unit of work.
        /// SaveProductSubfamiliesInDb looks up and adds items in productSubfamilies, so subfamilies
        /// it creates are found again by later calls on the same instance.
        /// </summary>
        private XPCollection<ProductFamilies> productFamilies;
        private XPCollection<ProductSubfamilies> productSubfamilies;

        private XPCollection<Vats> vats;

        private XPCollection<ProducerLines> producerLines;

        private XPCollection<UnitsOfMeasure> unitsOfMeasures;

        private XPCollection<ProductGroups> productGroups;

        private XPCollection<ProductTypes> productTypes;

        private XPCollection<SizeClasses> sizeClasses;

        private XPCollection<Seasons> seasons;

        private XPCollection<ProductAttributes1> productAttributes1;

        private XPCollection<ProductAttributes2> productAttributes2;

        private XPCollection<ProductAttributes3> productAttributes3;

        private XPCollection<ProductAttributes4> productAttributes4;

        private XPCollection<ProductAttributes5> productAttributes5;

        private XPCollection<ProductAttributes6> productAttributes6;

        private XPCollection<ProductAttributes7> productAttributes7;

        private XPCollection<ProductAttributes8> productAttributes8;

        private XPCollection<ProductAttributes9> productAttributes9;

        /// <summary>
        /// When unitOfWork is null, the constructor builds its own unit of work on a new default
        /// data layer. Otherwise it uses the caller's unit of work and leaves XpoDefault alone.
        /// </summary>
        public IOManager(string connectionString, string partner, UnitOfWork unitOfWork = null)
        {
            // Runs first because InitLogger may be the code that builds Program.Config, and the
            // voucherGeneratorId lookup below reads it.
            InitLogger(partner);
            LogHelper.LogInfo("");
            LogHelper.LogInfo("[" + partner + "] STARTING PROCESS v22.11.22");

            if (unitOfWork == null)
            {
                // This replaces the process-wide XpoDefault.DataLayer, which the parameterless
                // UnitOfWork then uses. SchemaAlreadyExists makes XPO expect the tables to exist
                // rather than create them.
                XpoDefault.DataLayer = XpoDefault.GetDataLayer(connectionString, AutoCreateOption.SchemaAlreadyExists);
                this.unitOfWork = new UnitOfWork();
            }
            else
            {
                this.unitOfWork = unitOfWork;
            }
            Partner = partner;
            this.ConnectionString = connectionString;
            this.voucherGeneratorId = Program.Config.GetConnectionString("voucherGeneratorId");
            // ReadDefaults is virtual and runs inside the constructor, so an override runs before
            // any field a derived class sets in its own constructor.
            ReadDefaults();
            LoadRegistryCollections();
        }

        /// <summary>
        /// Builds Program.Config only when it is still null. It uses an optional appsettings.json
        /// from the current directory plus environment variables. NLog is then configured from the
        /// section named "logger" plus the partner, for example partner "ABC" reads section
        /// "loggerABC".
        /// </summary>
        private static void InitLogger(string partner)
        {
            try
            {
                //App Config
                if (Program.Config == null)
                {
                    Program.Config = new ConfigurationBuilder()
                        .SetBasePath(Directory.GetCurrentDirectory())
                        .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                        .AddEnvironmentVariables()
                        .Build();
                }

                //Logger
                NLog.LogManager.Configuration = new NLog.Extensions.Logging.NLogLoggingConfiguration(Program.Config
                    .GetSection("logger" + partner));
            }
            catch (Exception ex)
            {
                // A bad or missing logger section is only logged, so construction still continues.
                // A configuration that could not be built is thrown on.
                LogHelper.LogError("Error reading logger configuration", ex);
                if (Program.Config == null) throw;
            }
        }

        /// <summary>
        /// Each collection is bound to the shared unit of work, so objects read through it are the
        /// same tracked instances that the save methods change.
        /// </summary>
        private void LoadRegistryCollections()
        {
            productFamilies = new XPCollection<ProductFamilies>(unitOfWork);
            productSubfamilies = new XPCollection<ProductSubfamilies>(unitOfWork);

            producerLines = new XPCollection<ProducerLines>(unitOfWork);

            unitsOfMeasures = new XPCollection<UnitsOfMeasure>(unitOfWork);

            productGroups = new XPCollection<ProductGroups>(unitOfWork);

            productTypes = new XPCollection<ProductTypes>(unitOfWork);

            vats = new XPCollection<Vats>(unitOfWork);

            sizeClasses = new XPCollection<SizeClasses>(unitOfWork);

            seasons = new XPCollection<Seasons>(unitOfWork);

            productAttributes1 = new XPCollection<ProductAttributes1>(unitOfWork);

            productAttributes2 = new XPCollection<ProductAttributes2>(unitOfWork);

            productAttributes3 = new XPCollection<ProductAttributes3>(unitOfWork);

            productAttributes4 = new XPCollection<ProductAttributes4>(unitOfWork);

            productAttributes5 = new XPCollection<ProductAttributes5>(unitOfWork);

            productAttributes6 = new XPCollection<ProductAttributes6>(unitOfWork);

            productAttributes7 = new XPCollection<ProductAttributes7>(unitOfWork);

            productAttributes8 = new XPCollection<ProductAttributes8>(unitOfWork);

            productAttributes9 = new XPCollection<ProductAttributes9>(unitOfWork);
        }

        /// <summary>
        /// Legge quali sono i defaults.
        /// </summary>
        protected virtual void ReadDefaults()
        {
            // Stores the price list that is valid now for the store with id 1 in a static property
            // of Products, so it applies to every IOManager in the process, not just this one.
            IposCoreXPO.HQR.Products.B2CPriceList = GetB2CPriceList(unitOfWork, 1);

            // Each default is the object whose Code or CodeISO2 equals a fixed value. FindObject
            // gives null when nothing matches, so callers must allow for missing defaults.
            defaultProductSubfamily = unitOfWork.FindObject<ProductSubfamilies>(CriteriaOperator.Parse("Code='-'"));
            defaultVat = unitOfWork.FindObject<Vats>(CriteriaOperator.Parse("Code='22'"));
            defaultSizeClass = unitOfWork.FindObject<SizeClasses>(CriteriaOperator.Parse("Code='-'"));
            defaultSeason = unitOfWork.FindObject<Seasons>(CriteriaOperator.Parse("Code='-'"));
            defaultSize = unitOfWork.FindObject<Sizes>(CriteriaOperator.Parse("Code='-'"));
            defaultColor = unitOfWork.FindObject<Colors>(CriteriaOperator.Parse("Code='-'"));
            defaultBarcodeType = unitOfWork.FindObject<BarcodeTypes>(CriteriaOperator.Parse("Code='E13'"));
            defaultCountry = unitOfWork.FindObject<Countries>(CriteriaOperator.Parse("CodeISO2='IT'"));

            // The store whose primary key is 1, or null if that key is absent.
            defaultStore = unitOfWork.GetObjectByKey<Stores>(1);


            #region Default PriceLists
            // These are looked up by Code in PriceLists. This is unlike the date-bounded
            // B2CPriceLists lookup at the top of this method.
            defaultB2CPriceList = unitOfWork.FindObject<PriceLists>(CriteriaOperator.Parse("Code='B2C'"));

            defaultACQPriceList = unitOfWork.FindObject<PriceLists>(CriteriaOperator.Parse("Code='ACQ'"));
            #endregion Default PriceLists
        }

        /// <summary>
        /// Finds the B2CPriceLists row whose store key equals storeId and whose StartDate–EndDate
        /// range contains the current time, with both ends inclusive under BETWEEN. If none
        /// matches, the result is null. If several match, FindObject returns just one of them.
        /// </summary>
        public static B2CPriceLists GetB2CPriceList(UnitOfWork unitOfWork, int storeId)
        {
            var filter = CriteriaOperator.Parse("StoreId.StoreId = ? AND ? BETWEEN (StartDate, EndDate)", storeId, DateTime.Now);
            return unitOfWork.FindObject<B2CPriceLists>(filter);
        }

        public List<PriceOut> GetPrices(string? storeCode, DateTime updatedBefore, DateTime updatedAfter)
        {
            // Rows are filtered on PLD.ModifyTime between @p1 (updatedAfter) and @p2 (updatedBefore).
            // When @p0 is null, the store filter is skipped and rows for all stores are returned.
            var queryText = @"
                    select s.Code,P.Code,pld.NetPrice,pld.ModifyTime
                    from B2CPriceLists b2cp
                        join Stores S 
                    on b2cp.StoreId = s.StoreId
                        join PriceLists pl
                    on pl.PriceListId = b2cp.PriceListId
                        join PriceListsDetails pld
                    join Products P
                        on P.ProductId = PLD.ProductId
                    on pl.PriceListId = pld.PriceListId
                        where
                            ((s.Code = @p0 AND @p0 is not null) OR @p0 is null)
                            and PLD.ModifyTime between @p1 and @p2";

            // Arguments are positional, so storeCode binds @p0, updatedAfter binds @p1 and
            // updatedBefore binds @p2. BETWEEN includes both ends here, unlike the half-open
            // windows in GetProducts and GetPickingListsFromDB. ToList runs the query now and
            // copies each row into a PriceOut.
            return this.unitOfWork.GetObjectsFromQuery<PricesOut>(queryText, storeCode, updatedAfter, updatedBefore)
                .Select(x => new PriceOut()
                {
                    StoreCode = x.StoreCode,
                    ProductCode = x.ProductCode,
                    Price = x.Price,
                    ModifyTime = x.ModifyTime,
                }).ToList();

        }

        /// <summary>
        /// The list must not be null, because the foreach dereferences it. Families and subfamilies
        /// that are missing from the input are left as they are: they are neither removed nor
        /// disabled.
        /// </summary>
        public virtual void SaveProductFamiliesAndSubfamiliesInDb(IList<Models.ProductFamily>? apiProductFamilies)
        {
            // Fresh collections are used here instead of the class fields, so rows added here are
            // not seen through productFamilies or productSubfamilies.
            var LEproductFamilies = new XPCollection<ProductFamilies>(unitOfWork);
            var LEproductSubfamilies = new XPCollection<ProductSubfamilies>(unitOfWork);

            foreach (var apiProductFamily in apiProductFamilies)
            {
                //Search in LE
                var LEproductFamily = LEproductFamilies.FirstOrDefault(x => x.Code == apiProductFamily.ExternalId);
                //If not found, is a new productFamily. Must be created
                if (LEproductFamily == null)
                {
                    // The new family is added to LEproductFamilies, so a duplicate ExternalId
                    // later in the same input updates it instead of creating a second row.
                    LEproductFamily = new ProductFamilies(unitOfWork);
                    LEproductFamilies.Add(LEproductFamily);
                }

                //update main fields
                LEproductFamily.Code = apiProductFamily.ExternalId;
                LEproductFamily.Name = apiProductFamily.Name;
                // Each family in the input is marked enabled and inventoriable, even if it was
                // disabled before.
                LEproductFamily.IsEnabled = true;
                LEproductFamily.IsInventoriable = true;


                #region Now check the subfamilies
                // A family with a null subfamily list just updates its own fields.
                if (apiProductFamily.ProductSubfamilies != null)
                    foreach (var apiProductSubfamily in apiProductFamily.ProductSubfamilies)
                    {
                        //Search in LE
                        var LEproductSubfamily = LEproductSubfamilies.FirstOrDefault(x => x.Code == apiProductSubfamily.ExternalId);
                        //If not found, is a new productSubfamily. Must be created
                        if (LEproductSubfamily == null)
                        {
                            LEproductSubfamily = new ProductSubfamilies(unitOfWork);
                            LEproductSubfamilies.Add(LEproductSubfamily);
                        }
                        LEproductSubfamily.Code = apiProductSubfamily.ExternalId;
                        LEproductSubfamily.Name = apiProductSubfamily.Name;
                        LEproductSubfamily.IsEnabled = true;
                        LEproductSubfamily.ProductFamilyId = LEproductFamily;
                    }
                #endregion
                // Changes are committed once per family. If a later family throws, the families
                // before it are already saved.
                unitOfWork.CommitChanges();
            }

        }
        /// <summary>
        /// Code and IsEnabled are set only when a subfamily is created. Name and parent family are
        /// overwritten on every call. The list must not be null.
        /// </summary>
        public virtual void SaveProductSubfamiliesInDb(IList<Models.ProductSubfamily>? apiProductSubfamilies)
        {
            foreach (var apiProductSubfamily in apiProductSubfamilies)
            {
                var LEproductSubfamily = productSubfamilies.FirstOrDefault(x => x.Code == apiProductSubfamily.ExternalId);
                if (LEproductSubfamily == null)
                {
                    LEproductSubfamily = new ProductSubfamilies(unitOfWork);
                    LEproductSubfamily.Code = apiProductSubfamily.ExternalId;
                    LEproductSubfamily.IsEnabled = true;
                    productSubfamilies.Add(LEproductSubfamily);
                }

                LEproductSubfamily.Name = apiProductSubfamily.Name;
                // The parent family is looked up by code through a query on the unit of work, not
                // from the productFamilies field.
                LEproductSubfamily.ProductFamilyId =
                    unitOfWork.Query<ProductFamilies>().FirstOrDefault(x => x.Code == apiProductSubfamily.ExternalFamilyId);

                // An unknown family code throws before CommitChanges, so the subfamily changes
                // made in this call are not committed here.
                if (LEproductSubfamily.ProductFamilyId == null)
                    RaiseEntityNotExists("ProductFamily", apiProductSubfamily.ExternalFamilyId);

            }
            unitOfWork.CommitChanges();
        }
        /// <summary>
        /// Producers and their lines are upserted by ExternalId. Everything is written in one
        /// commit at the end, so an exception partway through commits nothing from this call. The
        /// list must not be null.
        /// </summary>
        public virtual void SaveProducerAndProducerLinesInDb(IList<Models.Producer>? apiProducers)
        {
            var LEproducers = new XPCollection<Producers>(unitOfWork);
            var LEproducerLines = new XPCollection<ProducerLines>(unitOfWork);

            foreach (var apiProducer in apiProducers)
            {
                // search the producer in LE db
                var LEproducer = LEproducers.FirstOrDefault(x => x.Code == apiProducer.ExternalId);
                // if not found create it new
                if (LEproducer == null)
                {
                    LEproducer = new Producers(unitOfWork);
                    LEproducers.Add(LEproducer);
                }
                // update data
                LEproducer.Code = apiProducer.ExternalId;
                LEproducer.Name = apiProducer.Name;

                if (apiProducer.ProducerLines != null)
                    foreach (var apiProducerLine in apiProducer.ProducerLines)
                    {
                        // Lines are matched by Code across all producers, so a line that already
                        // exists under another producer is moved to the current one.
                        var LEproducerLine = LEproducerLines.FirstOrDefault(x => x.Code == apiProducerLine.ExternalId);
                        if (LEproducerLine == null)
                        {
                            LEproducerLine = new ProducerLines(unitOfWork);
                            LEproducerLines.Add(LEproducerLine);
                        }
                        LEproducerLine.ProducerId = LEproducer;
                        LEproducerLine.Code = apiProducerLine.ExternalId;
                        LEproducerLine.Name = apiProducerLine.Name;

                    }
            }
            unitOfWork.CommitChanges();
        }


        /// <summary>
        /// Recupera la lista dei supplier
        /// </summary>
        public List<Supplier> GetSuppliersFromDB()
        {
            // Loads every company and filters in memory for type code "SUP". Each company's Type
            // and each supplier's CountryId are dereferenced without a null check, so both must be
            // set.
            List<Supplier> suppliers = new List<Supplier>();
            XPCollection<Companies> companies = new(unitOfWork);
            foreach (Companies company in companies.Where(x => x.Type.Code == "SUP"))
            {
                Supplier newSupplier = new()
                { 
                    CompanyId = company.CompanyId,
                    Code = company.Code,
                    ExternalCode = company.ExternalCode,
                    Name = company.Name,
                    Description = company.Description,
                    VatCode = company.VatCode,
                    FiscalCode = company.FiscalCode,
                    Address = company.Address,
                    PostalCode = company.PostalCode,
                    City = company.City,
                    RegionCode = company.RegionCode,
                    CountryISO = company.CountryId.Code,
                    Tel = company.Tel,
                    Fax = company.Fax,
                    Email = company.Email
                };
                suppliers.Add(newSupplier);
            }
            return suppliers;
        }


        /// <summary>
        /// Recupera la lista dei producer
        /// </summary>
        public List<Producer> GetProducersFromDb()
        {

            // Each producer is returned with all of its lines. A line's Code fills both ExternalId
            // and Code in the output.
            XPCollection<Producers> producers = new(unitOfWork);
            List<Producer> outputProducers = new List<Producer>();
            foreach (Producers producer in producers)
            {
                Producer p = new Producer()
                {
                    ProducerId = producer.ProducerId,
                    ExternalId = producer.Code,
                    Name = producer.Name,
                    ProducerLines = new List<ProducerLine>()
                };

                foreach (ProducerLines pl in producer.ProducerLinesCollection)
                {
                    p.ProducerLines.Add(new ProducerLine()
                    {
                        ProducerLineId = pl.ProducerLineId,
                        ExternalId = pl.Code,
                        Code = pl.Code,
                        Name = pl.Name,
                        ProducerId = pl.ProducerId.ProducerId
                    });
                }
                outputProducers.Add(p);
            }

            return outputProducers;
        }
        /// <summary>
        /// Return the list of available picking lists. A picking list is characterised by the external document as starting reference. 
        /// Each external document produces two picking lists: 
        /// 1. movements requested to exit the merch (of type PIL).
        /// 2. movements registered as inventory movement charged to a third partner that sends the merch (PAL). 
        /// </summary>
        /// <returns>list of headers and details of available picking lists</returns>
        public List<ProductContainer> GetPickingListsFromDB(DateTime fromDate, DateTime toDate)
        {
            // Each matching container is returned with all of its detail rows. For each row, the
            // product code comes from the row's style and the barcode, when present, from a
            // barcode of that style.
            List<ProductContainer> pickingLists = new();

            var pcQuery = new XPQuery<ProductContainers>(unitOfWork);

            // fromDate is included and toDate left out, so consecutive windows that share their
            // boundary read each row once. The type codes are compared case-insensitively through
            // ToUpper.
            foreach (ProductContainers pc in pcQuery.Where(x => ((x.ModifyTime >= fromDate && x.ModifyTime < toDate) && (x.ProductContainerTypeId.Code.ToUpper() == "PIL" || x.ProductContainerTypeId.Code.ToUpper() == "PAL"))))
            {
                var pickingList = new Models.ProductContainer()
                {
                    ProductContainerId = pc.ProductContainerId,
                    ProductContainerName = pc.ProductContainerName,
                    StoreCode = pc.StoreId.Code,
                    DeliveryStoreCode = pc.DeliveryStoreId?.Code, //Può essere null
                    CreateTime = pc.CreateTime,
                    ModifyTime = pc.ModifyTime,
                    ProductContainerDetails = new List<Models.ProductContainerDetail>()
                };

                foreach (ProductContainerDetails pcd in pc.ProductContainerDetailsCollection)
                {
                    // One extra query runs for every detail row. If a style has several barcodes,
                    // FindObject returns just one of them, and no preference is given to a default
                    // one. When the style has no barcode, Barcode stays unset.
                    var styleBarcode = unitOfWork.FindObject<StyleBarcodes>(CriteriaOperator.Parse("StyleId=?", pcd.StyleId));
                    var detail = new Models.ProductContainerDetail()
                    {
                        ProductCode = pcd.StyleId.ProductId.Code,
                        Quantity = pcd.Quantity,
                        RowNumber = pcd.RowId,

                    };
                    if (styleBarcode != null)
                    {
                        detail.Barcode = styleBarcode.Barcode;
                    }
                    pickingList.ProductContainerDetails.Add(detail);
                }

                pickingLists.Add(pickingList);
            }


            return pickingLists;
        }

        
        /// <summary>
        /// Always throws, for example ("ProductFamily", "F01") gives "ProductFamily with ExternalId
        /// F01 does not exist in HQR".
        /// </summary>
        private void RaiseEntityNotExists(string entityName, string value)
        {
            var message = $"{entityName} with ExternalId {value} does not exist in HQR";
            throw new Exception(message);
        }

        /// <summary>
        /// Saves a list of CreateUpdateProductDTOs
        /// </summary>
        public virtual void SaveProductsInDb(IList<Models.CreateUpdateProductDTO> apiProducts)
        {
            // Each product is handed to CreateOrUpdateProduct, and there is one commit after the
            // loop. If any product throws, this method commits none of them.
            int i = 0;
            foreach (var apiProduct in apiProducts)
            {
                CreateOrUpdateProduct(apiProduct);

                //Console
                i++;
                // Progress is printed every 100 items and at the last one. For 250 products, lines
                // appear at 100, 200 and 250.
                if (i % 100 == 0 || i == apiProducts.Count)
                {
                    Console.WriteLine($"Processed {i} / {apiProducts.Count}");
                }
            }

            //Commit
            unitOfWork.CommitChanges();
        }

        public List<ProductDTO> GetProducts(DateTime updateAfter, DateTime updateBefore)
        {

            List<ProductDTO> products = new List<ProductDTO>();


            // The lower bound is included and the upper one left out, so consecutive windows that
            // share their boundary read each product once. The argument order here is (after,
            // before), which is the reverse of GetPrices.
            foreach (IposCoreXPO.HQR.Products p in unitOfWork.Query<IposCoreXPO.HQR.Products>().Where(x => x.ModifyTime >= updateAfter && x.ModifyTime < updateBefore))
            {
                ProductDTO product = new ProductDTO() { 
                    ProductId = p.ProductId,
                    Code = p.Code,
                    Name = p.Name,
                    ProductSubfamilyId = p.ProductSubfamilyId.ProductSubfamilyId,
                    ProductSubfamilyCode = p.ProductSubfamilyId.Code,
                };


                product.ProducerLineId = p.ProducerLineId?.ProducerLineId;
                product.UnitOfMeasureId = p.UnitOfMeasureId?.UnitOfMeasureId;
                product.UnitOfMeasureCode = p.UnitOfMeasureId?.Code;
                product.WeightInGrams = (decimal?)p.WeightInGrams;
                product.ReorderLotSizeMultiplier = p.ReorderLotSizeMultiplier;
                product.VolumeInCm3 = (decimal?) p.VolumeInCm3;
                product.CreateTime = p.CreateTime;
                product.UpdateTime = p.ModifyTime;
                product.Styles = new List<StylesOut>();

                // Every style of the product is listed. ColorId and SizeId are dereferenced
                // directly, so each style needs both.
                foreach (Styles s in p.StylesCollection)
                {
                    var styleOut = new StylesOut() { 
                        StyleId = s.StyleId,
                        Color = s.ColorId.Name,
                        Size = s.SizeId.Code,
                    };
                    // Uses the first barcode flagged IsDefault. When no barcode is flagged, the
                    // style's Barcode is left unset.
                    var defaultBarcode = s.StyleBarcodesCollection.FirstOrDefault(x => x.IsDefault == true);
                    if (defaultBarcode != null)
                    {
                        styleOut.Barcode = defaultBarcode.Barcode;
                    }
                    product.Styles.Add(styleOut);
                }
                products.Add(product);
            }

            return products;
        }
    }
}
