using System.Collections.Generic;

using Carbon.Attributes;

namespace Carbon.Online.Market
{
    /// <summary>
    /// The items on sale and the virtual currencies, in the store's currency.
    /// </summary>
    public interface IMarketCatalog
    {
        string CurrencyCode { get; }
        IEnumerable<IMarketItem> VirtualCurrencies { get; }
        IEnumerable<IMarketItem> Items { get; }

        IMarketItem GetVirtualCurrencyItem(MarketCatalogItemID uniqueID);
        IMarketItem GetItem(MarketCatalogItemID uniqueID);
        IMarketItem GetItemByAttributeID(string attributeID);
    }

    /// <summary>
    /// Raised when the market catalog has been retrieved.
    /// </summary>
    public delegate void OnMarketCatalogRetrieved(IMarketCatalog catalog);

    /// <summary>
    /// The platform's store: retrieves the catalog and links it to the game data.
    /// </summary>
    public interface IMarketService
    {
        event OnMarketCatalogRetrieved OnMarketCatalogRetrieved;

        IMarketCatalog Catalog { get; }
        IAttributeDatabase AttributeDatabase { get; }

        bool GetMarketCatalog();
    }
}
