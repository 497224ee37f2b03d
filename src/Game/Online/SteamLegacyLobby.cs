/*
 * Runs a multiplayer lobby on top of a player-group proxy, adding join control, countdown, loading
 * and session signalling to the metadata group it derives from. Proxy callbacks and incoming proxy
 * messages become network events through PostNetworkEvent. The handlers registered in
 * InternalInitialize receive those events and raise this class's C# events. Setup goes through
 * CreateGroup or JoinGroup, after which the proxy reports the group ID and membership, and
 * OnPlayerJoin marks creation successful once it sees the local player. After that, Update watches
 * proxy membership on clients to detect a lost connection, and host-only actions such as kicking,
 * host change and joinability go through the proxy or the matchmaking service.
 */
namespace Game.Online
{
	using Carbon.Core;
	using Carbon.Core.Collections;
	using Carbon.Network;
	using Carbon.Online;
	using Carbon.Online.MatchMaking;
	using Common.Legacy;
	using System;
	using System.Collections.Generic;
	using System.Linq.Expressions;

	/// <summary>
	/// Keeps join state, countdown state and the players who left since the last host migration;
	/// the base class supplies membership, metadata, host identity and the lock object.
	/// </summary>
	public class SteamLegacyLobby : PlayerGroupMetaDataBase, ILobby
    {
		#region Private Members
		/// <summary>
		/// Global string metadata key for the lobby name; LobbyName reads it with "lobby" as the
		/// fallback value.
		/// </summary>
		private const string kLobbyNameKey = "name";
		private const string kLobbyHostKey = "host";
		private const string kVariancePing = "variance ping";
		/// <summary>
		/// Last effective joinable value, so the proxy's IsClosed is written only when that value
		/// actually changes.
		/// </summary>
		private bool mIsJoinable;
		private readonly List<NetworkPlayerID> mCountdownAcks = new List<NetworkPlayerID>(6);
		/// <summary>
		/// Players removed since the last host migration; OnProxyGroupHostMigrated uses it to tell
		/// whether the previous host had left, then empties it.
		/// </summary>
		private readonly List<NetworkPlayerID> mLeavedPlayers = new List<NetworkPlayerID>(10);
		/// <summary>
		/// Taken from the lobby session in CreateGroup, or empty when there is no session.
		/// </summary>
		public string HostPlayerName;
        #endregion

		#region Properties

		public object LobbyDataObj { get; set; }
		public ILobby Lobby => this;

		/// <summary>
		/// A client always computes false, so with mIsJoinable already false nothing is written; on
		/// the host, true opens the proxy and false closes it, each only on a change.
		/// </summary>
		public override bool Joinable
		{
			// Only set if they're the host.
			set
			{
				var NewIsJoinable = IsHost && value;
				if (mIsJoinable != NewIsJoinable)
				{
					mIsJoinable = NewIsJoinable;
					mGroupProxy.IsClosed = !mIsJoinable;
				}
			}
		}

		/// <summary>
		/// Null when LobbyDataObj is unset or is not an ISharedLobbyData, which is why host
		/// migration checks it before resetting loadouts.
		/// </summary>
		public ISharedLobbyData LobbyData => LobbyDataObj as ISharedLobbyData;
		public string LobbyName
		{
			get => GetGlobalStringData(kLobbyNameKey, "lobby");
			set => SetGlobalStringData(kLobbyNameKey, value);
		}

		public LobbyType LobbyType { get; set; }

		public LobbyJoinableState JoinState { get; set; }

		public override string GroupType => "lobby";
		public bool IsPerformingCountdown { get; private set; }
		public bool DisconnectionDetected { get; private set; }

		private readonly IMatchMakingHostService mMatchMaking;
		/// <summary>
		/// May be null; CreateGroup then falls back to the OS user name and an empty host name.
		/// </summary>
		private readonly ILobbySession mLobbySession;
		public readonly IOnlineServices mOnlineService;

#pragma warning disable 414
		private readonly int mCompatibilityKey;
		private readonly string mPlaylist = null;
#pragma warning restore 414

		#endregion

		#region Events

