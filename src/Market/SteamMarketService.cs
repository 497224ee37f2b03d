/*
 * Fetches the market catalog through SteamGetMarketCatalogTask and keeps the latest one for
 * Catalog. GetMarketCatalog starts the task with the bound attribute database. The completion
 * handler stores the result, or an empty catalog when the fetch failed or the debug variable
 * forces a failure, and then raises OnMarketCatalogRetrieved. Catalog stays null until the first
 * fetch completes. The attribute database has to be bound through IUse before fetching, because
 * the catalog load reads it.
 */
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Market;
using Carbon.Core.Services;
using Systems.Online.Steam.Market.Tasks;

namespace Systems.Online.Steam.Market
{
    internal class SteamMarketService : ServiceProxy, IMarketService, IUse<IAttributeDatabase>
    {
        private IMarketCatalog mMarketCatalog;
        /// <summary>
        /// When true, every fetched catalog is thrown away and replaced with the empty fallback.
        /// </summary>
        private static ConfigBoolVar sFakeFailLoadCatalog = new ConfigBoolVar("debug", "fake_load_catalog_failure", "if true, acts as if the catalog of items failed to download", false);

        public event OnMarketCatalogRetrieved OnMarketCatalogRetrieved = (catalog) => { };

        #region Public Methods

        public SteamMarketService(SteamRunner runner) : base(runner, "market")
        {
        }

        /// <summary>
        /// Will retrieve the current market catalog; the code will reference the asset files, so it's important for developers to ensure the right player is looking at the right
        /// catalog. 
        /// </summary>
        public bool GetMarketCatalog()
        {
            var request = new SteamGetMarketCatalogTask(Runner, AttributeDatabase);
            ((IRequest)request).StateChanged += HandleMarketCatalogRetrieved;
            return request.Execute();
        }

        #endregion

        #region Private Methods

        private void HandleMarketCatalogRetrieved(IRequest request, RequestStatus state)
        {
            if (request.IsComplete())
            {
                request.StateChanged -= HandleMarketCatalogRetrieved;

                var catalog = request.ResultCastAs<IMarketCatalog>();
                mMarketCatalog = sFakeFailLoadCatalog.Value ? null : catalog.Result;

                // store an empty catalog if the catalog failed to download
                mMarketCatalog ??= new SteamMarketCatalog(string.Empty);

                OnMarketCatalogRetrieved(mMarketCatalog);
            }
        }

        #endregion

        #region Properties

        public IAttributeDatabase AttributeDatabase { get; private set; }
        public IMarketCatalog Catalog => mMarketCatalog;

        #endregion

        #region IUse implementation
        /// <summary>
        /// Unbind clears the reference whatever service is passed in.
        /// </summary>
        void IUse<IAttributeDatabase>.Bind(IAttributeDatabase service) { AttributeDatabase = service; }

        void IUse<IAttributeDatabase>.Unbind(IAttributeDatabase service) { AttributeDatabase = null; }
        #endregion
    }
}
