/*
 * Runs inventory operations (fetch, grant, consume, purchase) as Steam tasks and follows each
 * completed change with a fresh inventory fetch. Every fetch adds one entry to a pending queue:
 * null for a plain fetch, or the change's update record otherwise. When a fetch completes, the
 * retrieval handler takes the oldest entry. A null entry raises OnProfileInventoryRetrieved and
 * anything else raises OnProfileInventoryChanged with that record, so the pairing assumes fetches
 * complete in the order they were started. Each handler removes itself from its request once that
 * request is complete.
 */
using System.Collections.Generic;
using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Systems.Online.Steam.Inventory.Tasks;

namespace Systems.Online.Steam.Inventory
{
    internal class SteamProfileInventoryService : ServiceProxy, IProfileInventoryService
    {
        private SteamProfileInventory mProfileInventory;
        private readonly IMarketService mMarketService;
        /// <summary>
        /// FIFO queue with one entry per started fetch. A null entry marks a plain fetch. Every add
        /// and remove happens under a lock on this list.
        /// </summary>
        private readonly List<IProfileInventoryUpdate> mPendingInventoryUpdates = new List<IProfileInventoryUpdate>();

        public IProfileInventory Inventory => mProfileInventory;
        /// <summary>
        /// Both events start with empty handlers, so they can be raised without a null check.
        /// </summary>
        public event OnProfileInventoryRetrieved OnProfileInventoryRetrieved = (inventory) => { };
        public event OnProfileInventoryChanged OnProfileInventoryChanged = (update, inventoryNew) => { };

        public SteamProfileInventoryService(SteamRunner runner, IMarketService marketService) : base(runner, "profileinventory")
        {
            mMarketService = marketService;
            // Created up front so Inventory is never null. The same instance is handed to each
            // fetch task.
            mProfileInventory = new SteamProfileInventory(mMarketService);
        }

        #region Public Methods
        public void Update()
        {
        }

        /// <summary>
        /// Queues a null update, so this fetch completes with OnProfileInventoryRetrieved rather
        /// than OnProfileInventoryChanged.
        /// </summary>
        public bool GetProfileInventory()
        {
            return RequestInventoryHelper(null);
        }

        /// <summary>
        /// Returns false without starting anything when the ID is not in the catalog. Otherwise it
        /// returns whether the task started, and the inventory refresh comes later from
        /// HandleItemGranted.
        /// </summary>
        public bool GrantItem(MarketCatalogItemID uniqueID)
        {
            var marketItem = mMarketService.Catalog.GetItem(uniqueID);
            if (marketItem == null)
                return false;

            var grantInventoryItemTask = new SteamGrantInventoryItemTask(Runner, marketItem);
            ((IRequest)grantInventoryItemTask).StateChanged += HandleItemGranted;
            return grantInventoryItemTask.Execute();
        }

        /// <summary>
        /// Looks up the owned profile item rather than the catalog item, so consuming something the
        /// player does not own returns false immediately.
        /// </summary>
        public bool ConsumeItem(MarketCatalogItemID uniqueID, int quantityToConsume)
        {
            var marketItem = mProfileInventory.FindItem(uniqueID);
            if (marketItem == null)
                return false;

            var consumeInventoryItemTask = new SteamConsumeInventoryItemTask(Runner, marketItem, quantityToConsume);
            ((IRequest)consumeInventoryItemTask).StateChanged += HandleItemConsumed;
            return consumeInventoryItemTask.Execute();
        }

        /// <summary>
        /// Returns null when the catalog lacks the ID. Otherwise it returns the started request,
        /// whose result the caller can watch. Virtual-currency purchases get the current inventory,
        /// and real-currency ones get only the market item.
        /// </summary>
        public IRequest<IProfileInventoryUpdate> StartItemPurchase(MarketCatalogItemID uniqueID, PurchaseCurrencyType currencyTypeToPay)
        {
            IRequest<IProfileInventoryUpdate> startPurchaseItemTask = null;
            var marketItem = mMarketService.Catalog.GetItem(uniqueID);
            if (marketItem == null)
                return startPurchaseItemTask;

            if (currencyTypeToPay == PurchaseCurrencyType.Virtual)
            {
                startPurchaseItemTask = new SteamStartInventoryVirtualCurrencyItemPurchaseTask(Runner, mProfileInventory, marketItem);
            }
            else
            {
                startPurchaseItemTask = new SteamStartInventoryRealCurrencyItemPurchaseTask(Runner, marketItem);
            }

            startPurchaseItemTask.StateChanged += HandleItemPurchased;
            startPurchaseItemTask.Execute();
            return startPurchaseItemTask;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Called on every state change of a fetch request; it only acts once the request is
        /// complete.
        /// </summary>
        private void HandleProfileInventoryRetrieved(IRequest request, RequestStatus state)
        {
            if (!request.IsComplete())
                return;

            request.StateChanged -= HandleProfileInventoryRetrieved;

            // A failed refresh has no result; the last inventory is kept so later calls still work.
            var inventory = request.ResultCastAs<IProfileInventory>();
            mProfileInventory = (SteamProfileInventory)inventory.Result ?? mProfileInventory;

            IProfileInventoryUpdate updateResults;

            // Takes the oldest queued entry on the assumption that this completion belongs to the
            // oldest started fetch.
            lock (mPendingInventoryUpdates)
            {
                // pop the first element and remove it
                updateResults = mPendingInventoryUpdates[0];
                mPendingInventoryUpdates.RemoveAt(0);
            }

            if (updateResults == null)
            {
                OnProfileInventoryRetrieved(mProfileInventory);
            }
            else
            {
                OnProfileInventoryChanged(updateResults, mProfileInventory);
            }
        }

        private void HandleItemGranted(IRequest request, RequestStatus state)
        {
            if (!request.IsComplete())
                return;

            request.StateChanged -= HandleItemGranted;

            var grantedItem = request.ResultCastAs<IProfileInventoryUpdate>();
            // The grant's update record, even a null one, rides along with the refresh. A null
            // record makes the refresh report as a plain retrieval.
            RequestInventoryHelper(grantedItem.Result);
        }

        private void HandleItemConsumed(IRequest request, RequestStatus state)
        {
            if (!request.IsComplete())
                return;

            request.StateChanged -= HandleItemConsumed;

            var consumedInventory = request.ResultCastAs<IProfileInventoryUpdate>();
            // Same as for grants: the consume record, possibly null, decides which event the
            // following refresh raises.
            RequestInventoryHelper(consumedInventory.Result);
        }

        private void HandleItemPurchased(IRequest request, RequestStatus state)
        {
            if (!request.IsComplete())
                return;

            request.StateChanged -= HandleItemPurchased;

            var purchasedInventory = request.ResultCastAs<IProfileInventoryUpdate>();
            // Unlike grant and consume, a purchase with no result starts no refresh at all.
            if (purchasedInventory.Result != null)
            {
                RequestInventoryHelper(purchasedInventory.Result);
            }
        }

        /// <summary>
        /// Queues the entry and starts the task under one lock, so queue order matches start order
        /// even when called from several threads. Returns whether the task started.
        /// </summary>
        private bool RequestInventoryHelper(IProfileInventoryUpdate update)
        {
            lock (mPendingInventoryUpdates)
            {
                mPendingInventoryUpdates.Add(update);

                var getInventoryTask = new SteamGetProfileInventoryTask(Runner, mProfileInventory);
                ((IRequest)getInventoryTask).StateChanged += HandleProfileInventoryRetrieved;
                return getInventoryTask.Execute();
            }
        }
        #endregion
    }
}
