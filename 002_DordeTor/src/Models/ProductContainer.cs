/*
 * Describes a container of products at a store, bound for a delivery store, with a state text,
 * creation and modify times, and rows giving barcode, product code and quantity.
 */
using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class ProductContainer
    {
        public Guid ProductContainerId { get; set; }
        public string ProductContainerName { get; set; }
        public string StoreCode { get; set; }
        public string DeliveryStoreCode { get; set; }
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// Nullable; stays null until a modify time is set.
        /// </summary>
        public DateTime? ModifyTime { get; set; }
        public string ProductContainerState { get; set; }
        public List<ProductContainerDetail> ProductContainerDetails { get; set; }
    }

    public class ProductContainerDetail
    {
        public int? RowNumber { get; set; }
        public string Barcode { get; set; }
        public string ProductCode { get; set; }
        public decimal Quantity { get; set; }
    }
}
