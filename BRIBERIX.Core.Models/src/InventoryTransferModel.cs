using System;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// Locations are free text, so they match InventoryItemModel.Location only if the spelling is
    /// the same.
    /// </summary>
    public class InventoryTransferModel
    {
        public int Id { get; set; }
        public int ItemId { get; set; } // Foreign key to InventoryItemModel
        public string FromLocation { get; set; } // Source warehouse
        public string ToLocation { get; set; } // Destination warehouse
        public int Quantity { get; set; } // Number of items transferred
        public DateTime TransferDate { get; set; } // Date of the transfer
        /// <summary>
        /// Copied name for display; it can drift from the item's current Name.
        /// </summary>
        public string? ItemName { get; set; } // Name of the item being transferred (optional)
    }
}
