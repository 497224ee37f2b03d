using Carbon.Online.Market;

namespace Carbon.Online.Inventory
{
    /// <summary>
    /// Raised when the inventory has been retrieved.
    /// </summary>
    public delegate void OnProfileInventoryRetrieved(IProfileInventory inventory);

    /// <summary>
    /// Raised after a change to the inventory, with the change and the new inventory.
    /// </summary>
    public delegate void OnProfileInventoryChanged(IProfileInventoryUpdate update, IProfileInventory inventory);

    /// <summary>
    /// The player's inventory: retrieving it, granting, consuming and buying items.
    /// </summary>
    public interface IProfileInventoryService
    {
        IProfileInventory Inventory { get; }

        event OnProfileInventoryRetrieved OnProfileInventoryRetrieved;
        event OnProfileInventoryChanged OnProfileInventoryChanged;

        bool GetProfileInventory();
        bool GrantItem(MarketCatalogItemID uniqueID);
        bool ConsumeItem(MarketCatalogItemID uniqueID, int quantityToConsume);
        IRequest<IProfileInventoryUpdate> StartItemPurchase(MarketCatalogItemID uniqueID, PurchaseCurrencyType currencyTypeToPay);
    }
}
