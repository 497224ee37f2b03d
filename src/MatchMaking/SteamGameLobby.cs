using System;
using System.Collections.Generic;
using System.Linq;

using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Carbon.Online.Profile;
using Carbon.Simulation.Data;
using Game.Online;
using Systems.Online.Steam;
using Systems.Online.Steam.MatchMaking;
using Systems.Online.Steam.MatchMaking.Tasks;
using Systems.Online.Steam.Profile;

using Steamworks;
namespace Systems.Online.Steam.MatchMaking
{ 
	/// <summary>
	/// Lobby session over a Steam lobby: the beacon holds lobby-wide data, mLobbyMembers holds
	/// per-member state keyed by 64-bit Steam ID, and the base proxy tracks players and host.
	/// </summary>
	internal class SteamGameLobby:
		SteamPlayerGroupProxy,
		ILobbySession,
		ILobbyBeacon
	{	
		private SteamRunner mRunner;

		// Backing for ILobbySession.Members
		private Dictionary<ulong, ILobbyMember> mLobbyMembers;
		
		// Lobby beacon holds all the explicit details about this lobby
		protected SteamLobbyBeacon mLobbyBeacon;

		// PlatformProfile service for looking up lobby members
		private SteamProfileService mProfileService;

		private Callback<LobbyDataUpdate_t> mLobbyDataUpdate;

		public OnLobbyMemberJoined OnLobbyMemberJoined;
		public OnLobbyHostMigrated OnLobbyHostMigrated;

		public CSteamID SteamId { get { return mLobbyBeacon.SteamId; } }

		// ILobbyBeacon OVERRIDES
		public string Id { get { return mLobbyBeacon.Id; } }
		public string Name { get { return mLobbyBeacon.Name; } }
		public string Playlist { get { return mLobbyBeacon.Playlist; } set { mLobbyBeacon.Playlist = value; } }
		public int Build { get { return mLobbyBeacon.Build; } }
		public LobbyJoinableState JoinState { get { return mLobbyBeacon.JoinState; } set { mLobbyBeacon.JoinState = value; } }
		public AutomatchState AutomatchState { get { return mLobbyBeacon.AutomatchState; }
			set
			{
				// This should only change on Host
				if ((mLobbyBeacon.AutomatchState != value) && IsHost)
				{
					mLobbyBeacon.AutomatchState = value;
				}
			}
		}

		public int SlotsActive { get { return mMembers.Count; } }
		public int SlotsMaximum { get { return MaxMemberCount; } }
		// The beacon publishes its slot maximum as the member limit, so it follows every change of the limit.
		public override int MaxMemberCount { get { return mMaxPlayers; } set { mLobbyBeacon.SlotsMaximum = value; base.MaxMemberCount = value; } }
		public MatchType MatchType { get { return mLobbyBeacon.MatchType; } }
		public string RankingStat { get { return mLobbyBeacon.RankingStat; } }
		public IEnumerable<KeyValuePair<string, string>> KeyValues { get { return mLobbyBeacon.KeyValues; } }

		/// <summary>
		/// NOT USED
		/// </summary>
		public string Ticket {  get { return string.Empty; } }
		
		// ILobbySession OVERRIDES
		public IEnumerable<ILobbyMember> Members { get { return mLobbyMembers.Values; } }
		public Suid SelectedMapID { get { return mLobbyBeacon.SelectedMapID; } }

		// NetworkPlayerGroup OVERRIDES
		public bool IsHost { get { return mLobbyBeacon.IsHost; } }
		
		// NetworkPlayerGroupProxy OVERRIDES
		public NetworkPlayerID HostPlayerID { get { return mLobbyBeacon.HostPlayerID; } }
		public string HostPlayerName { get { return mLobbyBeacon.HostPlayerName; } }

		public Action<SteamGameLobby> OnLeave { get; set;}
		
		/// <summary>
		/// Only the lobby ID is known here; Initialize must run before members, callbacks or the
		/// runner are usable.
		/// </summary>
		public SteamGameLobby(UInt64 steamId)
		{
			// Construct beacon from steamId so we can look up details later
			mLobbyBeacon = new SteamLobbyBeacon(steamId);
		}
		
		public SteamGameLobby(SteamLobbyBeacon beacon)
		{
			// Create from beacon (lobby created or searched for)
			mLobbyBeacon = beacon;
		}

		/// <summary>
		/// Must run once before Update, Leave or member callbacks, since it creates the member map
		/// and the data-update callback. teamID -1 is the default when no team is assigned.
		/// </summary>
		public void Initialize(SteamRunner runner, INetworkService netService, SteamProfileService profileService, int teamID = -1)
		{
			mRunner = runner;
			mProfileService = profileService;
			
			// Owner is read before base.Initialize so the proxy starts with the current host.
			CSteamID lobbyOwnerID = SteamMatchmaking.GetLobbyOwner(SteamId);
			
			mLobbyMembers = new Dictionary<UInt64, ILobbyMember>();
			
			mLobbyDataUpdate = new Callback<LobbyDataUpdate_t>(OnLobbyDataUpdate);

			// The local player is added up front so UpdateLocalMemberData and
			// InitializeFromAutomatch always find an entry for it.
			SteamLobbyMember localMember = new SteamLobbyMember(SteamUser.GetSteamID(), mProfileService);
			localMember.Update(SteamId);
			localMember.TeamID = teamID;
			mLobbyMembers[localMember.SteamId.m_SteamID] = localMember;

			// Member capacity comes from the beacon's slot maximum; SetSlotMax later keeps both in
			// step.
			base.Initialize(SteamId, lobbyOwnerID, mLobbyBeacon.SlotsMaximum, netService);

			OnLobbyJoinableChanged += UpdateLobbyJoinable;
		}

		/// <summary>
		/// Called regularly: refreshes the beacon and republishes the local team ID when the lobby
		/// copy differs.
		/// </summary>
		public void Update()
		{
			mLobbyBeacon.Update();

			UpdateLocalMemberData();
		}

		public void InitializeFromBeacon(ILobbyBeacon beacon)
		{
			mLobbyBeacon.InitializeFromBeacon(beacon);
		}

		public void InitializeFromAutomatch(IDictionary<GameModeSearchAttribute,Suid[]> gameModeSearchAttributes, IAutomatchLobby automatchLobby)
		{
			// Automatch rosters key members by the string form of the Steam ID.
			string localMemberID = mLocalPlayerID.ID.ToString();
			
			AutomatchLobbyMember localMatchmakingLobbyMember;
			if (automatchLobby.TeamInfo[automatchLobby.LocalTeamID].Members.TryGetValue(localMemberID, out localMatchmakingLobbyMember))
			{
				// Automatch team IDs are zero-based while lobby team IDs are stored plus one, e.g.
				// automatch team 0 becomes lobby team 1.
				mLobbyMembers[mLocalPlayerID.ID].SetAutomatchInfo(localMatchmakingLobbyMember, automatchLobby.LocalTeamID + 1);
			}
		}

		private void UpdateLocalMemberData()
		{
			ILobbyMember lobbyMember;
			if (mLobbyMembers.TryGetValue(SteamUser.GetSteamID().m_SteamID, out lobbyMember))
			{
				SteamLobbyMember localMember = (SteamLobbyMember) lobbyMember;
					
				int rosterTeamID;
				// Writes only when the stored value is missing, unparsable or stale, which avoids
				// sending unchanged member data every Update.
				if (!Int32.TryParse(SteamMatchmaking.GetLobbyMemberData(SteamId, localMember.SteamId, SteamLobbyMember.kMemberTeamID), out rosterTeamID) || (rosterTeamID != localMember.TeamID))
				{
					SteamMatchmaking.SetLobbyMemberData(SteamId, SteamLobbyMember.kMemberTeamID, localMember.TeamID.ToString());
				}
			}
		}

		private void UpdateLobbyJoinable(bool joinable)
		{
			if (IsHost)
			{
				mLobbyBeacon.UpdateJoinable(joinable);
			}
		}
		
		/// <summary>
		/// Removes the subscriptions made in Initialize; call it when discarding the lobby or the
		/// callback keeps firing for it.
		/// </summary>
		public void Cleanup()
		{
			mLobbyDataUpdate.Dispose();
			OnLobbyJoinableChanged -= UpdateLobbyJoinable;
		}

		public IRequest<EmptyResponse> Shutdown(SteamRunner runner)
		{
			return new LeaveLobbyTask(runner, this);
		}

		public override void Leave()
		{
			// Base state change runs before the Steam leave task and before OnLeave listeners are
			// told.
			base.Leave(); // Default behavior handles state change

			Shutdown(mRunner).Execute();

			if (OnLeave != null)
			{
				OnLeave(this);
			}
		}
		
		public void SetMapID(Suid mapID)
		{
			// Only host can call
			if (!IsHost)
				return;
			
			mLobbyBeacon.SelectedMapID = mapID;
		}
		
		public void SetSlotMax(int slotMax)
		{
			if (!IsHost)
				return;

			mLobbyBeacon.SlotsMaximum = slotMax;
			// Keeps the proxy's member cap equal to the advertised slot maximum.
			MaxMemberCount = slotMax;
		}

		public void SetMetaData(string key, string value)
		{
			SteamMatchmaking.SetLobbyData(SteamId, key, value);
		}
		
		// NOTE: This only works for those metadata variables defined in Simulation.Data.MatchMakingLobbyConfig.MetaData, like GameSessionConfigSUID
		// BattleRoyaleModeSUID, or RaceModeSUID
		public void SetLobbyConfigMetaData(string key, string value)
		{
			if (IsHost)
			{
				SteamMatchmaking.SetLobbyData(SteamId, key, value);
				// Lobby data on Steam is always written, but the beacon cache is updated only for
				// keys it already knows.
				if (mLobbyBeacon.GetMetaDataItem(key) != null)
				{
					mLobbyBeacon.SetMetaData(key, value);
				}
			}
		}

		public void SetGameLobbyCreated()
		{
			// Unlike the AutomatchState setter, this skips the host check and sets the state
			// directly.
			mLobbyBeacon.AutomatchState = AutomatchState.Game_Lobby_Created;
		}

		public bool TryGetMember(UInt64 id, out ILobbyMember member)
		{
			return mLobbyMembers.TryGetValue(id, out member);
		}
		
		protected override void InternalPlayerJoin(NetworkPlayerID playerID)
		{
			// A member may already exist because a data-update callback created it before the join
			// event.
			if(mLobbyMembers.TryGetValue(playerID.ID, out ILobbyMember member))
			{
				// This member has already been created
			}
			else
			{
				member = new SteamLobbyMember(new CSteamID(playerID.ID), mProfileService);
				mLobbyMembers[playerID.ID] = member;
			}

			base.InternalPlayerJoin(playerID); // Trigger normal behavior

			// Initiate connection to joined player
			mNetworkService.ConnectionManager.OpenConnection(playerID);
		}

		protected override void InternalPlayerLeave(NetworkPlayerID playerID)
		{
			if (mLobbyMembers.TryGetValue(playerID.ID, out ILobbyMember member))
				((SteamLobbyMember)member).Cleanup();
			// Removing a missing ID is a no-op, so repeated leave events do no harm.
			mLobbyMembers.Remove(playerID.ID);
			
			base.InternalPlayerLeave(playerID); // Trigger normal behavior

			// Request disconnect from leaving player (abide by Steam policies regarding connecting and disconnecting from playerIDs)
			mNetworkService.ConnectionManager.RequestCloseConnection(playerID);
		}

		private void OnLobbyDataUpdate(LobbyDataUpdate_t pCallback)
		{
			// Check that the update applies to us 
			if (pCallback.m_ulSteamIDLobby != SteamId.m_SteamID)
				return;
			
			// Determine if it is the lobby data or a member's data that was updated
			if (pCallback.m_ulSteamIDLobby == pCallback.m_ulSteamIDMember)
			{
				// Read before the refresh, otherwise the old and new host would always compare
				// equal.
				NetworkPlayerID previousHostID = mLobbyBeacon.HostPlayerID; // Query prior host player ID from beacon (prior to data refresh that will update host info)
				
				mLobbyBeacon.OnLobbyDataUpdated(); // Update the underlying information in beacon
				
				if (previousHostID.IsValid() && previousHostID != mLobbyBeacon.HostPlayerID) // If the player group proxy host changed with this update, trigger host migration
					InternalHostMigrated(pCallback.m_ulSteamIDLobby, previousHostID, mLobbyBeacon.HostPlayerID);
			}
			else
			{
				// When the member ID differs from the lobby ID, the update concerns that member's
				// data only.
				OnLobbyMemberDataUpdated(pCallback.m_ulSteamIDMember);
			}
		}
		
		private void OnLobbyMemberDataUpdated(UInt64 memberId)
		{
			// Find member and update
			ILobbyMember member;

			// First check if present in the backing list
			if (!mLobbyMembers.TryGetValue(memberId, out member))
			{
				// If not present, we are getting data notification and joining lobby: this member has not registered yet, let's add to list.
				member = new SteamLobbyMember(new CSteamID(memberId), mProfileService);
				mLobbyMembers[memberId] = member;

				if(OnLobbyMemberJoined != null)
					OnLobbyMemberJoined(SteamId.m_SteamID, memberId);
			}

			((SteamLobbyMember)member).Update(SteamId); // Update member, only called via callback or when created
		}
		
		// SteamLobby Subclass for Lobby Members
		internal class SteamLobbyMember: ILobbyMember, IPlayerProfile
		{
			public CSteamID SteamId { get; private set; }
			public string Id {get { return SteamId.ToString(); }}
			public string DisplayName { get; private set; }
			public IPlayerAvatar Avatar { get { return mAvatar; } }
			
			public int TeamID { get; set; }
			
			public const string kMemberKVPrefix = "__member__";
			public const string kMemberTeamID = "__member__teamid";
			private const string kPlayerRoster = "playerroster";
			
			public IEnumerable<KeyValuePair<string, string>> MetaData { get { return mMetaData; } }
			private Dictionary<string, string> mMetaData = new Dictionary<string, string>();
			
			private SteamPlayerAvatar mAvatar;
			private Callback<AvatarImageLoaded_t> mAvatarLoadedHandler;

			private readonly SteamProfileService mProfileService;
			
			public SteamLobbyMember(CSteamID steamId, SteamProfileService profileService)
			{
				SteamId = steamId;
				DisplayName = SteamFriends.GetFriendPersonaName(steamId);
				int avatarImageId = SteamFriends.GetSmallFriendAvatar(steamId);
				mProfileService = profileService;
				
				// -1 means the avatar is not cached yet; the AvatarImageLoaded callback builds it
				// when it arrives.
				if (avatarImageId == -1)
				{
					mAvatar = null;
					mAvatarLoadedHandler = new Callback<AvatarImageLoaded_t>(OnAvatarLoaded);
				}
				else
				{
					mAvatar = new SteamPlayerAvatar();
					mAvatar.Load(avatarImageId);
				}
			}
			
			public void Update(CSteamID lobbyId)
			{
				int teamID;
				
				// If not local player, refresh with data from lobby
				if( SteamId != SteamUser.GetSteamID() && 
					Int32.TryParse(SteamMatchmaking.GetLobbyMemberData(lobbyId, SteamId, kMemberTeamID), out teamID) )
				{
					TeamID = teamID;
				}
			}

			private void OnAvatarLoaded(AvatarImageLoaded_t callback)
			{
				// The callback fires for every user's avatar; only this member's own is taken.
				if (callback.m_steamID != SteamId)
					return;

				mAvatar = new SteamPlayerAvatar();
				mAvatar.Load(callback.m_iImage, callback.m_iWide, callback.m_iTall);
				// One-shot: the handler is dropped after the first load.
				mAvatarLoadedHandler.Dispose();
				mAvatarLoadedHandler = null;

				mProfileService.ProfileAvatarChanged(SteamId.ToString(), this);
			}
			
			// Drops a pending avatar-loaded handler, so a member that left no longer receives it.
			public void Cleanup()
			{
				if (mAvatarLoadedHandler != null)
					mAvatarLoadedHandler.Dispose();
				mAvatarLoadedHandler = null;
			}
			
			public void SetAutomatchInfo(AutomatchLobbyMember automatchLobbyMember, int teamID)
			{
				// Set roster loadout for local member
				string playerRosterString = PlayerGroupMetaDataParseUtils.ConvertDataStructToString<PlayerLoadoutRoster>(automatchLobbyMember.playerLoadoutRoster);
				SetMetaData(kPlayerRoster, playerRosterString);

				// Write team membership for new group
				TeamID = teamID;
				SetMetaData(kMemberTeamID, teamID.ToString());
			}
			
			private void SetMetaData(string key, string value)
			{
				// Insert or overwrite; this only touches the local dictionary, not Steam lobby
				// data.
				if( mMetaData.ContainsKey(key) )
				{
					mMetaData[key] = value;
				}
				else
				{
					mMetaData.Add(key, value);
				}
			}
		}
	}
}
