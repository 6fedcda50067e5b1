/*
 * Header of a product container. It links a container type, an owning store and a delivery store
 * (both Stores objects) and carries creation and optional modification times.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class ProductContainers : XPLiteObject
    {
        public ProductContainers(Session session) : base(session) { }

        [Key(true)]
        public Guid ProductContainerId { get; set; }
        public string ProductContainerName { get; set; }
        public ProductContainerTypes ProductContainerTypeId { get; set; }
        public Stores StoreId { get; set; }
        public Stores DeliveryStoreId { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? ModifyTime { get; set; }
        /// <summary>
        /// Loads the ProductContainerDetails rows whose ProductContainerId is this object. The
        /// association name must match the one on that property, and nameof keeps the name passed
        /// to GetCollection equal to the property's name.
        /// </summary>
        [Association("ProductContainers-ProductContainerDetails")]
        public XPCollection<ProductContainerDetails> ProductContainerDetailsCollection => GetCollection<ProductContainerDetails>(nameof(ProductContainerDetailsCollection));
    }
}
