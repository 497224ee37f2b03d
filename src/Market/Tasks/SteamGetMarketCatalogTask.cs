/*
 * Steam task that waits for both item definitions and prices, then builds a SteamMarketCatalog. On
 * Activate it starts loading definitions, sends an asynchronous price request and moves to
 * PendingResult. Whenever the handler is invoked for PendingResult, it checks whether definitions
 * exist and whether the price callback has created the catalog. Only when both are ready does it
 * load the catalog and move to ResultSuccess. Complete disposes the price call result, and
 * FinalizeState turns any recorded error into the request Status.
 */
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Market;
using Steamworks;

namespace Systems.Online.Steam.Market.Tasks
{
    internal class SteamGetMarketCatalogTask : SteamTask<IMarketCatalog>
    {
        /// <summary>
        /// Refreshed on every check; zero means Steam has no definitions available yet.
        /// </summary>
        private uint mExpectedNumberOfDefinitions = 0;
        private readonly SteamRunner mRunner;
        private readonly IAttributeDatabase mAttributeDatabase;

        private SteamMarketCatalog mMarketCatalog;
        private CallResult<SteamInventoryRequestPricesResult_t> mRequestPricesCallResult;

        public SteamGetMarketCatalogTask(
            SteamRunner runner,
            IAttributeDatabase attributeDatabase) : base(null)
        {
            mRunner = runner;
            mAttributeDatabase = attributeDatabase;
            // Routes every state transition of this task through OnSteamStateChanged.
            mSteamStateHandler = OnSteamStateChanged;
        }

        #region SteamTask implementations
        protected void OnSteamStateChanged(SteamTask<IMarketCatalog> task, SteamTask.eSteamState oldState, SteamTask.eSteamState newState)
        {
            switch (newState)
            {
                case SteamTask.eSteamState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;
                case SteamTask.eSteamState.Activate:
                    {
                        SteamInventory.LoadItemDefinitions();

                        // The CallResult is kept in a field so the price callback stays registered
                        // until Complete disposes it.
                        mRequestPricesCallResult = CallResult<SteamInventoryRequestPricesResult_t>.Create(OnSteamRequestPrices);
                        SteamAPICall_t handle = SteamInventory.RequestPrices();
                        mRequestPricesCallResult.Set(handle, null);

                        SteamState = SteamTask.eSteamState.PendingResult;
                    }
                    break;
                case SteamTask.eSteamState.PendingResult:
                    {
                        CheckIfItemDefinitionsLoaded();
                    }
                    break;
                case SteamTask.eSteamState.Complete:
                    mRequestPricesCallResult?.Dispose();
                    break;
                case SteamTask.eSteamState.FinalizeState:
                    // Error if any error was recorded during the task, Success otherwise.
                    if (mTaskError != null)
                    {
                        Status = RequestStatus.Error;
                    }
                    else
                    {
                        Status = RequestStatus.Success;
                    }
                    break;
                case SteamTask.eSteamState.ResultTimeout:
                case SteamTask.eSteamState.ResultSuccess:
                case SteamTask.eSteamState.ResultError:
                    break;
            }
        }
        #endregion

        #region Private Methods

        private void CheckIfItemDefinitionsLoaded()
        {
            // see if our items are ready; they should be
            mExpectedNumberOfDefinitions = 0;
            SteamInventory.GetItemDefinitionIDs(null, ref mExpectedNumberOfDefinitions);
            // Definitions are not loaded yet, so it waits for a later check.
            if (mExpectedNumberOfDefinitions == 0)
                return;

            // we shouldn't make it this far without this being valid, but just in case...
            if (mMarketCatalog == null)
                return;

            // A failed load ends the task in error, and the service falls back to an empty catalog.
            if (!mMarketCatalog.Load(mExpectedNumberOfDefinitions, mAttributeDatabase))
            {
                OnError(EResult.k_EResultFail);
                return;
            }

            // we got a success!
            mTaskResult = mMarketCatalog;
            SteamState = SteamTask.eSteamState.ResultSuccess;
        }

        private void OnSteamRequestPrices(SteamInventoryRequestPricesResult_t callback, bool ioFailure)
        {
            if (ioFailure)
            {
                Log.Error(Log.Channel.Network, "IO error occured downloading the Steam item prices!");
                mTaskError = SteamError.FeatureUnvailableErr;
                SteamState = SteamTask.eSteamState.ResultError;
            }
            else if (callback.m_result == EResult.k_EResultOK)
            {
                // The currency code from the callback picks the culture used to format prices.
                mMarketCatalog = new SteamMarketCatalog(callback.m_rgchCurrency);
            }
        }

        #endregion
    }
}
