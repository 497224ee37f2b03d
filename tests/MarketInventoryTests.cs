/*
 * Exercises the host's market catalog and profile inventory against item definitions, prices and
 * owned items seeded into SteamStandIn. Each test calls Seed to reset the world and define Gold,
 * Banner and Emblem, and may add its own Steam-side state. It then calls Start, which subscribes
 * to the provider's catalog and inventory events and pumps the host until the catalog, and usually
 * the inventory, has arrived. The three event handlers write into shared fields that the asserts
 * read. WaitForUpdate clears the last update before pumping, so each wait sees only the next
 * change, and every test shuts the provider down at the end.
 */
using System;
using System.Globalization;
using System.Linq;

using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.Market;

using Example;

using Steamworks;

using Systems.Online.Inventory;

using Xunit;

namespace Tests
{
    /// <summary>
    /// The market catalog and the inventory as the host uses them: catalog, inventory, grant,
    /// consume, purchases, and the rules they rest on.
    /// </summary>
    public class MarketInventoryTests
    {
        /// <summary>
        /// Catalog IDs match the Steam definition numbers Seed creates: Gold is the currency, while
        /// Banner and Emblem are priced in Gold.
        /// </summary>
        private static readonly MarketCatalogItemID kGold = new MarketCatalogItemID(1000);
        private static readonly MarketCatalogItemID kBanner = new MarketCatalogItemID(1001);
        private static readonly MarketCatalogItemID kEmblem = new MarketCatalogItemID(1002);

        /// <summary>
        /// Filled only by the handlers Start subscribes. xUnit builds a fresh instance for each
        /// test, so these start null every time.
        /// </summary>
        private IMarketCatalog mCatalog;
        private IProfileInventory mInventory;
        /// <summary>
        /// Last inventory change seen; WaitForUpdate nulls it so that it can detect the next one.
        /// </summary>
        private ProfileInventoryUpdate mUpdate;

        /// <summary>The example's item definitions, and gold for Ada.</summary>
        private static void Seed(int gold = 500)
        {
            // Reset comes first so definitions, prices and owned items from an earlier test cannot
            // leak into this one.
            TestWorld.Reset();
            SteamStandIn.AddItemDefinition(1000, "Gold");
            // The fourth argument is Steam's exchange recipe. Banner costs 100 Gold and Emblem
            // 250, which is what Prices later reports for them.
            SteamStandIn.AddItemDefinition(1001, "Banner", "item", "1000x100");
            SteamStandIn.SetPrice(1001, 199);
            SteamStandIn.AddItemDefinition(1002, "Emblem", "item", "1000x250");
            SteamStandIn.SetPrice(1002, 499);
            // The promo property is what lets GrantItem succeed for Emblem; Banner lacks it, and
            // Steam refuses to grant it.
            SteamStandIn.SetItemProperty(1002, "promo", "manual");
            // Seed(0) leaves Ada with no Gold at all, which the failing virtual purchase case
            // relies on.
            if (gold > 0)
                SteamStandIn.GiveItem(TestWorld.Ada, 1000, gold);
        }

        /// <summary>Starts a host, loads the catalog and then the inventory, as the example does.</summary>
        private Host Start(bool inventory = true, Action<HostAttributeDatabase> data = null)
        {
            var host = new Host();
            // The callback edits the attribute database before any request is made, so the catalog
            // built below already reflects the change.
            data?.Invoke(host.Attributes);
            host.Provider.Market.OnMarketCatalogRetrieved += c => mCatalog = c;
            host.Provider.Inventory.OnProfileInventoryRetrieved += i => mInventory = i;
            // The change event carries both the update and the new inventory. The cast assumes the
            // provider reports updates as ProfileInventoryUpdate.
            host.Provider.Inventory.OnProfileInventoryChanged += (u, i) => { mUpdate = (ProfileInventoryUpdate)u; mInventory = i; };
            // The inventory is requested only after the catalog has arrived, the order the example
            // uses. With an empty catalog, the inventory keeps only the always-owned roster item.
            Assert.True(host.Provider.Market.GetMarketCatalog());
            Assert.True(host.PumpUntil(() => mCatalog != null));
            // Catalog-only tests pass false and leave mInventory null.
            if (inventory)
            {
                Assert.True(host.Provider.Inventory.GetProfileInventory());
                Assert.True(host.PumpUntil(() => mInventory != null));
            }
            return host;
        }

