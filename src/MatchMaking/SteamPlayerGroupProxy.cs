using System;
using System.Collections.Generic;
using System.IO;
using Carbon.Core.Collections;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using LZ4;
using Steamworks;
using Systems.Online.Steam.Network;

namespace Systems.Online.Steam.MatchMaking
{
    /// <summary>
    /// Tracks lobby membership over the Steam lobby chat channel and carries group messages as
    /// LZ4-compressed chat entries. Membership changes arrive both as presence messages and as
    /// Steam member-state callbacks, and both paths go through HandlePlayerJoin and
    /// HandlePlayerLeft so that each change is reported once.
    /// </summary>
    internal class SteamPlayerGroupProxy : IPlayerGroupProxy
    {
        /// <summary>
        /// Upper bound on one serialized message before compression. Outgoing messages are written
        /// into this buffer and incoming ones are decoded into a buffer of the same size.
        /// </summary>
        private const int kMaxMessageSize = 32768; // 32k

        private BinaryStreamWriter mOutgoingDataCachedWriter;
        private BinaryStreamReader mIncomingDataCachedReader;

        private byte[] mOutgoingMessageBuffer;
        private byte[] mIncomingMessageBuffer;

        /// <summary>
        /// The Steam-side buffers are 4096 bytes, so a compressed chat entry larger than that
        /// cannot be sent from here or read into here.
        /// </summary>
        private byte[] mOutgoingSteamBuffer;
        private byte[] mIncomingSteamBuffer;

        protected CSteamID mGroupID;

        protected CSteamID mHostID;
        protected NetworkPlayerID mHostPlayerID;
        protected NetworkPlayerID mLocalPlayerID;

        protected Collection<NetworkPlayerID> mMembers;

        protected int mMaxPlayers;

        protected bool mIsClosed;
        
        protected SteamNetworkService mNetworkService;

        // This allows us to initially disable processing of messages while the lobby is being set up by the origin user (lobby owner).
        protected bool mProcessMessages;

        // When set to true, the group is no longer
        // joinable and listeners are told so.

        public bool IsClosed { get { return mIsClosed; } set { if (this.OnLobbyJoinableChanged != null) { this.OnLobbyJoinableChanged(!value); mIsClosed = value; } } }

        // Returns player ids for everyone in the group.

        public Collection<NetworkPlayerID> MemberIDs { get { return mMembers; } }

        // Returns the default maximum number of members
        // that this group supports.

        public virtual int MaxMemberCount { get { return mMaxPlayers; } set { SteamMatchmaking.SetLobbyMemberLimit(mGroupID, value); mMaxPlayers = value; } }

        // Get the worst case latency recorded by the group.

        public long WorstCaseLatencyMS { get { return 0; } }

        // Initializes a player group proxy without
        // the benefit of prior knowledge of a group
        // or starting a new one. This is just to unpack
        // the data structures that we want to use to track
        // out state.

        public bool Initialize(CSteamID groupID, CSteamID hostID, int maxMembers, Carbon.Network.INetworkService netService)
        {
            // All buffers are allocated per Initialize call and reused for every send and receive,
            // so sends and receives each share one set of buffers.
            this.mOutgoingSteamBuffer = new byte[4096];
            this.mIncomingSteamBuffer = new byte[4096];

            this.mOutgoingMessageBuffer = new byte[kMaxMessageSize];
            this.mIncomingMessageBuffer = new byte[kMaxMessageSize];

            // The writer wraps the fixed outgoing buffer directly, so what it writes lands in
            // mOutgoingMessageBuffer, which InternalSend then compresses.
            this.mOutgoingDataCachedWriter = new BinaryStreamWriter(new MemoryStream(this.mOutgoingMessageBuffer, 0, kMaxMessageSize), false);
            // The reader's own stream is only a placeholder, because each receive points it at
            // mIncomingMessageBuffer through ResetContents.
            this.mIncomingDataCachedReader = new BinaryStreamReader(new MemoryStream(kMaxMessageSize), false);

            // Prepare the steam data processors.
            // Mainly to process all chat receive and chat update
            // messages through the normal external channels.

            this.mLobbyChatMsg = Callback<LobbyChatMsg_t>.Create(OnSteamLobbyChatMsg);
            this.mLobbyChatUpdate = Callback<LobbyChatUpdate_t>.Create(OnSteamLobbyChatUpdate);
            this.mLobbyKicked = Callback<LobbyKicked_t>.Create(OnSteamLobbyKicked);
            this.mSteamServersDisconnected = Callback<SteamServersDisconnected_t>.Create(OnSteamServerDisconnected);

            // This is null when netService is not a SteamNetworkService, and both InternalSend and
            // OnSteamLobbyChatMsg dereference it.
            this.mNetworkService = netService as SteamNetworkService;
            this.mGroupID = groupID;

            this.mHostID = hostID;
            this.mHostPlayerID = new NetworkPlayerID(hostID.m_SteamID);
            this.mLocalPlayerID = NetworkPlayerIDManager.Instance.LocalPlayerID;

            // mMaxPlayers is still zero here when Initialize runs on a fresh instance, so this
            // capacity is not maxMembers. MaxMemberCount is assigned below.
            this.mMembers = new Collection<NetworkPlayerID>(mMaxPlayers);
            // Messages stay swallowed until Join or Create switches processing on.
            this.mProcessMessages = false;

            // This goes through the property setter, so it also pushes the member limit to Steam.
            this.MaxMemberCount = maxMembers;

            return true;
        }