		public event LobbyCountdownHandler CountdownCancel;
		public event LobbyCountdownHandler CountdownFinish;
		public event LobbyCountdownHandler CountdownStart;
		public event LobbyLoadingHandler LoadingStart;
		public event LobbyLoadingCompleteHandler LoadingFinish;
		public event LobbyPlayerKickHandler PlayerKick;
		public event LobbySessionStart SessionStart;
		public event LobbySetHostHandler PlayerSetHost;
        #endregion

		#region SteamLegacy Lobby
		/// <summary>
		/// Only stores dependencies and identity; event handlers and proxy subscriptions are
		/// attached in InternalInitialize, not here.
		/// </summary>
		public SteamLegacyLobby(NetworkPlayerID hostPlayerID, ulong groupID, IPlayerGroupProxy PlayerGroupProxy, IMatchMakingHostService matchMaking, ILobbySession lobbySession, IOnlineServices onlineService)
			: base(PlayerGroupProxy)
		{
			mMatchMaking = matchMaking;
			mLobbySession = lobbySession;
			mOnlineService = onlineService;

			this.HostPlayerID = hostPlayerID;
			this.GroupID = groupID;
			this.IsPerformingCountdown = false;
			this.DisconnectionDetected = false;
		}
		#endregion

		#region Initialization

		/// <summary>
		/// Base setup runs first, then one handler is registered per lobby event type, and the
		/// lobby subscribes to the proxy's group-created and host-migrated callbacks.
		/// </summary>
		protected override void InternalInitialize()
		{
			base.InternalInitialize();

			base.AddNetworkHandler<LobbyCountdownStartEvent>(OnCountdownStart);
			base.AddNetworkHandler<LobbyCountdownCancelEvent>(OnCountdownCancel);
			base.AddNetworkHandler<LobbyCountdownFinishEvent>(OnCountdownFinish);
			base.AddNetworkHandler<LobbyLoadingStartEvent>(OnLoadingStart);
			base.AddNetworkHandler<LobbyLoadingFinishEvent>(OnLoadingFinish);
			base.AddNetworkHandler<LobbySessionStartEvent>(OnSessionStart);

			mGroupProxy.OnGroupCreated += OnProxyGroupCreated;
			mGroupProxy.OnHostMigrated += OnProxyGroupHostMigrated;
		}

		/// <summary>
		/// The event carries only the new host, so the current HostPlayerID is passed as the
		/// previous host, joining the same path as a proxy-reported migration.
		/// </summary>
		protected override void OnLobbyHostMigrate(LobbyHostMigrateEvent eventReceived)
		{
			OnProxyGroupHostMigrated(eventReceived.DestinationGroupID, this.HostPlayerID, eventReceived.PlayerID);
		}

		/// <summary>
		/// Raises the migration first; then, only if this machine is host, it resends all global
		/// metadata as New to every member. If the previous host had left since the last migration
		/// and lobby data exists, that departure is reported with reason HostMigrate and its
		/// loadout is reset. The leave list is cleared in every case, so the next migration only
		/// sees later departures.
		/// </summary>
		private void OnProxyGroupHostMigrated(ulong groupID, NetworkPlayerID preHost, NetworkPlayerID newHost)
		{
			InvokeOnHostMigrate(preHost, newHost);
			if (IsHost)
			{
				SendGlobalMetaDataToSpecifiedClients(PlayerGroupMetaDataSendType.New, PlayerIDs);

				if (mLeavedPlayers.Contains(preHost))
				{
					if (LobbyData != null)
					{
						InvokeOnPlayerLeave(preHost, PlayerGroupLeaveReason.HostMigrate);
						LobbyData.ResetPlayerLoadout(preHost);
					}
				}
			}
			mLeavedPlayers.Clear();
		}

		/// <summary>
		/// Stores the ID assigned by the proxy and posts an internal success GroupCreateEvent
		/// carrying it.
		/// </summary>
		private void OnProxyGroupCreated(ulong groupID)
		{
			GroupID = groupID;
			PostNetworkEvent(new GroupCreateEvent(PlayerGroupSetupStatus.Success, GroupID), NetworkEventType.Internal);
		}

		#endregion

		#region Shutdown
		protected override void InternalShutdown()
		{
			base.InternalShutdown();
		}

		public void CheckTelemetryEndEvent()
		{
		}

		#endregion

		#region Group Lifetime