        private static string Prices(IMarketItem item)
        {
            // Renders the virtual prices as currency x amount, joined by semicolons; for example,
            // Banner's single Gold cost gives 1000x100.
            return string.Join(";", item.VirtualPrices.Select(p => p.CurrencyID + "x" + p.Amount));
        }

        private static ProfileItemAttributes Banner(HostAttributeDatabase db)
        {
            // Finds Banner's attribute record by its market item ID. First throws if no record
            // points at 1001.
            return db.GetAll<ProfileItemAttributes>(false).First(a => a.MarketItemID == 1001);
        }

        private ProfileInventoryUpdate WaitForUpdate(Host host)
        {
            // Clearing first stops a stale update from an earlier request from satisfying the
            // wait.
            mUpdate = null;
            Assert.True(host.PumpUntil(() => mUpdate != null));
            return mUpdate;
        }

        [Fact]
        public void CatalogListsTheLinkedDefinitionsWithTheirPrices()
        {
            Seed();
            // This definition exists in Steam, but no attribute links it, so the catalog must
            // leave it out.
            SteamStandIn.AddItemDefinition(1003, "Unlinked");
            var host = Start(false);

            Assert.Equal("USD", mCatalog.CurrencyCode);
            Assert.Equal(new[] { "Gold", "Banner", "Emblem" }, mCatalog.Items.Select(i => i.Name));
            // Lookup by attribute ID goes through the host's game data key, not through the Steam
            // definition number.
            var banner = mCatalog.GetItemByAttributeID(HostGameData.kBanner.ToString());
            Assert.Equal(kBanner, banner.UniqueID);
            Assert.Equal(ItemType.FunctionalItem, banner.ItemType);
            // The real price is the SetPrice value in the currency's minor units: 199 here, which
            // the formatting test shows as $1.99.
            Assert.Equal(199UL, banner.RealCurrencyPrice);
            Assert.Equal("1000x100", Prices(banner));
            Assert.Equal(ItemType.Currency, mCatalog.GetVirtualCurrencyItem(kGold).ItemType);
            // Only Gold is a virtual currency; the priced items Banner and Emblem are not listed
            // here.
            Assert.Equal(new[] { "Gold" }, mCatalog.VirtualCurrencies.Select(i => i.Name));
            // A definition with no link gives null rather than throwing.
            Assert.Null(mCatalog.GetItem(new MarketCatalogItemID(1003)));
            host.Provider.Shutdown();
        }

        [Fact]
        public void InventoryHoldsTheOwnedItemsAndTheAlwaysOwnedRosterItem()
        {
            Seed();
            // One Banner, on top of the 500 Gold from Seed.
            SteamStandIn.GiveItem(TestWorld.Ada, 1001, 1);
            var host = Start();

            Assert.Equal(500, mInventory.GetVirtualCurrencyAmount(1000));
            Assert.Equal(1, mInventory.OwnedQuantity(kBanner));
            Assert.Equal(ProfileOwnership.Owned, mInventory.FindItem(kBanner).Ownership);
            Assert.Equal(500, mInventory.FindItemByAttributeID(HostGameData.kGold.ToString()).Quantity);
            Assert.Null(mInventory.FindItem(kEmblem));
            var hero = mInventory.FindItemByAttributeID(HostGameData.kRosterHero.ToString());
            Assert.Equal(1, hero.Quantity);
            // The three items are Gold, Banner and the always-owned roster hero; Emblem is not
            // owned.
            Assert.Equal(3, mInventory.NumItemsInInventory);

            // A roster item that is not always owned is held only if Steam holds it.
            host.Attributes.Records.Add(new ProfileRosterItemAttributes { ID = new Carbon.Attributes.Suid(21) });
            // Cleared so that the wait below sees only the refreshed inventory.
            mInventory = null;
            host.Provider.Inventory.GetProfileInventory();
            Assert.True(host.PumpUntil(() => mInventory != null));
            Assert.Null(mInventory.FindItemByAttributeID("21"));
            // The count is unchanged because the new roster record adds nothing without a Steam
            // item.
            Assert.Equal(3, mInventory.NumItemsInInventory);
            host.Provider.Shutdown();
        }

