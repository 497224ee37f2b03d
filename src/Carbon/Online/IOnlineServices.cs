/*
 * Describes one platform's online layer: OnlineServiceStatus says whether its services can be
 * reached, and IOnlineServices exposes each service interface alongside the platform's name,
 * readiness and status.
 */
using Carbon.Network;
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

namespace Carbon.Online
{
    /// <summary>
    /// Whether the platform's online services can be reached.
    /// </summary>
    public enum OnlineServiceStatus
    {
        Offline,
        Online
    }

    /// <summary>
    /// One platform's set of online services, as the game sees it.
    /// </summary>
    public interface IOnlineServices
    {
        string Name { get; }
        /// <summary>
        /// Ready and Status are separate members, so being reachable and being ready are reported
        /// apart.
        /// </summary>
        bool Ready { get; }
        OnlineServiceStatus Status { get; }

        INetworkService Networking { get; }
        IAnalyticsService Analytics { get; }
        IAuthenticationService Authentication { get; }
        IProfileInventoryService Inventory { get; }
        IMarketService Market { get; }
        IMatchMakingClientService MatchMaking { get; }
        IMatchMakingHostService MatchMakingHost { get; }
        IProfileService Profiles { get; }
        ISocialService Social { get; }
        IStatisticsService Statistics { get; }
        IStorageService Storage { get; }
        IUGCService UGC { get; }

        /// <summary>
        /// Shutdown ends the whole set of services rather than any single one.
        /// </summary>
        void Shutdown();
        void SetDebugPlayerPing(IDebugPlayerPing playerPing);
    }
}
