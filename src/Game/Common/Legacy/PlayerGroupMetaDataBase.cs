using System;
using System.Collections.Generic;
using Carbon.Network;

namespace Game.Common.Legacy
{
    /// <summary>
    /// A player group built on an <see cref="IPlayerGroupProxy"/>: members, host, global key/value
    /// metadata kept in step by the host, and a queue of network events that <see cref="Update"/>
    /// hands to the typed handlers.
    /// </summary>
    public abstract class PlayerGroupMetaDataBase
    {
        protected readonly IPlayerGroupProxy mGroupProxy;
        protected readonly object mLockObject = new object();
        protected GroupCreationStage mCreationStage;
        protected int mMemberLimit;

        private readonly List<NetworkPlayerID> mPlayerIDs = new List<NetworkPlayerID>();
        private readonly Dictionary<string, string> mGlobalData = new Dictionary<string, string>();
        private readonly Queue<KeyValuePair<NetworkEvent, NetworkEventType>> mEventQueue = new Queue<KeyValuePair<NetworkEvent, NetworkEventType>>();
        private readonly Dictionary<Type, List<Action<NetworkEvent>>> mEventHandlers = new Dictionary<Type, List<Action<NetworkEvent>>>();

        /// <summary>Raised by <see cref="InvokeOnPlayerJoin"/>.</summary>
        public event Action<NetworkPlayerID> PlayerJoined;

        /// <summary>Raised by <see cref="InvokeOnPlayerLeave"/>.</summary>
        public event Action<NetworkPlayerID, PlayerGroupLeaveReason> PlayerLeft;

        /// <summary>Raised by <see cref="InvokeOnHostMigrate"/> with the previous and the new host.</summary>
        public event Action<NetworkPlayerID, NetworkPlayerID> HostMigrated;

        /// <summary>Raised for every event of the queue, after its handlers ran.</summary>
        public event Action<NetworkEvent, NetworkEventType> NetworkEventDispatched;

        public NetworkPlayerID HostPlayerID { get; protected set; }

        public ulong GroupID { get; protected set; }

        public NetworkPlayerID LocalPlayerID { get { return NetworkPlayerIDManager.Instance.LocalPlayerID; } }

        public bool IsHost { get { return HostPlayerID.IsLocalPlayer(); } }

        /// <summary>
        /// Whether other players may join; only settable.
        /// </summary>
        public abstract bool Joinable { set; }

        public abstract string GroupType { get; }

        public IEnumerable<NetworkPlayerID> PlayerIDs { get { return mPlayerIDs; } }

        public int PlayerCount { get { return mPlayerIDs.Count; } }

        /// <summary>
        /// The host also passes the limit on to the proxy.
        /// </summary>
        public int MemberLimit
        {
            get { return mMemberLimit; }
            set
            {
                mMemberLimit = value;
                if (IsHost)
                {
                    mGroupProxy.MaxMemberCount = value;
                }
            }
        }

        /// <summary>
        /// Runs <see cref="InternalInitialize"/>, which subscribes to the proxy.
        /// </summary>
        protected PlayerGroupMetaDataBase(IPlayerGroupProxy groupProxy)
        {
            mGroupProxy = groupProxy;
            InternalInitialize();
        }

        /// <summary>
        /// Subscribes to the proxy's joins, leaves and messages and routes the join, leave and
        /// host-migrate events to the virtual handlers.
        /// </summary>
        protected virtual void InternalInitialize()
        {
            mGroupProxy.OnPlayerJoin += OnProxyPlayerJoin;
            mGroupProxy.OnPlayerLeave += OnProxyPlayerLeave;
            mGroupProxy.OnPlayerMessage += OnGroupMessage;

            AddNetworkHandler<PlayerJoinEvent>(OnPlayerJoinEvent);
            AddNetworkHandler<PlayerLeaveEvent>(e => OnPlayerLeave(e.PlayerID, e.Reason));
            AddNetworkHandler<LobbyHostMigrateEvent>(OnLobbyHostMigrate);
        }