        // Callback handler for when a player joins.

        protected virtual void InternalPlayerJoin(NetworkPlayerID playerID)
        {
            // If we're the host, reply back to the new player with a summary greeting message.

            if (mHostPlayerID.IsLocalPlayer())
            {
                // The new player gets a copy of the current member list. HandlePlayerJoin has
                // already added the player, so the new player appears in this list too.
                PlayerGroupPresenceMessage presenceMsg = new PlayerGroupPresenceMessage(playerID, PlayerGroupPresenceMessage.PresenceStatus.Joined, this.mGroupID.m_SteamID) { GroupMembers = new List<NetworkPlayerID>(this.mMembers) };
                Send(playerID, presenceMsg);
            }
            OnPlayerJoin(playerID);
        }

        /// <summary>
        /// This adds the player and raises the join callbacks only the first time, so repeated join
        /// notices for the same player have no effect.
        /// </summary>
        private void HandlePlayerJoin(NetworkPlayerID player)
        {
            if (!mMembers.Contains(player))
            {
                lock (mMembers)
                {
                    mMembers.Add(player);
                }

                this.InternalPlayerJoin(player);
            }
        }
        
        // Callback handler for when a player leaves the group.

        protected virtual void InternalPlayerLeave(NetworkPlayerID playerID)
        {
            this.OnPlayerLeave(playerID);
        }

        // Callback handler for when the host changes.

        protected virtual void InternalHostMigrated(UInt64 groupID, NetworkPlayerID preHost, NetworkPlayerID newHost)
        {
            // Both host fields must change together, because the message filters compare against
            // mHostPlayerID while mHostID holds the Steam form.
            this.mHostPlayerID = newHost;
            this.mHostID = new CSteamID(newHost.ID);
            this.OnHostMigrated(groupID, preHost, newHost);
        }
        
        /// <summary>
        /// This raises the leave callbacks only when the player was actually a member, so a player
        /// reported by several sources is announced once.
        /// </summary>
        private void HandlePlayerLeft(NetworkPlayerID playerID)
        {
            bool removed;

            lock (mMembers)
            {
                removed = mMembers.Remove(playerID);
            }

            if (removed)
            {
                this.InternalPlayerLeave(playerID);
            }
        }

        // Incoming connection close events.

        private void OnNetworkConnectionClose(NetworkPlayerID player)
        {
            HandlePlayerLeft(player);
        }

        private void OnNetworkConnectionDisconnect(NetworkPlayerID player)
        {
            HandlePlayerLeft(player);
        }

        private void OnNetworkConnectionMessageReceive(NetworkPlayerID player, Message message)
        {
            // Swallow messages until we're ready.

            if (mProcessMessages == false) return;

            switch (message.UniqueType)
            {
                case MessageType.GroupPresenceUpdate:
                    {
                        // This cast relies on the UniqueType check above to guarantee the message
                        // type.
                        PlayerGroupPresenceMessage msg = (PlayerGroupPresenceMessage)message;

                        // Presence changes are only accepted from the host or from the player they describe.

                        bool fromHost = player == mHostPlayerID;
                        // This drops presence messages from third parties, so a member cannot add
                        // or remove someone else unless it is the host.
                        if (!fromHost && !(player == msg.PlayerID)) break;

                        if (msg.Status == PlayerGroupPresenceMessage.PresenceStatus.Joined)
                        {
                            if (!mHostPlayerID.IsLocalPlayer())
                            {
                                // Only a non-host receiving the host's greeting that names itself
                                // takes in the full roster. It skips its own entry here and adds
                                // itself just after.
                                if (fromHost && msg.PlayerID == mLocalPlayerID)
                                {
                                    if (msg.GroupMembers != null && msg.GroupMembers.Count > 0)
                                    {
                                        foreach (NetworkPlayerID memberID in msg.GroupMembers)
                                        {
                                            if (memberID == msg.PlayerID) continue;

                                            HandlePlayerJoin(memberID);
                                        }
                                    }
                                }
                            }
                            
                            HandlePlayerJoin(msg.PlayerID);
                        }

                        else if (msg.Status == PlayerGroupPresenceMessage.PresenceStatus.Left)
                        {
                            HandlePlayerLeft(msg.PlayerID);
                        }
                    }
                    break;

                default:
                    OnPlayerMessage(player, message);
                    break;
            }
        }