        [Fact]
        public void GrantAddsAPromoItemAndRefusesOthers()
        {
            Seed();
            var host = Start();

            // An ID that is not in the catalog is rejected at once with false.
            Assert.False(host.Provider.Inventory.GrantItem(new MarketCatalogItemID(4242)));
            Assert.True(host.Provider.Inventory.GrantItem(kEmblem));
            // Emblem's promo property is what makes this grant succeed.
            Assert.Equal(InventoryRequestStatus.GrantSuccessful, WaitForUpdate(host).Status);
            Assert.Equal(1, mInventory.OwnedQuantity(kEmblem));

            // Banner is no promo item: Steam refuses it and the update says so.
            Assert.True(host.Provider.Inventory.GrantItem(kBanner));
            // GrantItem still returned true for Banner; the refusal arrives only in the
            // asynchronous update.
            var refused = WaitForUpdate(host);
            Assert.Equal(InventoryRequestStatus.GrantFailed, refused.Status);
            Assert.Equal(0, mInventory.OwnedQuantity(kBanner));
            host.Provider.Shutdown();
        }

        [Fact]
        public void ConsumeLowersTheOwnedQuantity()
        {
            Seed();
            var host = Start();

            // Emblem is not owned, so consuming it is refused at once with false.
            Assert.False(host.Provider.Inventory.ConsumeItem(kEmblem, 1));
            Assert.True(host.Provider.Inventory.ConsumeItem(kGold, 30));
            var update = WaitForUpdate(host);
            Assert.Equal(InventoryRequestStatus.ConsumtionSuccessful, update.Status);
            // QuantityChange is signed: consuming 30 gives -30, and 500 - 30 leaves 470 Gold.
            Assert.Equal(-30, update.QuantityChange);
            Assert.Equal(470, mInventory.GetVirtualCurrencyAmount(1000));
            host.Provider.Shutdown();
        }

        [Theory]
        [InlineData(500, InventoryRequestStatus.ExchangeSuccessful, RequestStatus.Success, 250, 1)]
        [InlineData(0, InventoryRequestStatus.ExchangeFailed, RequestStatus.Failed, 0, 0)]
        public void VirtualPurchaseExchangesTheCurrencyForTheItem(int gold, InventoryRequestStatus status, RequestStatus requestStatus, int goldLeft, int emblems)
        {
            // With 500 Gold, Emblem's price of 250 leaves 250 Gold and one Emblem. With no Gold,
            // the exchange fails and nothing changes.
            Seed(gold);
            var host = Start();

            // An unknown item gives no request object at all.
            Assert.Null(host.Provider.Inventory.StartItemPurchase(new MarketCatalogItemID(4242), PurchaseCurrencyType.Virtual));
            var request = host.Provider.Inventory.StartItemPurchase(kEmblem, PurchaseCurrencyType.Virtual);
            Assert.Equal(status, WaitForUpdate(host).Status);
            // The request's own status must agree with the inventory update's status.
            Assert.Equal(requestStatus, request.Status);
            Assert.Equal(goldLeft, mInventory.GetVirtualCurrencyAmount(1000));
            Assert.Equal(emblems, mInventory.OwnedQuantity(kEmblem));
            host.Provider.Shutdown();
        }

        [Fact]
        public void RealPurchaseWaitsForThePaidCheckout()
        {
            Seed();
            var host = Start();

            // A real-currency purchase opens a checkout order that stays open until it is paid.
            var request = host.Provider.Inventory.StartItemPurchase(kEmblem, PurchaseCurrencyType.Real);
            // Pumps for half a second with a condition that never holds, to show the purchase does
            // not complete on its own.
            host.PumpUntil(() => false, 0.5);
            Assert.Equal(RequestStatus.Executing, request.Status);
            Assert.Null(mUpdate);
            // Paying Ada's latest order is what lets the purchase finish.
            Assert.True(SteamStandIn.PayOrder(SteamStandIn.LastOrder(TestWorld.Ada)));
            Assert.Equal(InventoryRequestStatus.PurchaseSuccessful, WaitForUpdate(host).Status);
            Assert.Equal(RequestStatus.Success, request.Status);
            Assert.Equal(1, mInventory.OwnedQuantity(kEmblem));

            // Gold has no price: Steam refuses the checkout.
            request = host.Provider.Inventory.StartItemPurchase(kGold, PurchaseCurrencyType.Real);
            Assert.Equal(InventoryRequestStatus.PurchaseFailed, WaitForUpdate(host).Status);
            // The request fails alongside the PurchaseFailed update.
            Assert.Equal(RequestStatus.Failed, request.Status);
            host.Provider.Shutdown();
        }