        /// <summary>
        /// Unsubscribes from the proxy and drops the queued events.
        /// </summary>
        protected virtual void InternalShutdown()
        {
            mGroupProxy.OnPlayerJoin -= OnProxyPlayerJoin;
            mGroupProxy.OnPlayerLeave -= OnProxyPlayerLeave;
            mGroupProxy.OnPlayerMessage -= OnGroupMessage;
            mEventQueue.Clear();
        }

        public void Shutdown()
        {
            InternalShutdown();
        }

        /// <summary>
        /// Base bookkeeping for hosting: the local player becomes host.
        /// </summary>
        public virtual bool CreateGroup(int memberLimit)
        {
            mMemberLimit = memberLimit;
            HostPlayerID = LocalPlayerID;
            mCreationStage = GroupCreationStage.InProgress;
            return true;
        }

        /// <summary>
        /// Base bookkeeping for joining the given group and host.
        /// </summary>
        public virtual bool JoinGroup(ulong groupID, NetworkPlayerID hostID)
        {
            GroupID = groupID;
            HostPlayerID = hostID;
            mCreationStage = GroupCreationStage.InProgress;
            return true;
        }

        public abstract void MigrateGroup(ulong newGroupID);

        /// <summary>
        /// Dispatches the queued events, including those posted while dispatching.
        /// </summary>
        public virtual void Update()
        {
            while (mEventQueue.Count > 0)
            {
                var queued = mEventQueue.Dequeue();
                List<Action<NetworkEvent>> handlers;
                if (mEventHandlers.TryGetValue(queued.Key.GetType(), out handlers))
                {
                    foreach (var handler in handlers.ToArray())
                    {
                        handler(queued.Key);
                    }
                }

                if (NetworkEventDispatched != null)
                {
                    NetworkEventDispatched(queued.Key, queued.Value);
                }
            }
        }

        /// <summary>
        /// Sends a chat line to every member.
        /// </summary>
        public void SendChatMessage(PlayerChatType chatType, string chatText)
        {
            SendMessageToAllPlayers((Message)CreateChatMessage(chatType, chatText, GroupID));
        }

        protected void AddNetworkHandler<TEvent>(Action<TEvent> handler) where TEvent : NetworkEvent
        {
            List<Action<NetworkEvent>> handlers;
            if (!mEventHandlers.TryGetValue(typeof(TEvent), out handlers))
            {
                handlers = new List<Action<NetworkEvent>>();
                mEventHandlers.Add(typeof(TEvent), handlers);
            }
            handlers.Add(e => handler((TEvent)e));
        }

        /// <summary>
        /// Queues the event for the next <see cref="Update"/>.
        /// </summary>
        protected void PostNetworkEvent(NetworkEvent networkEvent, NetworkEventType eventType)
        {
            mEventQueue.Enqueue(new KeyValuePair<NetworkEvent, NetworkEventType>(networkEvent, eventType));
        }

        protected abstract void OnLobbyHostMigrate(LobbyHostMigrateEvent eventReceived);

        protected abstract bool OnPlayerJoin(NetworkPlayerID playerID);

        protected abstract bool OnPlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason);

        protected abstract void OnProxyPlayerJoin(NetworkPlayerID playerID);

        protected abstract void OnProxyPlayerLeave(NetworkPlayerID playerID);

        /// <summary>
        /// Group messages other than metadata and countdown cancel.
        /// </summary>
        protected abstract void OnProxyPlayerMessage(NetworkPlayerID playerID, Message message);

        protected abstract PlayerGroupMetaDataMessageBase CreateMetaDataBaseMesage(PlayerGroupMetaDataType type, ulong destinationGroupID);

        protected abstract IChatMessage CreateChatMessage(PlayerChatType chatType, string chatText, ulong destinationGroupID);

        /// <summary>
        /// Records the new host and raises <see cref="HostMigrated"/>.
        /// </summary>
        protected void InvokeOnHostMigrate(NetworkPlayerID preHost, NetworkPlayerID newHost)
        {
            HostPlayerID = newHost;
            if (HostMigrated != null)
            {
                HostMigrated(preHost, newHost);
            }
        }

