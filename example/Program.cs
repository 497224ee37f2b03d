/*
 * Starts the host, requests the profile and the market catalog and waits for both, then requests
 * the inventory and waits for it, prints what arrived and shuts the provider down. The exit code
 * is 0 only when the profile request succeeded.
 */
using System;
using System.Linq;

using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.Market;

namespace Example
{
    /// <summary>
    /// Starts the Steam services as the game would, loads the profile, the market catalog and the
    /// inventory, prints them and shuts down.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var host = new Host();
            var provider = host.Provider;
            Console.WriteLine($"{provider.Name}: ready {provider.Ready}, status {provider.Status}");

            var profileRequest = provider.Profiles.GetPlayerProfile();
            profileRequest.Execute();

            IMarketCatalog catalog = null;
            IProfileInventory inventory = null;
            // Handlers are attached before the requests so a result raised during a later frame is
            // not missed.
            provider.Market.OnMarketCatalogRetrieved += c => catalog = c;
            provider.Inventory.OnProfileInventoryRetrieved += i => inventory = i;
            provider.Market.GetMarketCatalog();
            // PumpUntil gives up after ten seconds and its result is not checked, so the profile,
            // catalog or inventory can still be missing below; the null-conditional reads then
            // print empty values instead of throwing.
            host.PumpUntil(() => catalog != null && profileRequest.IsComplete());
            // The inventory is requested only once the catalog and the profile are in.
            provider.Inventory.GetProfileInventory();
            provider.MatchMaking.RegisterInvitedEvent();
            provider.MatchMaking.NotifyReceiveFriendInvited();
            host.PumpUntil(() => inventory != null);

            var profile = profileRequest.Result;
            Console.WriteLine($"Profile: {profileRequest.Status}, {profile?.DisplayName}, avatar {profile?.Avatar?.Width}x{profile?.Avatar?.Height}");
            Console.WriteLine($"Catalog ({catalog?.CurrencyCode}):");
            foreach (var item in catalog?.Items ?? Enumerable.Empty<IMarketItem>())
            {
                var virtualPrices = string.Join(", ", item.VirtualPrices.Select(p => $"{p.Amount} of {p.CurrencyID}"));
                Console.WriteLine($"  {item.UniqueID} {item.Name} [{item.ItemType}] attribute {item.AttributeID}, virtual [{virtualPrices}], real {item.RealCurrencyPrice} = {item.CurrencyCost}");
            }
            Console.WriteLine($"Virtual currencies: {string.Join(", ", (catalog?.VirtualCurrencies ?? Enumerable.Empty<IMarketItem>()).Select(c => c.Name))}");
            Console.WriteLine("Inventory:");
            foreach (var item in inventory?.Items ?? Enumerable.Empty<IProfileItem>())
                Console.WriteLine($"  {item.AttributeID} {item.CorrespondingItem?.Name ?? "(always owned)"} x{item.Quantity} [{item.Ownership}]");

            provider.Shutdown();
            return profileRequest.Status == RequestStatus.Success ? 0 : 1;
        }
    }
}
