/*
 * Fetches the whole Steam inventory of the signed-in user and loads it into the
 * SteamProfileInventory given at construction. The state handler enqueues the task, requests all
 * items on Activate and checks the result handle on PendingResult. It then sets Status in
 * FinalizeState and destroys the handle on Complete.
 */
using Carbon.Online;
using Carbon.Online.Inventory;
using Steamworks;
using Systems.Online.Inventory;

namespace Systems.Online.Steam.Inventory.Tasks
{
  internal class SteamGetProfileInventoryTask : SteamTask<IProfileInventory>
  {
    public SteamGetProfileInventoryTask(SteamRunner runner, SteamProfileInventory profileInventory)
      : base(null)
    {
      mRunner = runner;
      mProfileInventory = profileInventory;
      mSteamStateHandler = OnSteamStateChanged;
    }

    protected void OnSteamStateChanged(SteamTask<IProfileInventory> task, eSteamState oldState, eSteamState newState)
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
            SteamInventory.GetAllItems(out mResult);
            SteamState = eSteamState.PendingResult;
            break;
          }
        case eSteamState.PendingResult:
          {
            // Runs when the state becomes PendingResult; a pending status returns and leaves the
            // state as it is.
            CheckForInventoryResults();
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
            SteamInventory.DestroyResult(mResult);
            break;
          }
      }
    }

    private void CheckForInventoryResults()
    {
      var steamResult = SteamInventory.GetResultStatus(mResult);

      // We are still processing the results
      if (steamResult == EResult.k_EResultPending) return;

      if (steamResult != EResult.k_EResultOK)
      {
        OnError(steamResult);
        // On failure mTaskResult is left unset and the inventory is not reloaded.
        return;
      }

      // This must run while the handle is still alive; Complete destroys it afterwards.
      mProfileInventory.Load(mResult);
      // The caller receives the same inventory object, updated in place.
      mTaskResult = mProfileInventory;

      SteamState = eSteamState.ResultSuccess;
    }

    private readonly SteamRunner mRunner;
    private SteamInventoryResult_t mResult;
    private readonly SteamProfileInventory mProfileInventory;
  }
}
