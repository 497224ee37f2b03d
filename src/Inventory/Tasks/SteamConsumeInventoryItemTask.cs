/*
 * Consumes a given quantity of one owned inventory item instance through Steam Inventory and
 * reports the change as a ProfileInventoryUpdate. Enqueue hands the task to the runner, and
 * Activate starts the consume and keeps its result handle. PendingResult checks that handle's
 * status, FinalizeState sets Status from whether an error was recorded, and Complete destroys the
 * handle.
 */
using Carbon.Online;
using Carbon.Online.Inventory;
using Steamworks;
using Systems.Online.Inventory;

namespace Systems.Online.Steam.Inventory.Tasks
{
  internal class SteamConsumeInventoryItemTask : SteamTask<IProfileInventoryUpdate>
  {
    public SteamConsumeInventoryItemTask(SteamRunner runner, IProfileItem profileItem, int quantityToConsume)
      : base(null)
    {
      mRunner = runner;
      mSteamStateHandler = OnSteamStateChanged;

      mProfileItem = profileItem;
      mQuantityToConsume = quantityToConsume;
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
            var instanceToConsume = new SteamItemInstanceID_t { m_SteamItemInstanceID = mProfileItem.InstanceID };
            // The result handle written here is owned by the task until Complete destroys it.
            SteamInventory.ConsumeItem(out mResult, instanceToConsume, (uint)mQuantityToConsume);
            SteamState = eSteamState.PendingResult;
            break;
          }
        case eSteamState.PendingResult:
          {
            // A status that is still pending returns without changing state, so the task stays in
            // PendingResult.
            CheckForConsumeResults();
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
        // These states need no work here; Status is settled in FinalizeState.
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

    private void CheckForConsumeResults()
    {
      var steamResult = SteamInventory.GetResultStatus(mResult);

      // We are still processing the results
      if (steamResult == EResult.k_EResultPending) return;

      if (steamResult != EResult.k_EResultOK)
      {
        OnError(steamResult);

        // A failed consume reports a change of 0.
        mTaskResult = new ProfileInventoryUpdate(InventoryRequestStatus.PurchaseFailed, mProfileItem.CorrespondingItem.UniqueID, mProfileItem.AttributeID, InventoryUpdateType.Consume, 0);
        return;
      }

      // The change is negative: consuming 3 reports -3.
      mTaskResult = new ProfileInventoryUpdate(InventoryRequestStatus.ConsumtionSuccessful, mProfileItem.CorrespondingItem.UniqueID, mProfileItem.AttributeID, InventoryUpdateType.Consume, -mQuantityToConsume);

      // Only success advances the state here; the error path leaves that to OnError.
      SteamState = eSteamState.ResultSuccess;
    }

    private readonly SteamRunner mRunner;
    private SteamInventoryResult_t mResult;
    private readonly IProfileItem mProfileItem;
    private readonly int mQuantityToConsume;
  }
}
