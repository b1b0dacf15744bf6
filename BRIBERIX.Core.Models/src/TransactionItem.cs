/*
 * Plain inventory movement record pairing an item with a dated quantity change, the resulting
 * quantity, and type, name and location text.
 */
namespace BRIBERIX.Core.Models
{
    public class TransactionItem
    {
        public int Id { get; set; } // Change Transaction ID
        public int ItemId { get; set; } // Item Table
        public DateTime TransactionDate { get; set; }
        public int QuantityChange { get; set; }
        public int Quantity { get; set; }
        public string? TransactionType { get; set; }
        public string? Name { get; set; }
        public string? Location { get; set; }
    }

}
