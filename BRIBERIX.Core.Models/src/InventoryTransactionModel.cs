using System;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// ItemId is a plain int with no navigation property, so this model does not tie it to an
    /// existing item.
    /// </summary>
    public class InventoryTransactionModel
    {
        public int Id { get; set; }
        public int ItemId { get; set; } // Links to InventoryItemModel
        public DateTime TransactionDate { get; set; } // EDITED: Date input
        /// <summary>
        /// Signed: positive values add stock, negative values remove it.
        /// </summary>
        public int QuantityChange { get; set; } // TRANSFER: +/- items moved
        public string TransactionType { get; set; } // RMA, STOCK, TRANSFER, etc.
        public decimal Cost { get; set; } // Cost of the transaction
        public string Customer { get; set; } // Customer associated with the transaction (optional)
    }
}