        protected void InvokeOnPlayerJoin(NetworkPlayerID playerID)
        {
            if (PlayerJoined != null)
            {
                PlayerJoined(playerID);
            }
        }

        protected void InvokeOnPlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
        {
            if (PlayerLeft != null)
            {
                PlayerLeft(playerID, reason);
            }
        }

        protected bool IsPlayerInGroup(NetworkPlayerID playerID)
        {
            return mPlayerIDs.Contains(playerID);
        }

        protected void InternalAddPlayerIDToGroup(NetworkPlayerID playerID)
        {
            if (!mPlayerIDs.Contains(playerID))
            {
                mPlayerIDs.Add(playerID);
            }
        }

        protected void InternalRemovePlayerIDFromGroup(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
        {
            mPlayerIDs.Remove(playerID);
        }

        protected string GetGlobalStringData(string key, string defaultValue)
        {
            string value;
            return mGlobalData.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Stores the value; a host with other members also sends them the change.
        /// </summary>
        protected void SetGlobalStringData(string key, string value)
        {
            mGlobalData[key] = value;

            if (IsHost && PlayerCount > 1)
            {
                PlayerGroupMetaDataMessageBase message = CreateMetaDataBaseMesage(PlayerGroupMetaDataType.Global, GroupID);
                message.SendType = PlayerGroupMetaDataSendType.Update;
                message.Data[key] = value;
                SendMessageToAllPlayers(message);
            }
        }

        /// <summary>
        /// Sends all of the global metadata to each of the players.
        /// </summary>
        protected void SendGlobalMetaDataToSpecifiedClients(PlayerGroupMetaDataSendType sendType, IEnumerable<NetworkPlayerID> players)
        {
            PlayerGroupMetaDataMessageBase message = CreateMetaDataBaseMesage(PlayerGroupMetaDataType.Global, GroupID);
            message.SendType = sendType;
            foreach (var entry in mGlobalData)
            {
                message.Data[entry.Key] = entry.Value;
            }

            foreach (var playerID in players)
            {
                SendMessageToPlayer(playerID, message);
            }
        }

        protected void SendMessageToAllPlayers(Message message)
        {
            mGroupProxy.Send(message);
        }

        protected void SendMessageToPlayer(NetworkPlayerID playerID, Message message)
        {
            mGroupProxy.Send(playerID, message);
        }

        /// <summary>
        /// A host sends a player who joined all of the global metadata.
        /// </summary>
        private void OnPlayerJoinEvent(PlayerJoinEvent joinEvent)
        {
            if (OnPlayerJoin(joinEvent.PlayerID) && IsHost && !joinEvent.PlayerID.IsLocalPlayer())
            {
                SendGlobalMetaDataToSpecifiedClients(PlayerGroupMetaDataSendType.New, new[] { joinEvent.PlayerID });
            }
        }

        /// <summary>
        /// Applies the host's metadata and turns the host's countdown cancel into an event; every
        /// other message goes to <see cref="OnProxyPlayerMessage"/>.
        /// </summary>
        private void OnGroupMessage(NetworkPlayerID playerID, Message message)
        {
            var metaData = message as PlayerGroupMetaDataMessageBase;
            if (metaData != null)
            {
                if (playerID == HostPlayerID)
                {
                    if (metaData.SendType == PlayerGroupMetaDataSendType.New)
                    {
                        mGlobalData.Clear();
                    }
                    foreach (var entry in metaData.Data)
                    {
                        mGlobalData[entry.Key] = entry.Value;
                    }
                }
                return;
            }

            if (message.UniqueType == MessageType.LobbyCountdownCancel)
            {
                PostNetworkEvent(new LobbyCountdownCancelEvent(playerID), NetworkEventType.PlayerGroup);
                return;
            }

            OnProxyPlayerMessage(playerID, message);
        }
    }
}
