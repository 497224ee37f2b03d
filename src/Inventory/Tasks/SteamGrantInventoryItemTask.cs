/*
 * Grants one market item to the signed-in user through Steam's promo-item grant and reports it as
 * a ProfileInventoryUpdate. The state handler enqueues the task and, on Activate, starts the grant
 * with the item definition taken from the market item's unique ID. It then checks the result
 * handle on PendingResult, sets Status in FinalizeState and destroys the handle on Complete.
 */
using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Steamworks;
using Systems.Online.Inventory;

namespace Systems.Online.Steam.Inventory.Tasks
{
  internal class SteamGrantInventoryItemTask : SteamTask<IProfileInventoryUpdate>
  {
    public SteamGrantInventoryItemTask(SteamRunner runner, IMarketItem marketItem)
      : base(null)
    {
      mRunner = runner;
      mSteamStateHandler = OnSteamStateChanged;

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
            // The market item's unique ID value is used directly as the Steam item definition
            // number.
            var definition = new SteamItemDef_t() { m_SteamItemDef = mMarketItem.UniqueID.ID };
            SteamInventory.AddPromoItem(out mResult, definition);
            SteamState = eSteamState.PendingResult;
            break;
          }
        case eSteamState.PendingResult:
          {
            // A pending status returns without changing state.
            CheckForAwardResults();
            break;
          }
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
            // Frees the Steam result handle created on Activate.
            SteamInventory.DestroyResult(mResult);
            break;
          }
      }
    }

    private void CheckForAwardResults()
    {
      var steamResult = SteamInventory.GetResultStatus(mResult);

      // We are still processing the results
      if (steamResult == EResult.k_EResultPending) return;

      if (steamResult != EResult.k_EResultOK)
      {
        OnError(steamResult);

        // A failed grant reports a change of 0 with GrantFailed.
        mTaskResult = new ProfileInventoryUpdate(InventoryRequestStatus.GrantFailed, mMarketItem.UniqueID, mMarketItem.AttributeID, InventoryUpdateType.Grant, 0);
        return;
      }

      // A successful grant always reports a change of 1, for the one item granted.
      mTaskResult = new ProfileInventoryUpdate(InventoryRequestStatus.GrantSuccessful, mMarketItem.UniqueID, mMarketItem.AttributeID, InventoryUpdateType.Grant, 1);

      // Only success advances the state here; errors go through OnError.
      SteamState = eSteamState.ResultSuccess;
    }

    private readonly SteamRunner mRunner;
    private SteamInventoryResult_t mResult;
    private readonly IMarketItem mMarketItem;
  }
}
