/*
 * The product master row. It holds references to the lookup classes in this folder: subfamily,
 * VAT, size class, season, producer line, type, group, nine attributes and unit of measure. It
 * also carries sale and tracking flags, and through two associations its styles and price-list
 * rows. Two static price lists, which the caller sets, apply to every product; from them B2CPrice
 * and ACQPrice pick this product's price out of PriceListsDetailsCollection.
 */
using System;
using System.Linq;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Products : XPLiteObject
    {
        public Products(Session session) : base(session) { }

        [Key]
        public string ProductId { get; set; }
        public string Code { get; set; }
        public string ExternalCode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ProductSubfamilies ProductSubfamilyId { get; set; }
        public Vats VatId { get; set; }
        public SizeClasses SizeClassId { get; set; }
        public Seasons SeasonId { get; set; }
        public ProducerLines ProducerLineId { get; set; }
        public ProductTypes ProductTypeId { get; set; }
        public ProductGroups ProductGroupId { get; set; }
        public ProductAttributes1 Attribute1Id { get; set; }
        public ProductAttributes2 Attribute2Id { get; set; }
        public ProductAttributes3 Attribute3Id { get; set; }
        public ProductAttributes4 Attribute4Id { get; set; }
        public ProductAttributes5 Attribute5Id { get; set; }
        public ProductAttributes6 Attribute6Id { get; set; }
        public ProductAttributes7 Attribute7Id { get; set; }
        public ProductAttributes8 Attribute8Id { get; set; }
        public ProductAttributes9 Attribute9Id { get; set; }
        public UnitsOfMeasure UnitOfMeasureId { get; set; }
        public double? WeightInGrams { get; set; }
        public double? VolumeInCm3 { get; set; }
        public int? ReorderLotSizeMultiplier { get; set; }
        public bool IsPosSaleEnabled { get; set; }
        public bool IsWorkOrderSaleEnabled { get; set; }
        public bool IsDiscountEnabled { get; set; }
        public bool IsEcommerceEnabled { get; set; }
        public bool IsManualVoucher { get; set; }
        public bool IsOutOfStockSaleEnabled { get; set; }
        public bool IsSyncEnabled { get; set; }
        public bool IsPriceChangeRequired { get; set; }
        public bool HasLotNumber { get; set; }
        public bool HasSerialNumber { get; set; }
        public bool MedicalDevice { get; set; }
        public bool IsNickelFree { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? DisableTime { get; set; }
        [Association("Products-Styles")]
        public XPCollection<Styles> StylesCollection => GetCollection<Styles>(nameof(StylesCollection));
        [Association("Products-PriceListsDetails")]
        public XPCollection<PriceListsDetails> PriceListsDetailsCollection => GetCollection<PriceListsDetails>(nameof(PriceListsDetailsCollection));

        /// <summary>
        /// Static, so one value is shared by every Products object in every session, and it is not
        /// a column. While it is null, B2CPrice is null.
        /// </summary>
        public static B2CPriceLists B2CPriceList { get; set; }
        public static PriceLists AcquisitionPriceList { get; set; }
        /// <summary>
        /// Passes the PriceListId of the shared B2C list, or null when no B2C list is set.
        /// </summary>
        public decimal? B2CPrice => GetPrice(B2CPriceList?.PriceListId);
        public decimal? ACQPrice => GetPrice(AcquisitionPriceList);

        /// <summary>
        /// Returns null when no list is given. Otherwise it returns the Price of the first loaded
        /// detail row whose PriceListId equals that list, or null if there is none. For example,
        /// with AcquisitionPriceList = L and rows (L, 12.50) and (M, 9.00), ACQPrice gives 12.50.
        /// Each read scans the collection again.
        /// </summary>
        private decimal? GetPrice(PriceLists priceList) => priceList == null ? null : PriceListsDetailsCollection.FirstOrDefault(x => x.PriceListId == priceList)?.Price;
    }
}
