/*
 * Describes one line of a producer; ProducerId refers back to Producer.ProducerId.
 */
using DordeTor.Interfaces;

namespace DordeTor.Models
{
    public class ProducerLine : IProductAttribute
    {
        public int ProducerLineId { get; set; }
        public string ExternalId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int ProducerId { get; set; }
    }
}
