/*
 * Describes a producer with its id, external id, name and the list of its producer lines.
 */
using DordeTor.Interfaces;
using System.Collections.Generic;

namespace DordeTor.Models
{
    public class Producer : IProductAttribute
    {
        public int ProducerId { get; set; }
        public string ExternalId { get; set; }
        public string Name { get; set; }
        public List<ProducerLine> ProducerLines { get; set; }
    }
}
