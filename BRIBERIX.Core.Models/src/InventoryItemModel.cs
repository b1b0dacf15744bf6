using System;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// Amount, Balance and OnHand are stored separately and are not computed from Quantity and
    /// UnitCost here, so any code that changes stock has to keep them consistent itself.
    /// </summary>
    public class InventoryItemModel
    {
        public int Id { get; set; }
        public string Name { get; set; } // NAME: Item/Equipment name
        public string Memo { get; set; } // MEMO: Additional notes
        public string Location { get; set; } // LOCATION: e.g., WH1, WH2
        public int Quantity { get; set; } // QUANTITY: Current stock
        public decimal UnitCost { get; set; } // U/COST: Cost per unit
        public decimal Amount { get; set; } // AMOUNT: Total value
        public decimal Balance { get; set; } // BALANCE: Remaining value
        public decimal OnHand { get; set; } // ONHAND: Current stock value
        public bool NeedsRestock { get; set; } // CHECKBOX: Needs restocking
        public bool OutForWarranty { get; set; } // WARRANTY: Out for warranty
        /// <summary>
        /// Not given a default, so an unset value stays DateTime.MinValue.
        /// </summary>
        public DateTime InsertionDate { get; set; } // Insertion date of the item
    }
}