		/// <summary>
		/// Names the lobby from the session, or from the OS user name without one, runs base setup
		/// and closes the lobby. It then returns the proxy's Create result for memberLimit slots;
		/// the group ID arrives later through OnProxyGroupCreated, and FinalizeLobby opens the
		/// lobby.
		/// </summary>
		public override bool CreateGroup(int memberLimit)
		{
			LobbyName = mLobbySession != null
				? mLobbySession.Name
				: System.Environment.UserName;
			HostPlayerName = mLobbySession != null
				? mLobbySession.HostPlayerName
				: "";


			base.CreateGroup(memberLimit);

			// Stop other players from joining until the group is marked as joinable.
			Joinable = false;

			return mGroupProxy.Create(memberLimit);
		}
		
		/// <summary>
		/// A failed base join returns false without touching the proxy; otherwise the result is
		/// whether the proxy join succeeded, and membership is reported later through
		/// OnProxyPlayerJoin.
		/// </summary>
		public override bool JoinGroup(ulong groupID, NetworkPlayerID hostID)
		{
			if (!base.JoinGroup(groupID, hostID))
				return false;

			if (!mGroupProxy.Join())
				return false;

			return true;
		}

		/// <summary>
		/// Adds an unknown player under the base lock and raises the join; for the local player it
		/// also marks creation successful and posts an internal GroupEnterEvent. A repeated join
		/// for an ID already in the group returns false and changes nothing.
		/// </summary>
		protected override bool OnPlayerJoin(NetworkPlayerID playerID)
		{
			if (IsPlayerInGroup(playerID) == false)
			{
				lock (mLockObject)
				{
					InternalAddPlayerIDToGroup(playerID);
				}

				InvokeOnPlayerJoin(playerID);

				if (playerID == LocalPlayerID)
				{
					mCreationStage = GroupCreationStage.Successful;

					PostNetworkEvent(new GroupEnterEvent(PlayerGroupSetupStatus.Success, GroupID), NetworkEventType.Internal);
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns false for players not in the group. Anyone else is removed under the lock,
		/// remembered for host migration and reported, and the lobby reopens when a slot frees:
		/// with a limit of 4 and 3 players remaining, 3 &lt; 4 sets Joinable to true.
		/// </summary>
		protected override bool OnPlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
		{
			if (IsPlayerInGroup(playerID) == true)
			{
				// When the local player leaves, only a disconnect event is posted, once (Update
				// then skips its own); the member list is left unchanged.
				if (playerID.IsLocalPlayer())
				{
					PostNetworkEvent(new GroupDisconnectEvent(), NetworkEventType.Internal);
					this.DisconnectionDetected = true;
				}
				else
				{
					lock(mLockObject)
					{
						InternalRemovePlayerIDFromGroup(playerID, reason);
					}

					mLeavedPlayers.Add(playerID);

					InvokeOnPlayerLeave(playerID, reason);

					if (PlayerCount < mMemberLimit)
						Joinable = true;
				}

				return true;
			}

			return false;
		}
		#endregion

		#region Update Handlers
		/// <summary>
		/// On a client that finished joining, a proxy that no longer lists the local player counts
		/// as a disconnect. DisconnectionDetected, shared with OnPlayerLeave, keeps this to a
		/// single event; hosts are not checked here.
		/// </summary>
		public override void Update()
		{
			base.Update();

			if(mCreationStage == GroupCreationStage.Successful && !IsHost 
				&& !DisconnectionDetected && !mGroupProxy.IsMember(LocalPlayerID))
			{
				PostNetworkEvent(new GroupDisconnectEvent(), NetworkEventType.Internal);
				this.DisconnectionDetected = true;
			}
		}
		#endregion

		#region Message Handlers

		protected override PlayerGroupMetaDataMessageBase CreateMetaDataBaseMesage(PlayerGroupMetaDataType type, ulong destinationGroupID)
		{
			return new LobbyMetaDataMessage(type, destinationGroupID);
		}

		/// <summary>
		/// Turns incoming proxy messages into PlayerGroup network events, and unlisted message
		/// types are ignored. The two type checks are separate, so a message that is both an
		/// ILobbyMessage and a SessionMessageBase goes through both switches. The sender becomes
		/// the event's player, except for exit-game, which uses ExitingPlayerID, and host-migrate,
		/// which uses TargetPlayerID.
		/// </summary>
		protected override void OnProxyPlayerMessage(NetworkPlayerID playerID, Message message)
		{
			if (message is ILobbyMessage lMsg)
			{
				// Lobby messages must derive from PlayerGroupMessageBase to expose UniqueType;
				// this cast throws for any that do not.
				var lMessage = (PlayerGroupMessageBase)lMsg;

				switch (lMessage.UniqueType)
				{
					case MessageType.LobbyHostMigrate:
						{
							LobbyHostMigrateMessage message2 = lMessage as LobbyHostMigrateMessage;

							// Only reposts the request as an event with target player and
							// destination group; no migration is applied here.
							PostNetworkEvent(new LobbyHostMigrateEvent(message2.TargetPlayerID, message2.DestinationGroupID), NetworkEventType.PlayerGroup);
						}
						break;

					case MessageType.LobbyChat:
						{
							LobbyChatMessage lcMessage = lMessage as LobbyChatMessage;

							PostNetworkEvent(
								new PlayerChatEvent(playerID, lcMessage.ChatType, lcMessage.ChatText, lcMessage.DestinationGroupID),
								NetworkEventType.PlayerGroup);
						}
						break;

					default:
						break;
				}
			}

			if (message is SessionMessageBase smsg)
			{
				switch (smsg.UniqueType)
				{
					case MessageType.SessionChat:
						{
							var chatMessage = smsg as SessionChatMessage;
							PostNetworkEvent(
								new PlayerChatEvent(playerID, chatMessage.ChatType, chatMessage.ChatText, chatMessage.DestinationGroupID),
								NetworkEventType.PlayerGroup);
						}
						break;
					case MessageType.SessionExitGame:
						{
							var exitMessage = smsg as SessionExitGameMessage;
							PostNetworkEvent(new PlayerExitGameEvent(exitMessage.ExitingPlayerID, exitMessage.DestinationGroupID),
									NetworkEventType.PlayerGroup
								);
						}
						break;
					case MessageType.SessionKickVote:
						{
							SessionKickVoteMessage kvMessage = smsg as SessionKickVoteMessage;

							// The sender is recorded as the voter, alongside the player to kick.
							PostNetworkEvent(
								new SessionKickVoteEvent(kvMessage.PlayerIDToKick, playerID, smsg.DestinationGroupID),
								NetworkEventType.PlayerGroup);
						}
						break;
					case MessageType.SessionPlayerVariancePing:
						{
							var vpMessage = smsg as SessionPlayerVariancePingMessage;

							// Besides the event, the ping is stored per player on the connection
							// manager, which must be a ConnectionManagerBase for this call to
							// work.
							PostNetworkEvent(new SessionPlayerVariancePingEvent(vpMessage.VariancePing, playerID, smsg.DestinationGroupID), NetworkEventType.PlayerGroup);
							(mOnlineService.Networking.ConnectionManager as ConnectionManagerBase).AddPlayerVPings(playerID, vpMessage.VariancePing);
						}
						break;
					case MessageType.SessionPlayerAPM:
						{
							var apmMessage = smsg as SessionPlayerAPMMessage;

							PostNetworkEvent(new SessionPlayerAPMEvent(apmMessage.PlayerAPM, playerID, smsg.DestinationGroupID), NetworkEventType.PlayerGroup);
						}
						break;
					case MessageType.SessionPlayerSurrenderVote:
						{
							var pMessage = smsg as SessionPlayerSurrenderVoteMessage;

							PostNetworkEvent(new SessionPlayerSurrenderVoteEvent(pMessage.TeamID, pMessage.SurrenderState, pMessage.UpdateData, playerID, smsg.DestinationGroupID), NetworkEventType.PlayerGroup);
						}
						break;
					default:
						break;
				}
			}
		}
		#endregion

		public override void MigrateGroup(ulong newGroupID)
		{
			
		}

		#region ILobby Implementation
		public void SetMemberLimit(int slotMax)
		{
			MemberLimit = slotMax;
		}

		/// <summary>
		/// Opens the lobby after setup; as with any Joinable write, this only has an effect on the
		/// host.
		/// </summary>
		public void FinalizeLobby()
		{
			Joinable = true;
		}

		protected override void OnProxyPlayerLeave(NetworkPlayerID playerID)
		{
			// Every departure reported by the proxy is posted with reason Disconnect, whatever
			// caused it.
			PostNetworkEvent(new PlayerLeaveEvent(playerID, PlayerGroupLeaveReason.Disconnect, GroupID), NetworkEventType.PlayerGroup);
		}

		protected override void OnProxyPlayerJoin(NetworkPlayerID playerID)
		{
			// The local player's join goes out as an Internal event and other players' joins as
			// PlayerGroup events.
			PostNetworkEvent(new PlayerJoinEvent(playerID, JoinType.Normal, GroupID), playerID.IsLocalPlayer() ? NetworkEventType.Internal : NetworkEventType.PlayerGroup);
		}

		private void OnCountdownStart(LobbyCountdownStartEvent ev)
		{
			// Countdown events from players outside the group are ignored.
			if (IsPlayerInGroup(ev.PlayerID))
			{
				IsPerformingCountdown = true;

				CountdownStart?.Invoke();
			}
		}

		private void OnCountdownCancel(LobbyCountdownCancelEvent ev)
		{
			// Only a running countdown can be cancelled, so a repeated cancel does nothing; the
			// host also forwards the cancel to every player.
			if (IsPlayerInGroup(ev.PlayerID) && IsPerformingCountdown)
			{
				IsPerformingCountdown = false;

				if (IsHost) // Tell other clients that the countdown has been canceled.
					SendMessageToAllPlayers(new LobbyCountdownCancelMessage(GroupID));

				CountdownCancel?.Invoke();
			}
		}
		
		private void OnCountdownFinish(LobbyCountdownFinishEvent ev)
		{
			if (IsPlayerInGroup(ev.PlayerID))
			{
				// Ends the countdown; only a Final finish is acknowledged back to the player who
				// sent it.
				IsPerformingCountdown = false;

				// ACK the Final late countdown
				if (ev.Type == LobbyCountdownFinishEvent.CountdownType.Final)
					SendMessageToPlayer(ev.PlayerID, new LobbyCountdownFinishAckMessage(GroupID));

				CountdownFinish?.Invoke();
			}
		}

		private void OnLoadingStart(LobbyLoadingStartEvent e)
		{
			// Each of these three handlers forwards the event's data only when someone is
			// subscribed.
			if (this.LoadingStart != null)
				LoadingStart(e.PlayerID);
		}

		private void OnLoadingFinish(LobbyLoadingFinishEvent e)
		{
			if (this.LoadingFinish != null)
				this.LoadingFinish(e.PlayerID);
		}

		private void OnSessionStart(LobbySessionStartEvent e)
		{
			if (SessionStart != null)
				SessionStart(e.SessionID, e.SessionHost, e.SessionMembers);
		}

		#region Host controls
		/// <summary>
		/// Only the host asks the proxy to kick, but PlayerKick is raised on any machine that calls
		/// this.
		/// </summary>
		public void KickPlayer(NetworkPlayerID playerID)
		{
			if (IsHost)
				mGroupProxy.Kick(playerID);

			if (PlayerKick != null)
				PlayerKick(this.GroupID, playerID);
		}

		/// <summary>
		/// The host executes a matchmaking host-change request for the session's lobby ID;
		/// PlayerSetHost fires whether or not this machine is host.
		/// </summary>
		public void SetHost(NetworkPlayerID playerID)
		{
			if (IsHost)
				mMatchMaking.ChangeLobbyHost(mLobbySession.Id, playerID).Execute();

			if (PlayerSetHost != null)
				PlayerSetHost(this.GroupID, playerID);
		}
		#endregion

		#region ILobby 
		void ILobby.StartCountdown() { }

		void ILobby.FinishCountdown() { }

		void ILobby.CancelCountdown() { }

		void ILobby.StartLevelLoading() { }

		void ILobby.FinishLevelLoading() { }

		void ILobby.StartSession(ISession session, Collection<NetworkPlayerID> gameIds) { }
		#endregion

        /// <summary>
        /// Chat from this group goes out as lobby chat messages, which OnProxyPlayerMessage turns
        /// back into PlayerChatEvents when received.
        /// </summary>
        protected override IChatMessage CreateChatMessage(PlayerChatType chatType, string chatText, ulong destinationGroupID)
        {
            return new LobbyChatMessage(chatType, chatText, destinationGroupID);
        }
        #endregion
    }
}