        // Initializes this proxy to send messages in
        // and out to external listeners.

        public bool Join()
        {
            // Allow message to be sent and received.
            this.mProcessMessages = true;

            // This announces the local player to the whole group. On the host, InternalPlayerJoin
            // answers the announcement with the roster.
            Send(NetworkPlayerID.kInvalidID, new PlayerGroupPresenceMessage(mLocalPlayerID, PlayerGroupPresenceMessage.PresenceStatus.Joined, mGroupID.m_SteamID));

            return true;
        }

        // Begins to host a player group. Once we have this up
        // our PlayerGroupHostProxy should catch us and sub-class
        // to handle this level of control in seperation.

        public bool Create(int maxPlayers, bool startClosed)
        {
            // Allow message to be sent and received.
            this.mProcessMessages = true;

            // IsClosed only stores the value when OnLobbyJoinableChanged is non-null. The event
            // defaults to an empty delegate, so this holds unless every handler is removed.
            this.IsClosed = startClosed;
            this.MaxMemberCount = maxPlayers;

            // Alert everyone that we have created the lobby.

            OnGroupCreated(this.mGroupID.m_SteamID);
            // The host adds itself, and because it is the local host this also runs the greeting
            // path, which Send then skips because the target is local.
            HandlePlayerJoin(this.mHostPlayerID);

            return true;
        }

        // Removes the proxy from the player group.

        public virtual void Leave()
        {
            // The Steam callbacks are disposed without clearing mMembers. Calling Leave before
            // Initialize throws because the fields are still null.
            mLobbyChatMsg.Dispose();
            mLobbyChatUpdate.Dispose();
            mLobbyKicked.Dispose();
            mSteamServersDisconnected.Dispose();
        }

        // This kicks a player from the group. If the player has been previously
        // addded they will be removed as well.

        public virtual bool Kick(NetworkPlayerID playerID)
        {
            // Check if we're the host first, so we can know whether or not we're allowed to kick players.

            if (!mHostPlayerID.IsLocalPlayer())
            {
                return false;
            }

            // Announce that the player has been removed from the group.

            PlayerGroupPresenceMessage msg = new PlayerGroupPresenceMessage(playerID, PlayerGroupPresenceMessage.PresenceStatus.Left, mGroupID.m_SteamID) { GroupMembers = new List<NetworkPlayerID>(this.mMembers) };
            msg.GroupMembers.Remove(playerID);
            Send(msg);

            HandlePlayerLeft(playerID);
            return true;
        }

        // This checks to see if a player is a registered
        // member inside the group.

        public bool IsMember(NetworkPlayerID playerID)
        {
            return mMembers.Contains(playerID);
        }
        
        private void InternalSend(Message msg, NetworkPlayerID targetPlayer)
        {
            // This resets the cached writer so each message starts at offset 0 of the shared
            // buffer.
            mOutgoingDataCachedWriter.Truncate();
            SteamMessageWrapper messageWrapper = new SteamMessageWrapper(mNetworkService.NetworkMessageFactory, targetPlayer, msg);
            {
                messageWrapper.Write(mOutgoingDataCachedWriter);
            }

            // finalLen is the compressed size. It is bounded by the 4096-byte Steam buffer, and
            // the whole result is sent as a single chat entry; a message that does not fit makes
            // Encode return a negative length and is not sent.
            int finalLen = LZ4Codec.Encode(this.mOutgoingMessageBuffer, 0, mOutgoingDataCachedWriter.DataLength, this.mOutgoingSteamBuffer, 0, 4096);
            
            if (finalLen > 0)
            {
                SteamMatchmaking.SendLobbyChatMsg(mGroupID, mOutgoingSteamBuffer, finalLen);
            }
        }

        // Sends a message to the group.

        public void Send(Message msg)
        {
            this.InternalSend(msg, NetworkPlayerID.kInvalidID);
        }

        // Sends a message to a specific individual
        // in the group. Another player identifier can
        // be provided, otherwise we'll just need to exclude
        // ourselves from the result.

