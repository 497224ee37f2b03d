using Carbon.Online.Inventory;
using Carbon.Online.Market;

namespace Systems.Online.Inventory
{
    /// <summary>
    /// One change made to the inventory: its outcome, the item, and the quantity gained or lost.
    /// </summary>
    public class ProfileInventoryUpdate : IProfileInventoryUpdate
    {
        public InventoryRequestStatus Status { get; private set; }
        public MarketCatalogItemID UniqueID { get; private set; }
        public string AttributeID { get; private set; }
        public InventoryUpdateType UpdateType { get; private set; }
        public int QuantityChange { get; private set; }

        public ProfileInventoryUpdate(InventoryRequestStatus status, MarketCatalogItemID uniqueID, string attributeID, InventoryUpdateType updateType, int quantityChange)
        {
            Status = status;
            UniqueID = uniqueID;
            AttributeID = attributeID;
            UpdateType = updateType;
            QuantityChange = quantityChange;
        }
    }
}
