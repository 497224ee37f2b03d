/*
 * Builds the market catalog from Steam item definitions and prices, then matches it against the
 * attribute database. Load creates one SteamMarketItem per definition, filling in its name, its
 * virtual prices parsed from the "exchange" property, and its type. It then attaches real-currency
 * prices, formatted with a culture chosen from the currency code, and sorts items by ID.
 * ReverseLookupParentAttributes then links each item to a profile attribute, adds virtual prices,
 * marks currencies and drops unmatched items. All lookups are linear scans over the lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Carbon.Attributes;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Steamworks;

namespace Systems.Online.Steam.Market
{
    internal class SteamMarketCatalog : IMarketCatalog
    {
        private readonly List<IMarketItem> mVirtualCurrencyItems = new List<IMarketItem>();
        private readonly List<IMarketItem> mItems = new List<IMarketItem>();
        /// <summary>
        /// Null when no specific culture uses the currency code. Prices are then shown as raw
        /// integers.
        /// </summary>
        private readonly CultureInfo mCultureInfo;
        /// <summary>
        /// Multiplier that turns Steam's integer price into major units. For example, 2 currency
        /// decimal digits give 0.01.
        /// </summary>
        private decimal mCurrencyDecimalConverter;

        public string CurrencyCode { get; private set; } = string.Empty;
        public IEnumerable<IMarketItem> VirtualCurrencies => mVirtualCurrencyItems;
        public IEnumerable<IMarketItem> Items => mItems;

        public SteamMarketCatalog(string currencyCode)
        {
            CurrencyCode = currencyCode;
            mCultureInfo = GetCultureInfo(currencyCode, out mCurrencyDecimalConverter);
        }

        /// <summary>
        /// Searches only items that the reverse lookup marked as currency.
        /// </summary>
        public IMarketItem GetVirtualCurrencyItem(MarketCatalogItemID uniqueID)
        {
            foreach (IMarketItem item in mVirtualCurrencyItems)
            {
                if (item.UniqueID == uniqueID)
                    return item;
            }

            return null;
        }

        public IMarketItem GetItem(MarketCatalogItemID uniqueID)
        {
            foreach (IMarketItem item in mItems)
            {
                if (item.UniqueID == uniqueID)
                    return item;
            }

            return null;
        }

        public IMarketItem GetItemByAttributeID(string attributeID)
        {
            foreach (IMarketItem item in mItems)
            {
                if (item.Equals(attributeID))
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Clears both lists first, so a failed load never leaves old entries. A failed property
        /// read also empties mItems, and a failed price query returns false with items present but
        /// unpriced and not yet matched to attributes.
        /// </summary>
        public bool Load(uint expectedNumberOfDefinitions, IAttributeDatabase attributeDatabase)
        {
            mItems.Clear();
            mVirtualCurrencyItems.Clear();
            // Sized from the count the caller reported; Steam may lower the count through the ref
            // argument, and the loop walks only the definitions Steam filled in.
            var defs = new SteamItemDef_t[(int)expectedNumberOfDefinitions];
            if (!SteamInventory.GetItemDefinitionIDs(defs, ref expectedNumberOfDefinitions))
                return false;

            for (int i = 0; i < expectedNumberOfDefinitions; i++)
            {
                var marketItem = new SteamMarketItem(defs[i].m_SteamItemDef);
                mItems.Add(marketItem);

                // get the item's name
                {
                    // Each property read starts with a 512 capacity (256 times the 2-byte char
                    // size), and Steam updates it through the ref argument.
                    uint bufferSize = 256 * sizeof(char);
                    if (!SteamInventory.GetItemDefinitionProperty(defs[i], "name", out string name, ref bufferSize))
                    {
                        // One failed property read aborts the whole load, with an empty item list.
                        mItems.Clear();
                        return false;
                    }

                    marketItem.Name = name;
                }

                // get the list of currencies to purchase
                {
                    uint bufferSize = 256 * sizeof(char);
                    if (!SteamInventory.GetItemDefinitionProperty(defs[i], "exchange", out string exchange, ref bufferSize))
                    {
                        mItems.Clear();
                        return false;
                    }

                    int currencyType = 0;
                    uint amount = 0;

                    // Entries are separated by ';' and each entry is split on 'x' into currency ID
                    // and amount. For example, "100x5;101x2" gives prices (100, 5) and (101, 2).
                    // Entries with fewer than two parts are ignored, and a part that fails to
                    // parse becomes 0, so "ax5" gives (0, 5).
                    string[] splitExchange = exchange.Split(';');
                    foreach (string exSplit in splitExchange)
                    {
                        string[] splitCurrency = exSplit.Split('x');
                        if (splitCurrency.Length >= 2)
                        {
                            try
                            {
                                int.TryParse(splitCurrency[0], out currencyType);
                                uint.TryParse(splitCurrency[1], out amount);
                            }
                            catch (Exception)
                            {
                                // no big deal
                            }
                            var virtualPrice = new MarketVirtualCurrency(currencyType, amount);
                            marketItem.VirtualPrices.Add(virtualPrice);
                        }
                    }
                }

                // get the item type
                {
                    uint bufferSize = 256 * sizeof(char);
                    if (!SteamInventory.GetItemDefinitionProperty(defs[i], "type", out string itemType, ref bufferSize))
                    {
                        mItems.Clear();
                        return false;
                    }

                    // Only "item", in any case, gives FunctionalItem. Everything else is Unknown,
                    // which the inventory loader skips unless the reverse lookup later marks the
                    // item as Currency.
                    if (string.Compare(itemType, "item", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        marketItem.ItemType = ItemType.FunctionalItem;
                    }
                    else
                    {
                        marketItem.ItemType = ItemType.Unknown;
                    }
                }
            }

            // now get item costs
            uint numItems = SteamInventory.GetNumItemsWithPrices();
            // The count of priced items sizes three parallel arrays that are filled in one call.
            var steamItemProps = new SteamItemDef_t[numItems];
            var currencyPrices = new ulong[numItems];
            var regularPrices = new ulong[numItems];

            if (!SteamInventory.GetItemsWithPrices(steamItemProps, currencyPrices, regularPrices, numItems))
                return false;

            for (int i = 0; i < (long)numItems; i++)
            {
                int uniqueID = steamItemProps[i].m_SteamItemDef;
                // Prices for definitions not in the list are ignored. The stored price comes from
                // currencyPrices, not regularPrices.
                if (mItems.Find(x => x.UniqueID.ID == uniqueID) is SteamMarketItem corresponding)
                {
                    corresponding.RealCurrencyPrice = currencyPrices[i];
                    if (mCultureInfo != null)
                    {
                        // For example, 1999 × 0.01 = 19.99, which the "C" format in an en-US
                        // culture shows as "$19.99".
                        decimal finalPrice = corresponding.RealCurrencyPrice * mCurrencyDecimalConverter;
                        corresponding.CurrencyCost = finalPrice.ToString("C", mCultureInfo);
                    }
                    else // just set it as a string and go
                    {
                        corresponding.CurrencyCost = corresponding.RealCurrencyPrice.ToString();
                    }
                }
            }
            
            var comparer = new MarketItemComparer();
            // Items are sorted by catalog ID before the reverse lookup runs.
            mItems.Sort(comparer);

            return ReverseLookupParentAttributes(attributeDatabase);
        }

        /// <summary>
        /// Matches each item to the profile attribute whose MarketItemID equals the Steam
        /// definition ID, and copies that attribute's ID as the AttributeID. Unmatched items are
        /// collected and removed after the loop, because mItems is being enumerated. Always returns
        /// true.
        /// </summary>
        private bool ReverseLookupParentAttributes(IAttributeDatabase attributeDatabase)
        {
            var failedToFind = new List<SteamMarketItem>();
            var profileItems = attributeDatabase.GetAll<ProfileItemAttributes>(true).ToList();
            foreach (var marketParentItem in mItems)
            {
                var marketItem = (SteamMarketItem)marketParentItem;
                var profAttribute = profileItems.Find(x => x.MarketItemID == marketItem.UniqueID.ID);
                if (profAttribute != null)
                {
                    marketItem.AttributeID = profAttribute.ID.ToString();
                    foreach (var transaction in profAttribute.PurchaseTransactions)
                    {
                        foreach (var cost in transaction.Costs)
                        {
                            if (!cost.Currency.IsEmpty())
                            {
                                if (cost.Currency.ReferenceObject is ProfileCurrencyItemAttributes transactionCurrency
                                    && transactionCurrency.MarketItemID != 0)
                                {
                                    MarketVirtualCurrency virtualPrice = null;
                                    if (marketItem.VirtualPrices.Count > 0)
                                        virtualPrice = marketItem.VirtualPrices.Find(x => x.CurrencyID == transactionCurrency.MarketItemID);

                                    // A price parsed from "exchange" wins over the attribute's
                                    // cost. For example, an exchange of 100x5 and an attribute
                                    // cost of 8 in currency 100 keep the price at 5.
                                    if (virtualPrice == null)
                                        marketItem.VirtualPrices.Add(new MarketVirtualCurrency(transactionCurrency.MarketItemID, (uint)cost.Value));
                                }
                            }
                        }
                    }

                    // Currency attributes turn the item into a Currency entry, and that also makes
                    // it findable through GetVirtualCurrencyItem.
                    if (profAttribute as ProfileCurrencyItemAttributes != null)
                    {
                        marketItem.ItemType = ItemType.Currency;
                        mVirtualCurrencyItems.Add(marketItem);
                    }
                }
                else
                    failedToFind.Add(marketItem);
            }

            foreach (var item in failedToFind)
                mItems.Remove(item);

            return true;
        }

        /// <summary>
        /// Gathers the specific cultures whose region uses the given ISO currency code. It prefers
        /// the current culture, then one with the same language, then the first found. The
        /// converter stays 1 for currencies with no decimal digits; 2 digits give 1 / 10^2 = 0.01.
        /// </summary>
        private CultureInfo GetCultureInfo(string currencyCode, out decimal currencyDecimalConverter)
        {
            var cultures = new List<CultureInfo>();
            currencyDecimalConverter = decimal.One;
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                var region = new RegionInfo(culture.Name);
                if (region.ISOCurrencySymbol == currencyCode)
                    cultures.Add(culture);
            }

            var foundCulture = cultures.Find(delegate (CultureInfo x) { return x == CultureInfo.CurrentCulture; });
            foundCulture ??= cultures.Find(x => x.TwoLetterISOLanguageName == CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

            if (foundCulture == null && cultures.Count > 0)
                foundCulture = cultures[0];

            if (foundCulture != null)
            {
                if (foundCulture.NumberFormat.CurrencyDecimalDigits > 0)
                {
                    currencyDecimalConverter = currencyDecimalConverter / (decimal)Math.Pow(10, foundCulture.NumberFormat.CurrencyDecimalDigits);
                }
                return foundCulture;
            }

            return null;
        }

        /// <summary>
        /// Orders items by MarketCatalogItemID's own CompareTo.
        /// </summary>
        private class MarketItemComparer : IComparer<IMarketItem>
        {
            public int Compare(IMarketItem x, IMarketItem y)
            {
                return x.UniqueID.CompareTo(y.UniqueID);
            }
        }
    }
}
