/*
 * Records one fulfillment of an order: an id, its creation time and the order rows it covers.
 */
using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class FulfillmentDto
    {
        public string Id { get; set; }
        public DateTime CreateTime { get; set; }
        public List<OrderDetailDTO> FulfillementOrderDetails { get; set; }
    }
}
