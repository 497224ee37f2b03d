/*
 * Builds and owns the Steam implementation of the game's online services. The constructor starts
 * one SteamRunner and passes it to each service. It also wires the services that depend on each
 * other: inventory on market, and matchmaking on profile and networking. The host drives the
 * provider each frame through Update, which pumps the runner before the services and then
 * refreshes Status, and tears it down through Shutdown. Attribute, level-metadata and feature
 * services arrive through the IUse Bind/Unbind pairs and are forwarded to the services that use
 * them.
 */
using System;

using Carbon.Attributes;
using Carbon.Core;
using Carbon.Core.Pipeline;
using Carbon.Core.Services;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.Analytics;
using Carbon.Online.Authentication;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Carbon.Online.MatchMaking;
using Carbon.Online.Profile;
using Carbon.Online.Social;
using Carbon.Online.Statistics;
using Carbon.Online.Storage;
using Carbon.Online.UGC;

using Steamworks;

using Systems.Online.Steam.Analytics;
using Systems.Online.Steam.Authentication;
using Systems.Online.Steam.Inventory;
using Systems.Online.Steam.Market;
using Systems.Online.Steam.MatchMaking;
using Systems.Online.Steam.Network;
using Systems.Online.Steam.Profile;
using Systems.Online.Steam.Social;
using Systems.Online.Steam.Statistics;
using Systems.Online.Steam.Storage;
using Systems.Online.Steam.UGC;

