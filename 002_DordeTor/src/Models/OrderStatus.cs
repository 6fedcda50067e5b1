/*
 * Pairs an external code with a status text.
 */
namespace DordeTor.Models
{
    public class OrderStatus
    {
        public string ExternalCode { get; set; }
        public string Status { get; set; }
    }
}
