/*
 * Buys one market item with real money through Steam's store checkout. Activate registers a call
 * result for the start-purchase reply and a callback for inventory results, then starts the
 * purchase. The call result reports whether checkout began, and the inventory-result callback
 * delivers the final outcome as a ProfileInventoryUpdate. The base task is given a timeout of 60,
 * and Complete disposes both handlers.
 */
using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Steamworks;
using Systems.Online.Inventory;
using Systems.Online.Steam;

namespace Systems.Online.Steam.Inventory.Tasks
{
  internal class SteamStartInventoryRealCurrencyItemPurchaseTask : SteamTask<IProfileInventoryUpdate>
  {
    /// <summary>
    /// Passed to the base task as mTaskTimeout, the limit for waiting on this purchase.
    /// </summary>
    private const float kPurchaseTimeout = 60;
    public SteamStartInventoryRealCurrencyItemPurchaseTask(SteamRunner runner, IMarketItem marketItem)
      : base(null)
    {
      mRunner = runner;
      mSteamStateHandler = OnSteamStateChanged;

      mMarketItem = marketItem;
      mTaskTimeout = kPurchaseTimeout;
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
            // Both handlers exist before StartPurchase is called, so neither reply can arrive
            // unhandled.
            mConfirmPurchaseCallback = Callback<SteamInventoryResultReady_t>.Create(OnSteamConfirmItemPurchase);
            mStartPurchaseCallResult = CallResult<SteamInventoryStartPurchaseResult_t>.Create(OnSteamStartItemPurchase);

            // One definition with a quantity of 1; the arrays must line up entry for entry with
            // the count of 1 passed below.
            var steamItemDefinitions = new SteamItemDef_t[] { new SteamItemDef_t(mMarketItem.UniqueID.ID) };
            var quantities = new uint[] { 1 };
            var purchaseResult = SteamInventory.StartPurchase(steamItemDefinitions, quantities, 1);

            // Binds the returned API call handle so that OnSteamStartItemPurchase receives its
            // reply.
            mStartPurchaseCallResult.Set(purchaseResult);
            SteamState = eSteamState.PendingResult;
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
        case eSteamState.Complete:
          {
            // Disposed so later inventory results no longer reach this finished task.
            mConfirmPurchaseCallback?.Dispose();
            mStartPurchaseCallResult?.Dispose();
            break;
          }
      }
    }

    private void OnSteamStartItemPurchase(SteamInventoryStartPurchaseResult_t callback, bool ioFailure)
    {
      // An IO failure means no reply arrived; it is reported as FeatureUnvailableErr and ends the
      // task in ResultError.
      if (ioFailure)
      {
        mTaskError = SteamError.FeatureUnvailableErr;
        SteamState = eSteamState.ResultError;
        return;
      }

      if (callback.m_result != EResult.k_EResultOK)
      {
        OnError(callback.m_result);

        // A checkout that could not start reports a change of 0.
        mTaskResult = new ProfileInventoryUpdate(InventoryRequestStatus.PurchaseFailed, mMarketItem.UniqueID, mMarketItem.AttributeID, InventoryUpdateType.Purchase, 0);
        return;
      }

      // Checkout has started; the task keeps waiting in PendingResult for the inventory result.
      SteamState = eSteamState.PendingResult;
    }

    private void OnSteamConfirmItemPurchase(SteamInventoryResultReady_t callback)
    {
      // The result code of the ready event is taken as the purchase outcome: OK reports
      // PurchaseSuccessful with a change of 1, and anything else reports PurchaseFailed with 0.
      if (callback.m_result != EResult.k_EResultOK)
      {
        OnError(callback.m_result);

        mTaskResult = new ProfileInventoryUpdate(InventoryRequestStatus.PurchaseFailed, mMarketItem.UniqueID, mMarketItem.AttributeID, InventoryUpdateType.Purchase, 0);
        return;
      }

      mTaskResult = new ProfileInventoryUpdate(InventoryRequestStatus.PurchaseSuccessful, mMarketItem.UniqueID, mMarketItem.AttributeID, InventoryUpdateType.Purchase, 1);

      SteamState = eSteamState.ResultSuccess;
    }

    private readonly SteamRunner mRunner;
    private readonly IMarketItem mMarketItem;

    private CallResult<SteamInventoryStartPurchaseResult_t> mStartPurchaseCallResult;
    private Callback<SteamInventoryResultReady_t> mConfirmPurchaseCallback;
  }
}
