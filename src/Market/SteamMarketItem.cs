/*
 * Mutable record for one catalog entry, filled in stages by the catalog loader. The ID comes from
 * construction; name, type and exchange prices come from the definitions; real price and formatted
 * cost come from the price data; and AttributeID comes from the attribute database. The strings
 * start empty, and VirtualPrices is a single list whose contents grow.
 */
using System.Collections.Generic;
using Carbon.Online.Market;

namespace Systems.Online.Steam.Market
{
    public class SteamMarketItem : IMarketItem
    {
        public MarketCatalogItemID UniqueID { get; private set; }
        public string AttributeID { get; set; }
        public string Name { get; set; }
        public ItemType ItemType { get; set; }
        public List<MarketVirtualCurrency> VirtualPrices { get; }
        public ulong RealCurrencyPrice { get; set; }
        public string CurrencyCost { get; set; }

        public SteamMarketItem(int uniqueID)
        {
            UniqueID = new MarketCatalogItemID(uniqueID);
            AttributeID = string.Empty;
            Name = string.Empty;
            VirtualPrices = new List<MarketVirtualCurrency>();
        }

        /// <summary>
        /// Compares the attribute ID ignoring case. This is an overload taking a string; it does
        /// not override object.Equals.
        /// </summary>
        public bool Equals(string attributeID)
        {
            return string.Compare(AttributeID, attributeID, System.StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
