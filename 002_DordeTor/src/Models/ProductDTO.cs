/*
 * Describes a product with its codes, name, subfamily, producer line, unit of measure, weight,
 * volume, reorder lot multiplier, timestamps and styles.
 */
using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class ProductDTO
    {
        public string ProductId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A plain int, so it reads 0 when unset, while ProducerLineId and UnitOfMeasureId are
        /// nullable and read null.
        /// </summary>
        public int  ProductSubfamilyId { get; set; }
        public string  ProductSubfamilyCode { get; set; }
        public Int32?  ProducerLineId { get; set; }
        public Int32?  UnitOfMeasureId { get; set; }
        public string  UnitOfMeasureCode { get; set; }
        public decimal? WeightInGrams { get; set; }
        public int?  ReorderLotSizeMultiplier { get; set; }
        public decimal?  VolumeInCm3 { get; set; }
        public DateTime?  CreateTime { get; set; }
        public DateTime?  UpdateTime { get; set; }
        public IList<StylesOut> Styles { get; set; }
    }
}
