using System.Collections.Generic;

using Carbon.Online.Market;

namespace Carbon.Online.Inventory
{
    /// <summary>
    /// One item the player holds.
    /// </summary>
    public interface IProfileItem
    {
        ProfileOwnership Ownership { get; }
        string AttributeID { get; }
        IMarketItem CorrespondingItem { get; }
        int Quantity { get; }
        ulong InstanceID { get; }
    }

    /// <summary>
    /// The player's inventory.
    /// </summary>
    public interface IProfileInventory
    {
        IEnumerable<IProfileItem> Items { get; }
        int NumItemsInInventory { get; }

        int GetVirtualCurrencyAmount(int currencyType);
        int OwnedQuantity(MarketCatalogItemID uniqueID);
        IProfileItem FindItem(MarketCatalogItemID uniqueID);
        IProfileItem FindItemByAttributeID(string attributeID);
    }

    /// <summary>
    /// Describes one change made to the inventory.
    /// </summary>
    public interface IProfileInventoryUpdate
    {
    }
}