namespace Systems.Online.Steam
{
	public class SteamServiceProvider : IOnlineServices, IPresUpdate,
										IUse<IAttributeDatabase>, IUse<ILevelMetadataService>, IUse<Game.Common.IFeatureServiceFacade>
	{
        /// <summary>
        /// Read only by the constructor, so changing it after construction does not affect an
        /// existing provider.
        /// </summary>
        public static readonly ConfigIntVar sSteamAppID = new ConfigIntVar("steam", "appid",
          "App ID to use when launching the game.", 1072190,
          int.MinValue, int.MaxValue, null, null);

		private readonly SteamRunner mRunner;
        private readonly ConfigSettings mConfig;
        private readonly AnalyticsService mAnalytics;
        private readonly AuthenticationService mAuthentication;
        private readonly SteamProfileInventoryService mProfileInventory;
        private readonly SteamMarketService mMarket;
        private readonly MatchMakingService mMatchMaking;
        private readonly SteamProfileService mProfile;
        private readonly SocialService mSocial;
        private readonly StatisticsService mStatistics;
        private readonly StorageService mStorage;
        /// <summary>
        /// Not readonly because Shutdown sets it to null; after that, Networking returns null and
        /// SetDebugPlayerPing does nothing.
        /// </summary>
        private SteamNetworkService mNetworkService;
        private readonly UGCService mUGC;

        public string Name => "Steam Online Services";
        internal ConfigSettings Config => mConfig;
        internal SteamRunner Runner => mRunner;

        public bool Ready => mRunner.IsAlive;

        public OnlineServiceStatus Status { get; set; }

        public INetworkService Networking => mNetworkService;

        public IAnalyticsService Analytics => mAnalytics;

        public IAuthenticationService Authentication => mAuthentication;

        public IProfileInventoryService Inventory => mProfileInventory;

        public IMarketService Market => mMarket;
        public IMatchMakingClientService MatchMaking => mMatchMaking;
        public IMatchMakingHostService MatchMakingHost => mMatchMaking;
        public IProfileService Profiles => mProfile; 

        public ISocialService Social => mSocial;
        public IStatisticsService Statistics => mStatistics;
        public IStorageService Storage => mStorage;
        public IUGCService UGC => mUGC;

        public SteamServiceProvider()
        {
			// The runner is created and started before any service exists, and every service below
			// receives that same runner.
			mConfig = new ConfigSettings()
			{
                AppId = new AppId_t((uint)sSteamAppID.Value),
				AppKey = String.Empty,
                AppSecret = String.Empty
			};
			mRunner = new SteamRunner(mConfig);
            mRunner.Start();

            mAnalytics = new AnalyticsService(mRunner);
            mAuthentication = new AuthenticationService(mRunner);
            mMarket = new SteamMarketService(mRunner);
            mProfileInventory = new SteamProfileInventoryService(mRunner, mMarket);
            mStatistics = new StatisticsService(mRunner);
            mProfile = new SteamProfileService(mRunner);
            mMatchMaking = new MatchMakingService(mRunner, mProfile);
            mSocial = new SocialService(mRunner);
            mStorage = new StorageService(mRunner);
            mUGC = new UGCService(mRunner);
            // The network service calls back into UpdateNetwork instead of holding the runner, so
            // each network pump passes through that method's exception handling.
            mNetworkService = new SteamNetworkService(UpdateNetwork);
            // Assigned only once both objects exist, because matchmaking reaches the network
            // service through this property.
            mMatchMaking.NetworkService = mNetworkService;

            // Seeds Status from Ready so that UpdateOnlineStatus has an Online or Offline baseline
            // to flip. For example, if the runner is alive but IsOnline is false, Status starts as
            // Online and becomes Offline in the next call.
            Status = Ready ? OnlineServiceStatus.Online : OnlineServiceStatus.Offline;

            UpdateOnlineStatus();
		}

		/// <summary>
		/// Networking shuts down first and is nulled, so later SetDebugPlayerPing calls become
		/// no-ops. The runner stops last, after every service that holds it.
		/// </summary>
		public void Shutdown()
		{
			if(mNetworkService != null)
			{
				mNetworkService.Shutdown();
				mNetworkService = null;
			}

			mUGC.Stop();
            mMatchMaking.Stop();
			mStatistics.Stop();
            mProfile.Stop();
			mRunner.Stop();
		}

		/// <summary>
		/// Exceptions from the runner's network pump are logged on the network channel and
		/// swallowed, so they never propagate into the network service that invoked this delegate.
		/// </summary>
		void UpdateNetwork()
		{
			try
			{
				mRunner.UpdateNetwork();
			}
			catch(Exception e)
			{
				Log.Error(Log.Channel.Network, "Steam UpdateNetwork Error : {0}] \n", e.ToString());
			}
		}

		/// <summary>
		/// The runner is pumped before the services that use it, and Status is refreshed after all
		/// of them.
		/// </summary>
		public void Update()
		{
			mRunner.Update();
			mMatchMaking.Update();
			mStatistics.Update();
            mProfileInventory.Update();
			mUGC.Update();
			UpdateOnlineStatus();
		}

        public void SetDebugPlayerPing(IDebugPlayerPing playerPing)
        {
            if(mNetworkService != null)
            {
                mNetworkService.SetDebugPlayerPing(playerPing);
            }
        }

		/// <summary>
		/// Only switches between Online and Offline; any other Status value, including one set
		/// through the public setter, is left as it is. For example, Online with IsOnline false
		/// becomes Offline, while Offline with IsOnline false stays Offline.
		/// </summary>
		void UpdateOnlineStatus()
		{
			bool isOnline = mRunner.IsOnline();

			if(Status == OnlineServiceStatus.Online && !isOnline)
			{
				Status = OnlineServiceStatus.Offline;
			}
			else if(Status == OnlineServiceStatus.Offline && isOnline)
			{
				Status = OnlineServiceStatus.Online;
			}
		}

        /// <summary>
        /// Attribute data goes to the three services that consume it; Unbind forwards to the same
        /// three, in the same order.
        /// </summary>
        void IUse<IAttributeDatabase>.Bind(IAttributeDatabase service)
        {
            mMatchMaking.Bind(service);
            mMarket.Bind(service);
            mStatistics.Bind(service);
        }
        void IUse<IAttributeDatabase>.Unbind(IAttributeDatabase service)
        {
            mMatchMaking.Unbind(service);
            mMarket.Unbind(service);
            mStatistics.Unbind(service);
        }
        void IUse<ILevelMetadataService>.Bind(ILevelMetadataService service)
        {
            mMatchMaking.Bind(service);
        }
        void IUse<ILevelMetadataService>.Unbind(ILevelMetadataService service)
        {
            mMatchMaking.Unbind(service);
        }
        void IUse<Game.Common.IFeatureServiceFacade>.Bind(Game.Common.IFeatureServiceFacade facade)
        {
            mMatchMaking.Bind(facade);
        }
        void IUse<Game.Common.IFeatureServiceFacade>.Unbind(Game.Common.IFeatureServiceFacade facade)
        {
            mMatchMaking.Unbind(facade);
        }
    }
}
