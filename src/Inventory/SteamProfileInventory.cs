/*
 * Keeps the player's owned items, keyed by attribute ID, and builds them from a Steam inventory
 * result. Load reads the item details from Steam and matches each Steam definition to a market
 * catalog item. It keeps one profile item per attribute ID, then adds the roster items marked
 * always owned. The lookups by catalog ID go through the same catalog to turn the ID into an
 * attribute ID. The dictionary stays null until Load first runs, so Items, NumItemsInInventory and
 * every lookup need a successful Load first.
 */
using System.Collections.Generic;
using System.Linq;
using Carbon.Core;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Steamworks;

namespace Systems.Online.Steam.Inventory
{
    internal class SteamProfileInventory : IProfileInventory
    {
        private readonly IMarketService mMarketService;
        /// <summary>
        /// Keyed by the market item's AttributeID, not by the Steam definition number. Load
        /// replaces the whole dictionary each time it succeeds.
        /// </summary>
        private Dictionary<string, IProfileItem> mProfileItems;

        public IEnumerable<IProfileItem> Items => mProfileItems.Values;
        public int NumItemsInInventory => mProfileItems.Count;

        public SteamProfileInventory(IMarketService marketService)
        {
            mMarketService = marketService;
        }

        #region Public Methods
        /// <summary>
        /// The currency type is used directly as a catalog item ID. The balance is therefore the
        /// Quantity of the owned item for that definition, or 0 when the catalog has no such ID or
        /// the player owns none.
        /// </summary>
        public int GetVirtualCurrencyAmount(int currencyType)
        {
            var item = FindItem(new MarketCatalogItemID(currencyType));
            if (item != null)
                return item.Quantity;

            return 0;
        }

        public int OwnedQuantity(MarketCatalogItemID uniqueID)
        {
            var item = FindItem(uniqueID);
            if (item != null)
                return item.Quantity;

            return 0;
        }

        /// <summary>
        /// Two-step lookup: the catalog ID leads to the market item, and that item's AttributeID
        /// leads to the profile item. Returns null if either step misses.
        /// </summary>
        public IProfileItem FindItem(MarketCatalogItemID uniqueID)
        {
            var marketItem = mMarketService.Catalog.GetItem(uniqueID);
            if (marketItem == null)
                return null;

            mProfileItems.TryGetValue(marketItem.AttributeID, out IProfileItem itemResult);
            return itemResult;
        }

        public IProfileItem FindItemByAttributeID(string attributeID)
        {
            mProfileItems.TryGetValue(attributeID, out IProfileItem itemResult);
            return itemResult;
        }
        #endregion
        
        #region Internal Methods
        /// <summary>
        /// Uses Steam's two-call pattern: the first call, with a null buffer, only reports the
        /// count, and the second fills a buffer of that size. If either call fails it returns false
        /// before the dictionary is replaced, so the previous items stay visible.
        /// </summary>
        internal bool Load(SteamInventoryResult_t result)
        {
            uint resultLength = 0;
            if (!SteamInventory.GetResultItems(result, null, ref resultLength))
                return false;

            SteamItemDetails_t[] resultBuffer = null;
            // With zero items the buffer stays null. The dictionary is then empty, but
            // always-owned items are still granted.
            if (resultLength > 0)
            {
                resultBuffer = new SteamItemDetails_t[resultLength];
                if (!SteamInventory.GetResultItems(result, resultBuffer, ref resultLength))
                    return false;
            }

            mProfileItems = new Dictionary<string, IProfileItem>((int)resultLength);

            if (resultBuffer != null)
            {
                for (uint resultIndex = 0; resultIndex < resultLength; resultIndex++)
                {
                    SteamItemDetails_t itemDetail = resultBuffer[resultIndex];
                    var marketItemID = new MarketCatalogItemID(itemDetail.m_iDefinition.m_SteamItemDef);

                    var marketItem = mMarketService.Catalog.GetItem(marketItemID);

                    // Definitions missing from the catalog, or typed Unknown there, are skipped
                    // and never appear in the inventory.
                    if (marketItem != null && marketItem.ItemType != ItemType.Unknown)
                    {
                        // Only the first stack seen for an attribute ID is kept. A later stack
                        // only logs an error and its quantity is dropped. For example, stacks of 3
                        // and 2 for the same item leave Quantity at 3.
                        if (!mProfileItems.TryGetValue(marketItem.AttributeID, out IProfileItem profileItem))
                        {
                            profileItem = new SteamProfileItem(ProfileOwnership.Owned, marketItem.AttributeID, marketItem, itemDetail.m_itemId.m_SteamItemInstanceID)
                            {
                                Quantity = itemDetail.m_unQuantity
                            };

                            mProfileItems.Add(marketItem.AttributeID, profileItem);
                        }
                        else
                        {
                            Log.Error(Log.Channel.Attributes, "Steam ID '{0}' is not set to auto_stack! Quantities will not be exchanged/consumed properly!", marketItem.UniqueID.ID);
                        }
                    }
                }
            }

            // Runs after the Steam items are in place, so a real owned item takes precedence and
            // roster entries only fill keys that are still missing.
            GrantAlwaysOwnedItems();

            return true;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Each roster attribute flagged AlwaysOwned that has no entry yet gets a Consumable item.
        /// That item has quantity 1, no market item and instance 0, and its key is the attribute ID
        /// as a string.
        /// </summary>
        private void GrantAlwaysOwnedItems()
        {
            var profileRosterItems = mMarketService.AttributeDatabase.GetAll<ProfileRosterItemAttributes>(false).ToList();
            foreach (var rosterItem in profileRosterItems)
            {
                if (rosterItem.AlwaysOwned)
                {
                    string key = rosterItem.ID.ToString();
                    if (!mProfileItems.TryGetValue(key, out IProfileItem profileItem))
                    {
                        profileItem = new SteamProfileItem(ProfileOwnership.Consumable, rosterItem.ID.ToString(), null, 0)
                        {
                            Quantity = 1
                        };

                        mProfileItems.Add(key, profileItem);
                    }
                }
            }
        }
        #endregion
    }
}
