namespace Carbon.Online.Inventory
{
    /// <summary>
    /// Outcome of an inventory change.
    /// </summary>
    public enum InventoryRequestStatus
    {
        PurchaseSuccessful,
        PurchaseFailed,
        GrantSuccessful,
        GrantFailed,
        ExchangeSuccessful,
        ExchangeFailed,
        ConsumtionSuccessful
    }

    /// <summary>
    /// Kind of inventory change.
    /// </summary>
    public enum InventoryUpdateType
    {
        Grant,
        Consume,
        Exchange,
        Purchase
    }

    /// <summary>
    /// How a profile item is held: owned for good, or used up when consumed.
    /// </summary>
    public enum ProfileOwnership
    {
        Owned,
        Consumable
    }

    /// <summary>
    /// What a purchase is paid with: virtual currency, or real money otherwise.
    /// </summary>
    public enum PurchaseCurrencyType
    {
        Virtual,
        Real
    }
}
