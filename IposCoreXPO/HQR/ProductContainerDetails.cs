/*
 * One line of a product container: a style and its quantity, with a Guid key generated for new
 * rows. ProductContainerId ties the line to its parent ProductContainers, whose
 * ProductContainerDetailsCollection lists it.
 */
using System;
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class ProductContainerDetails : XPLiteObject
    {
        public ProductContainerDetails(Session session) : base(session) { }

        [Key(true)]
        public Guid ProductContainerDetailId { get; set; }
        [Association("ProductContainers-ProductContainerDetails")]
        public ProductContainers ProductContainerId { get; set; }
        public int RowId { get; set; }
        public Styles StyleId { get; set; }
        public decimal Quantity { get; set; }
    }
}
