/*
 * Adds Steam-specific connection checks on top of the shared connection manager. Update polls
 * whether the Steam user is logged on at most once per second and stores the answer as the
 * matchmaking flag, which IsDisconnectedFromAllPlayers reads. The two mesh checks combine that
 * flag, the base timeout status and per-player connection data from the base class.
 */
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Steamworks;

namespace Systems.Online.Steam.Network
{
    /// <summary>
    /// Custom connection manager to handle Steam connections
    /// </summary>
    public sealed class SteamConnectionManager : ConnectionManagerBase
    {
        /// <summary>
        /// Starts true, and Initialize resets it to true, so matchmaking counts as connected until
        /// the first poll, about a second after Initialize.
        /// </summary>
        private bool mIsMatchMakingConnected = true;

        private const long kUpdateIntervalTimeMS = 1000;

        private long mLastSteamTestTimeMS;

        /// <summary>
        /// <see cref="IConnectionManager.IsMatchMakingConnected"/>
        /// </summary>
        public override bool IsMatchMakingConnected
        {
            get
            {
                lock (mLockObject)
                {
                    return mIsMatchMakingConnected;
                }
            }
        }

        public override bool IsNetworkingEnabled { get { return true; } }

        /// C'tor
        public SteamConnectionManager()
        {
        }

        public override void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer)
        {
            base.Initialize(clock, messageFactory, transportLayer);

            mIsMatchMakingConnected = true;
            mLastSteamTestTimeMS = mClock.GetElapsedTimeSinceStart();
        }

        public override void Update()
        {
            base.Update();

            // At most once per 1000 ms, the matchmaking flag is set from Steam's logged-on state.
            if ((mClock.GetElapsedTimeSinceStart() - mLastSteamTestTimeMS) >= kUpdateIntervalTimeMS)
            {
                mIsMatchMakingConnected = SteamUser.BLoggedOn();
                mLastSteamTestTimeMS = mClock.GetElapsedTimeSinceStart();
            }
        }

        /// <summary>
        /// True only when every remote listed player reports a view of exactly Count - 1 peers, all
        /// of them in the list apart from entries that IsLocalPlayer accepts. For example, with
        /// [local, A, B], A's view must hold two entries. The outer skip compares against
        /// LocalPlayerID while the inner check uses IsLocalPlayer. An empty list gives true.
        /// </summary>
        public override bool IsConnectedToPlayers(List<NetworkPlayerID> connectedPlayers)
        {
            foreach (var player in connectedPlayers)
            {
                if (player != LocalPlayerID)
                {
                    var playerNetworkView = GetNetworkViewForPlayerID(player);
                    if ((playerNetworkView == null) || (playerNetworkView.Length != (connectedPlayers.Count - 1)))
                    {
                        return false;
                    }

                    foreach (var iter in playerNetworkView)
                    {
                        if (!iter.Key.IsLocalPlayer() && !connectedPlayers.Contains(iter.Key))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A timeout gives false. Otherwise every non-local player must be Closed, and even then
        /// the result is true only after the poll has seen Steam logged off.
        /// </summary>
        public override bool IsDisconnectedFromAllPlayers(List<NetworkPlayerID> players)
        {
            if (TimeoutStatus == TimeoutStatus.TimedOut)
            {
                return false;
            }

            foreach (var player in players)
            {
                if (!player.IsLocalPlayer() )
                {
                    var connectionData = GetConnectionDataForPlayerID(player);
                    if (connectionData.ConnectionState != ConnectionState.Closed)
                    {
                        return false;
                    }
                }
            }
            return !IsMatchMakingConnected;
        }
    }
}
