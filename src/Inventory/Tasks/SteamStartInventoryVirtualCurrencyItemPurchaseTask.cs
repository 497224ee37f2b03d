/*
 * Buys one market item with virtual currency by asking Steam Inventory to exchange owned currency
 * items for it. On Activate it builds one output definition with a quantity of 1. For each virtual
 * price of the item, it adds the owned instance of that currency from the profile inventory and
 * the amount to spend. The exchange's result handle is checked on PendingResult, FinalizeState
 * sets Status, and Complete destroys the handle.
 */
using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Steamworks;
using Systems.Online.Inventory;

namespace Systems.Online.Steam.Inventory.Tasks
{
  internal class SteamStartInventoryVirtualCurrencyItemPurchaseTask : SteamTask<IProfileInventoryUpdate>
  {
    public SteamStartInventoryVirtualCurrencyItemPurchaseTask(SteamRunner runner, SteamProfileInventory profileInventory, IMarketItem marketItem)
      : base(null)
    {
      mRunner = runner;
      mSteamStateHandler = OnSteamStateChanged;

      mProfileInventory = profileInventory;
      mMarketItem = marketItem;
    }

    protected void OnSteamStateChanged(SteamTask<IProfileInventoryUpdate> task, eSteamState oldState, eSteamState newState)
    {
      switch (newState)
      {
        case eSteamState.Enqueue:
          {
            mRunner.EnqueueTask(this);
            break;
          }
        case eSteamState.Activate:
          {
            // The single output is the market item itself, with its unique ID value used as the
            // Steam item definition.
            SteamItemDef_t[] itemDefinitions =
            {
              new SteamItemDef_t(mMarketItem.UniqueID.ID)
            };

            uint[] arrayQuantity =
            {
              1
            };

            // Holds the number of virtual prices; this sizes both currency arrays and is passed as
            // their length.
            uint numOutputItems = (uint)mMarketItem.VirtualPrices.Count;

            // Entry i of both arrays describes price i: an item priced at 100 of one currency and
            // 5 of another yields two entries with quantities 100 and 5.
            var currenciesToConsume = new SteamItemInstanceID_t[numOutputItems];
            var currenciesToConsumeQuantity = new uint[numOutputItems];

            for (int i = 0; i < mMarketItem.VirtualPrices.Count; ++i)
            {
              // The matching currency's instance in the loaded profile inventory is what gets
              // consumed; a currency not owned is sent as instance 0, which Steam refuses.
              var virtualProfileItem = mProfileInventory.FindItem(new MarketCatalogItemID(mMarketItem.VirtualPrices[i].CurrencyID));
              currenciesToConsume[i].m_SteamItemInstanceID = virtualProfileItem?.InstanceID ?? 0;
              currenciesToConsumeQuantity[i] = mMarketItem.VirtualPrices[i].Amount;
            }

            // Requests one of the market item in exchange for the listed currency instances and
            // amounts; the result handle is owned until Complete.
            SteamInventory.ExchangeItems(out mResult, itemDefinitions, arrayQuantity, 1, currenciesToConsume, currenciesToConsumeQuantity, numOutputItems);
            SteamState = eSteamState.PendingResult;
          }
          break;
        case eSteamState.PendingResult:
          {
            // A pending status returns and leaves the state unchanged.
            CheckForExchangeStatus();
          }
          break;
        case eSteamState.FinalizeState:
          {
            if (mTaskError != null)
            {
              Status = RequestStatus.Failed;
            }
            else
            {
              Status = RequestStatus.Success;
            }
            break;
          }
        case eSteamState.ResultTimeout:
        case eSteamState.ResultSuccess:
        case eSteamState.ResultError:
          {
            break;
          }
        case eSteamState.Complete:
          {
            SteamInventory.DestroyResult(mResult);
            break;
          }
      }
    }

    private void CheckForExchangeStatus()
    {
      var steamResult = SteamInventory.GetResultStatus(mResult);

      // We are still processing the results
      if (steamResult == EResult.k_EResultPending) return;

      if (steamResult != EResult.k_EResultOK)
      {
        OnError(steamResult);

        // A failed exchange reports a change of 0 with ExchangeFailed.
        mTaskResult = new ProfileInventoryUpdate(InventoryRequestStatus.ExchangeFailed, mMarketItem.UniqueID, mMarketItem.AttributeID, InventoryUpdateType.Exchange, 0);
        return;
      }

      // A successful exchange reports one item gained.
      mTaskResult = new ProfileInventoryUpdate(InventoryRequestStatus.ExchangeSuccessful, mMarketItem.UniqueID, mMarketItem.AttributeID, InventoryUpdateType.Exchange, 1);

      // Only success advances the state here; errors go through OnError.
      SteamState = eSteamState.ResultSuccess;
    }

    private readonly SteamRunner mRunner;
    private SteamInventoryResult_t mResult;
    private readonly SteamProfileInventory mProfileInventory;
    private readonly IMarketItem mMarketItem;
    private CallResult<SteamInventoryStartPurchaseResult_t> mPurchaseHandler;
  }
}