        public void Send(NetworkPlayerID playerID, Message msg)
        {
            // Sending to the local player does nothing, so a host never messages itself.
            if (playerID.IsLocalPlayer() == false)
            {
                InternalSend(msg, playerID);
            }
        }
        
        // Fired when an event has been recieved from a steam user for the lobby chat.

        protected virtual void OnSteamLobbyChatMsg(LobbyChatMsg_t callback)
        {
            // Steam raises this callback for every lobby the user is in, so entries from other
            // lobbies are ignored.
            if (callback.m_ulSteamIDLobby != mGroupID.m_SteamID) return;

            CSteamID steamIDUser;
            EChatEntryType chatEntryType;

            int finalSize = SteamMatchmaking.GetLobbyChatEntry(new CSteamID(callback.m_ulSteamIDLobby), (int)callback.m_iChatID, out steamIDUser, mIncomingSteamBuffer, (int)mIncomingSteamBuffer.Length, out chatEntryType);
            if (finalSize > 0)
            {
                NetworkPlayerID networkPlayerID = new NetworkPlayerID(steamIDUser.m_SteamID);

                // Filter local origin pings.

                if (networkPlayerID.IsLocalPlayer() == false)
                {
                    // When the decoded size is zero or less, the entry is dropped without notice.
                    int decodedLen = LZ4Codec.Decode(mIncomingSteamBuffer, 0, finalSize, mIncomingMessageBuffer, 0, kMaxMessageSize, false);
                    if (decodedLen > 0)
                    {
                        mIncomingDataCachedReader.ResetContents(this.mIncomingMessageBuffer, decodedLen);
                        SteamMessageWrapper wrapper = new SteamMessageWrapper(mNetworkService.NetworkMessageFactory);
                        wrapper.ReadHeader(mIncomingDataCachedReader);

                        // An invalid target means a broadcast, so the body is read only for
                        // broadcasts or for messages addressed to this player. Messages for other
                        // players are skipped after the header.
                        if (wrapper.TargetPlayerID.IsLocalPlayer() || NetworkPlayerIDExtensions.IsValid(wrapper.TargetPlayerID) == false)
                        {
                            wrapper.ReadBody(mIncomingDataCachedReader);
                            this.OnNetworkConnectionMessageReceive(networkPlayerID, wrapper.Message);
                        }
                    }
                }
            }
        }

        protected virtual void OnSteamLobbyChatUpdate(LobbyChatUpdate_t callback)
        {
            if (callback.m_ulSteamIDLobby != mGroupID.m_SteamID) return;
            
            // Only leave and disconnect flags are handled here. Joins are learned from presence
            // messages instead, and kicks or bans are not covered by this check.
            if ((callback.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft) != 0 || (callback.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeDisconnected) != 0)
            {
                HandlePlayerLeft(new NetworkPlayerID(callback.m_ulSteamIDUserChanged));
            }
        }

        protected virtual void OnSteamLobbyKicked(LobbyKicked_t callback)
        {
            if (callback.m_ulSteamIDLobby != mGroupID.m_SteamID) return;
            // Being kicked is reported as the local player leaving.
            HandlePlayerLeft(this.mLocalPlayerID);
        }

        protected virtual void OnSteamServerDisconnected(SteamServersDisconnected_t callback)
        {
            // This callback is not filtered by lobby, so every proxy treats losing the Steam
            // servers as the local player disconnecting.
            this.OnNetworkConnectionDisconnect(this.mLocalPlayerID);
        }

        private Callback<LobbyChatMsg_t> mLobbyChatMsg;
        private Callback<LobbyChatUpdate_t> mLobbyChatUpdate;
        private Callback<LobbyKicked_t> mLobbyKicked;
        private Callback<SteamServersDisconnected_t> mSteamServersDisconnected;

        /// <summary>
        /// The events start as empty delegates, so they can be raised without null checks.
        /// </summary>
        public event PlayerGroupProxyGroupCreatedHandler OnGroupCreated = delegate { };
        public event PlayerGroupProxyPlayerJoinHandler OnPlayerJoin = delegate { };
        public event PlayerGroupProxyPlayerLeaveHandler OnPlayerLeave = delegate { };
        public event PlayerGroupProxyPlayerMessageHandler OnPlayerMessage = delegate { };
        public event PlayerGroupProxyHostMigratedHandler OnHostMigrated = delegate { };

        // Raised when the joinable state of the group changes.

        public delegate void LobbyJoinableChangedHandle(bool lobbyJoinable);
        public event LobbyJoinableChangedHandle OnLobbyJoinableChanged = delegate { };
    }
}