        [Theory]
        [InlineData("1000x100;1001x20", "1000x100;1001x20")]
        [InlineData("1000xabc;5;", "1000x0")]
        [InlineData("", "")]
        public void ExchangeStringGivesTheVirtualPrices(string exchange, string prices)
        {
            Seed();
            // Overrides the exchange recipe Seed gave Banner. A well-formed string keeps both
            // prices, and a non-numeric amount becomes 0. A part without x is dropped, and an
            // empty string gives no prices.
            SteamStandIn.SetItemProperty(1001, "exchange", exchange);
            // Without the attribute's own gold cost, only the exchange string counts.
            var host = Start(false, db => Banner(db).PurchaseTransactions.Clear());
            Assert.Equal(prices, Prices(mCatalog.GetItem(kBanner)));
            host.Provider.Shutdown();
        }

        [Fact]
        public void AttributeCostsAddOtherCurrenciesButDoNotOverrideSteams()
        {
            Seed();
            var host = Start(false, db =>
            {
                // A second currency record, linked to market item 1005, gives the extra cost below
                // a currency to point at.
                var gems = new ProfileCurrencyItemAttributes { ID = new Carbon.Attributes.Suid(14), MarketItemID = 1005 };
                db.Records.Add(gems);
                var costs = Banner(db).PurchaseTransactions[0].Costs;
                costs[0].Value = 999;
                costs.Add(new TransactionCost { Currency = new AttributeReference { ReferenceObject = gems }, Value = 7 });
            });
            // The raised Gold cost of 999 does not replace Steam's 100, while the 7 in the other
            // currency is appended.
            Assert.Equal("1000x100;1005x7", Prices(mCatalog.GetItem(kBanner)));
            host.Provider.Shutdown();
        }

        [Theory]
        [InlineData("USD", "en-US", 199UL, "$1.99")]
        [InlineData("JPY", "ja-JP", 500UL, "￥500")]
        [InlineData("XXX", "en-US", 199UL, "199")]
        public void RealPriceIsFormattedInTheCurrencysCulture(string currency, string culture, ulong price, string cost)
        {
            // CurrentCulture is set for this thread, so it is saved and restored in finally to
            // keep later tests' formatting unaffected.
            var saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                Seed();
                SteamStandIn.SetCurrency(currency);
                SteamStandIn.SetPrice(1001, price);
                var host = Start(false);
                // USD 199 shows as $1.99 with two minor digits, and JPY 500 as ￥500 with none. An
                // unknown code falls back to the bare number.
                Assert.Equal(cost, mCatalog.GetItem(kBanner).CurrencyCost);
                host.Provider.Shutdown();
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void OnlyTheFirstStackOfADefinitionIsCounted()
        {
            Seed();
            // An extra stack of 30 Gold is ignored, so the amount stays 500 rather than 530.
            SteamStandIn.GiveItem(TestWorld.Ada, 1000, 30, true);
            var host = Start();
            Assert.Equal(500, mInventory.GetVirtualCurrencyAmount(1000));
            host.Provider.Shutdown();
        }

        [Fact]
        public void FailedCatalogDownloadGivesAnEmptyCatalog()
        {
            Seed();
            SteamStandIn.SetItemDefinitionsFail(true);
            // The inventory is still requested after the catalog download failed.
            var host = Start();

            Assert.Empty(mCatalog.Items);
            // The currency code is the empty string, not null.
            Assert.Equal(string.Empty, mCatalog.CurrencyCode);
            // The inventory then holds only what needs no catalog: the always-owned roster item.
            Assert.Equal(HostGameData.kRosterHero.ToString(), mInventory.Items.Single().AttributeID);
            host.Provider.Shutdown();
        }
    }
}
