/*
 * Records one refund with its id, creation time and the order rows it returns.
 */
using System;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class RefundsDTO
    {
        public string Id { get; set; }
        public DateTime CreateTime { get; set; }
        public List<OrderDetailDTO> RefundOrderDetails { get; set; }
    }
}
