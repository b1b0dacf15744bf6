namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// Name is not marked required and has no length limit here.
    /// </summary>
    public class InventoryWarehouseModel
    {
        public int Id { get; set; } // Primary key
        public string Name { get; set; } // Name of the warehouse
    }
}
