using System.Collections.Generic;

namespace Carbon.Online.Market
{
    /// <summary>
    /// What a catalog item is.
    /// </summary>
    public enum ItemType
    {
        Unknown,
        FunctionalItem,
        Currency
    }

    /// <summary>
    /// A price in one virtual currency.
    /// </summary>
    public class MarketVirtualCurrency
    {
        public int CurrencyID { get; private set; }
        public uint Amount { get; private set; }

        public MarketVirtualCurrency(int currencyID, uint amount)
        {
            CurrencyID = currencyID;
            Amount = amount;
        }
    }

    /// <summary>
    /// An item of the market catalog with its prices.
    /// </summary>
    public interface IMarketItem
    {
        MarketCatalogItemID UniqueID { get; }
        string AttributeID { get; }
        string Name { get; }
        ItemType ItemType { get; }
        List<MarketVirtualCurrency> VirtualPrices { get; }
        ulong RealCurrencyPrice { get; }
        string CurrencyCost { get; }

        /// <summary>
        /// True when the item belongs to the given game data attribute.
        /// </summary>
        bool Equals(string attributeID);
    }
}
