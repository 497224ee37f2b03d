/*
 * Runs one Steam lobby used for automatch, on top of the lobby beacon base class, and keeps its
 * team layout in step across members. The host keeps the authoritative team array, fills it from
 * each member's Steam member data (playlist bitmask, MMR, MMR stats, loadout roster) and publishes
 * it as JSON lobby metadata; other members only read that JSON back. Steam callbacks registered in
 * Initialize drive joins, leaves, data refreshes and chat, each filtered to this lobby's ID. Lobby
 * chat messages carry kick, migration-failure and chat traffic, each addressed to a target player.
 * Initialize must run before the callbacks, buffers or chat senders are used, and Leave undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Carbon.Simulation.Data;
using Game.Common;
using Steamworks;
using Systems.Online.Steam.Network;
using Systems.Online.Steam.MatchMaking;
using LitJson;

namespace Systems.Online.Steam.MatchMaking
{
    internal class SteamAutomatchLobby : SteamLobbyBeacon, IAutomatchLobby
    {
        /// <summary>
        /// Keys from here to kMemberMMRKey and kPlayerLoadoutRosterKey are per-member Steam data
        /// that each client writes for itself; the "__sys__" keys and the counters below are
        /// lobby-wide metadata.
        /// </summary>
        private const string kMemberPlaylistKey = "memberplaylist";
        private const string kMemberMMRKey = "membermmr";
        public const string kPlayerLoadoutRosterKey = "playerloadoutroster";

        private const string kMigrationLobbyNoKey = "__sys__migrationlobbyno";
        private const string kMaxTeamSizeKey = "__sys__maxteamSize";
        private const string kTeamCountKey = "__sys__teamcount";
        public const string kTeamInfoKey = "__sys__teaminfo";
        private const string kCurrentAutomatchStage = "__sys__currentautomatchstage";
        private const string kGameModeIDKey = "__sys__gamoModeID";
        private const string kNumInvitationsFilled = "numInvitationsFilled";
        private const string kNumPlayersMaxInLobbyAtOnce = "numPlayersMaxInLobbyAtOnce";
        private const string kPlayersIDsInLobbyEver = "playersIDsInLobbyEver";
        private const string kPlayersMMRs = "playersMMRs";

        public SteamNetworkService mNetworkService;
        private Callback<LobbyChatUpdate_t> mLobbyChatUpdate;
        private Callback<LobbyDataUpdate_t> mLobbyDataUpdate;
        private Callback<LobbyChatMsg_t> mLobbyChatMsg;
        /// <summary>
        /// Team table indexed by team ID. On the host it is built by SetTeamCount and edited in
        /// place; on other members it is replaced wholesale whenever ReadTeamInfo parses the
        /// published JSON.
        /// </summary>
        private AutomatchTeamInfo[] mTeamInfo;
        private List<string> mPlayersIDsInLobbyEver;
        private CSteamID mLocalMemberID;
        private NetworkMessageFactory mMessageFactory;
        /// <summary>
        /// Writer over the fixed 4096-byte outgoing buffer; a MemoryStream built on an array cannot
        /// grow, so one wrapped message must fit in 4096 bytes. It is truncated before each send
        /// because every sender shares it.
        /// </summary>
        private BinaryStreamWriter mOutgoingDataCachedWriter;
        private BinaryStreamReader mIncomingDataCachedReader;
        private byte[] mOutgoingMessageBuffer;
        private byte[] mIncomingMessageBuffer;

        public uint LocalPlaylistBitmask { get; set; }
        public int LocalPlayerMMR { get; set; }
        public MatchMakingRulesAttributes MatchMakingRules { get; set; }
        public NetworkPlayerID LocalPlayerID { get; private set; }
        public IEnumerable<KeyValuePair<Suid, int>> LocalPlayerMMRStats { get; set; }
        public ulong MigrationLobbyId
        {
            get
            {
                string strMigrationLobdyGuid;
                // A missing key yields CSteamID.Nil's numeric ID; a stored value is parsed back
                // from the decimal text the setter wrote.
                return !mMetaData.TryGetValue(SteamAutomatchLobby.kMigrationLobbyNoKey, out strMigrationLobdyGuid) ? CSteamID.Nil.m_SteamID : ulong.Parse(strMigrationLobdyGuid);
            }
            set
            {
                // Nil is never written, so the constructor's assignment of Nil leaves the metadata
                // untouched and a set ID cannot be cleared through this setter.
                if (value != CSteamID.Nil.m_SteamID)
                {
                    this.SetMetaData(SteamAutomatchLobby.kMigrationLobbyNoKey, string.Format("{0}", value));
                }
            }
        }
        public int MaxTeamSize
        {
            get
            {
                int i = 0;
                // TryParse leaves i at 0 when the key is missing or not numeric, so an unset lobby
                // reports a team size of 0.
                Int32.TryParse(GetMetaDataItem(kMaxTeamSizeKey), out i);
                return i;
            }
            set { SetMetaData(kMaxTeamSizeKey, value.ToString()); }
        }
        public int LocalTeamID { get; private set; }
        public int TeamCount
        {
            get
            {
                int i = 0;
                Int32.TryParse(GetMetaDataItem(kTeamCountKey), out i);
                return i;
            }
            private set { SetMetaData(kTeamCountKey, value.ToString()); }
        }
        public String GameModeID
        {
            get { return GetMetaDataItem(kGameModeIDKey); }
            private set 
            {
                // Only the host writes this; on other members the assignment has no effect and the
                // getter keeps returning the host's value.
                if (IsHost)
                {
                    SetMetaData(kGameModeIDKey, value);
                }
            }
        }
        public int NumInvitationsFilled
        {
            get
            {
                int nNumInvitationsFilled = 0;
                int.TryParse(GetMetaDataItem(kNumInvitationsFilled), out nNumInvitationsFilled);
                return nNumInvitationsFilled;
            }
            set
            {
                if (IsHost)
                {
                    SetMetaData(kNumInvitationsFilled, value.ToString());
                }
            }
        }
        public int NumPlayersMaxInLobbyAtOnce
        {
            get
            {
                int num = 0;
                Int32.TryParse(GetMetaDataItem(kNumPlayersMaxInLobbyAtOnce), out num);
                return num;
            }
            set { SetMetaData(kNumPlayersMaxInLobbyAtOnce, value.ToString()); }
        }
        public List<string> PlayersIDsInLobbyEver
        {
            get
            {
                // The list is rebuilt from the JSON metadata on every read when the key is set, so
                // callers get a fresh copy each time; when it is unset the cached list, possibly
                // empty, is returned instead.
                if (mPlayersIDsInLobbyEver == null)
                {
                    mPlayersIDsInLobbyEver = new List<string>();
                }
                string strPlayersIDs = GetMetaDataItem(kPlayersIDsInLobbyEver);
                if (!string.IsNullOrEmpty(strPlayersIDs))
                {
                    mPlayersIDsInLobbyEver = JsonMapper.ToObject<List<string>>(strPlayersIDs);
                }

                return mPlayersIDsInLobbyEver;
            }
            set
            {
                // Changes made to the list returned by the getter are not published; the list has
                // to be assigned back here, and only the host's assignment is stored.
                if (IsHost && value != null)
                {
                    mPlayersIDsInLobbyEver = value;
                    SetMetaData(kPlayersIDsInLobbyEver, JsonMapper.ToJson(mPlayersIDsInLobbyEver));
                }
            }
        }
        /// <summary>
        /// Writes the count to metadata and replaces the whole team table with empty teams numbered
        /// 0 to teamCount - 1, so any existing members are dropped.
        /// </summary>
        public void SetTeamCount(int teamCount)
        {
            TeamCount = teamCount;
            mTeamInfo = new AutomatchTeamInfo[teamCount];
            for (int teamIndex = 0; teamIndex < teamCount; teamIndex++)
            {
                mTeamInfo[teamIndex] = new AutomatchTeamInfo(teamIndex);
            }
        }
        public bool IsTeamFull(int teamID)
        {
            // Full means exactly MaxTeamSize players. With MaxTeamSize still 0 from unset
            // metadata, an empty team already counts as full.
            return mTeamInfo != null && (mTeamInfo[teamID].PlayerCount == MaxTeamSize);
        }

        /// <summary>
        /// Cancelling is refused as soon as any team other than the local one has players, and also
        /// while the local team is full during the Canceling state; otherwise it is allowed.
        /// </summary>
        public bool CanCancel(AutomatchState state)
        {
            foreach(AutomatchTeamInfo teaminfo in mTeamInfo)
            {
                if (teaminfo.TeamID == LocalTeamID)
                    continue;
                if (teaminfo.PlayerCount > 0)
                    return false;
            }
            
            if (IsTeamFull(LocalTeamID) && state == AutomatchState.Canceling)
                return false;

            return true;
        }

        public bool AllTeamsFull()
        {
            // Walks team IDs 0 to TeamCount - 1 from metadata rather than the array length; every
            // one must be full.
            for (int i = 0; i < TeamCount; ++i)
            {
                if (!IsTeamFull(i))
                    return false;
            }
            return true;
        }

        public int NumEmptyTeams
        {
            get
            {
                int emptyTeamCount = 0;
                foreach (AutomatchTeamInfo teaminfo in mTeamInfo)
                {
                    if (teaminfo.PlayerCount == 0)
                        emptyTeamCount++;
                }
                return emptyTeamCount;
            }
        }

        public int NumTeamsOccupied
        {
            get
            {
                return TeamCount - NumEmptyTeams;
            }
        }


        /// <summary>
        /// Looks for an occupied team that still has room once at least two occupied teams have
        /// been seen. teamID keeps the last non-full occupied team found so far. Example with
        /// MaxTeamSize 3 and counts [2, 3]: team 0 sets teamID 0, team 1 finds an earlier occupied
        /// team and returns true with teamID 0. With only one occupied team, or none with room by
        /// the time a second is seen, the result is false and teamID is -1.
        /// </summary>
        public bool TeamNeedFilling(out int teamID)
        {
            teamID = -1;
            bool hasOccupiedTeam = false;
            foreach (AutomatchTeamInfo teaminfo in mTeamInfo)
            {
                if (teaminfo.PlayerCount > 0)
                {
                    if (teaminfo.PlayerCount < MaxTeamSize)
                    {
                        teamID = teaminfo.TeamID;
                    }
                    if (hasOccupiedTeam == true && teamID != -1)
                    {
                        return true;
                    }
                    hasOccupiedTeam = true;
                }
            }
            teamID = -1;
            return false;
        }

        public int CurrentAutomatchStage
        {
            get
            {
                int num = 0;
                Int32.TryParse(GetMetaDataItem(kCurrentAutomatchStage), out num);
                return num;
            }
            // The host sets this to -1 in Initialize; a missing or unparsable value reads as 0.
            set { SetMetaData(kCurrentAutomatchStage, string.Format("{0}", value)); }
        }

        /// <summary>
        /// Every member of every team must have a playlist, and in ranked matches also a known MMR;
        /// -1 is the marker for an MMR not yet received.
        /// </summary>
        public bool AllPlayersIntialized
        {
            get
            {
                foreach (AutomatchTeamInfo teaminfo in mTeamInfo)
                {
                    foreach (KeyValuePair<string, AutomatchLobbyMember> member in teaminfo.Members)
                    {
                        if ((MatchType == MatchType.Ranked) && (member.Value.MMR == -1)) return false;
                        if (String.IsNullOrEmpty(member.Value.Playlist)) return false;
                    }
                }
                return true;
            }
        }

        public int LocalTeamMemberCountWhenMatching { get; set; }
        public uint PlaylistBitmask { get; private set; }
        public AutomatchTeamInfo[] TeamInfo
        {
            get { return mTeamInfo; }
        }
        public object SharedLobbyData { get; private set; }
        public SteamAutomatchSharedData SteamSharedData { get; private set; }

        public event OnLobbyMemberJoined OnLobbyMemberJoined;
        public event OnLobbyMemberLeft OnLobbyMemberLeft;
        public event OnLobbyHostMigrated OnLobbyHostMigrated;
        public event OnLobbyDataChanged OnLobbyDataChanged;
        public event PlayerGroupPlayerChatHandler OnLobbyChatMsged;
        public event OnPlayerMigratingFailedHandler OnPlayerMigratingFailed;
        public event AutomacthPlayerInfoChangedHandler OnAutomacthPlayerInfoChanged;
        public event AutomatchLobbyStartHandler OnAutomatchStart;
        public event PlayerLeaveLobbyHandler OnPlayerLeaveLobby;
        public event LocalPlayerLeaveLobbyHandler OnLocalPlayerLeaveLobby;
        public event PlayerJoinLobbyHandler OnPlayerJoinLobby;


        /// <summary>
        /// LocalTeamID -1 marks the local player as not yet placed; SetTeamInfoFromSharedData
        /// returns early while it stays -1.
        /// </summary>
        public SteamAutomatchLobby(ulong steamId) : base(steamId)
        {
            MigrationLobbyId = CSteamID.Nil.m_SteamID;
            LocalTeamID = -1;
            mMessageFactory = null;
            OnAutomacthPlayerInfoChanged = null;
            OnAutomatchStart = null;
            LocalPlayerID = new NetworkPlayerID(SteamUser.GetSteamID().m_SteamID);
        }
        /// <summary>
        /// Pushes each current Steam member into the shared data and raises the info-changed event
        /// with that member's Steam index, then loads lobby details and the published team table.
        /// </summary>
        private void InitializeTeammateMetaData()
        {
            int numMembers = SteamMatchmaking.GetNumLobbyMembers(SteamSharedData.LobbySteamID);
            for (int memberIndex = 0; memberIndex < numMembers; memberIndex++)
            {
                CSteamID memberId = SteamMatchmaking.GetLobbyMemberByIndex(SteamSharedData.LobbySteamID, memberIndex);
                SteamSharedData.UpdatePlayerInfo(new NetworkPlayerID(memberId.m_SteamID));
                OnAutomacthPlayerInfoChanged?.Invoke(memberIndex, false);
            }
            ReadLobbyInfo();
        }
        public void InitializeSharedData(IFeatureServiceFacade featureServiceFacade)
        {
            SteamSharedData = new SteamAutomatchSharedData();
            SharedLobbyData = SteamSharedData;
            SteamSharedData.Initialize(this, featureServiceFacade == null ? null : featureServiceFacade.PlayerService);
            // Only the host records the local ID in the ever-joined list, assigning the list back
            // so the property setter publishes it.
            if (IsHost)
            {
                string strLocalPlayerID = string.Empty;
                List<string> strPlayerIDs = PlayersIDsInLobbyEver;
                SteamSharedData.LocalPlayerID.GetStringIDs(ref strLocalPlayerID);
                if (strPlayerIDs != null && !strPlayerIDs.Contains(strLocalPlayerID))
                {
                    strPlayerIDs.Add(strLocalPlayerID);
                    PlayersIDsInLobbyEver = strPlayerIDs;
                }
            }
        }
        // A party member in the host's prepare lobby: its playlist and MMR stay unknown (0, -1)
        // until the host's search mode is applied.
        public void InitializeByNormalPlayer(INetworkService networService, NetworkMessageFactory messageFactory, IFeatureServiceFacade featureServiceFacade)
        {
            Initialize(networService, messageFactory, null, 0, -1, featureServiceFacade.PlayerService.MMRValues);
            InitializeSharedData(featureServiceFacade);
            // The other members' slots are read first, so the local player takes a free slot.
            InitializeTeammateMetaData();
            SteamSharedData.OnLocalPlayerJoin(LocalPlayerID);
            featureServiceFacade.LobbyService.AutomatchPrepareLobby = this;
        }
        /// <summary>
        /// Registers the three Steam callbacks, allocates the chat buffers and then publishes the
        /// local member's playlist bitmask, MMR and MMR stats as Steam member data, which the host
        /// later reads in UpdateLobbyMember.
        /// </summary>
        public void Initialize(INetworkService networService, NetworkMessageFactory messageFactory, ILobbyBeacon configBeacon, uint localPlaylistBitmask, int automatchMMR, IEnumerable<KeyValuePair<Suid, int>> localPlayerMMRStats)
        {
            mLocalMemberID = SteamUser.GetSteamID();
            mMessageFactory = messageFactory;
            // Steam delivers these callbacks for every lobby the client is in, which is why each
            // handler first compares the lobby ID with SteamId.
            mLobbyChatUpdate = Callback<LobbyChatUpdate_t>.Create(OnSteamLobbyChatUpdate);
            mLobbyChatMsg = Callback<LobbyChatMsg_t>.Create(OnSteamLobbyChatMsg);
            mLobbyDataUpdate = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdate);
            mOutgoingMessageBuffer = new byte[4096];
            mIncomingMessageBuffer = new byte[4096];

            mOutgoingDataCachedWriter = new BinaryStreamWriter(new System.IO.MemoryStream(mOutgoingMessageBuffer, 0,
                4096), false);
            mIncomingDataCachedReader = new BinaryStreamReader(new System.IO.MemoryStream(4096), false);

            if (configBeacon != null)
            {
                // Beacon settings are copied before the IsHost check below, which decides whether
                // this client sets the stage marker.
                InitializeFromBeacon(configBeacon);
            }

            if (IsHost)
            {
                CurrentAutomatchStage = -1;
            }

            SteamMatchmaking.SetLobbyMemberData(SteamId, kMemberPlaylistKey, String.Format("{0}", localPlaylistBitmask));
            SteamMatchmaking.SetLobbyMemberData(SteamId, kMemberMMRKey, string.Format("{0}", automatchMMR));
            
            // The stats are flattened to a string-keyed dictionary (see MMRStatsToDic) so they can
            // be stored as text under kPlayersMMRs.
            string strPlayerMMRs = PlayerGroupMetaDataParseUtils.ConvertDataStructToString(MMRStatsToDic(localPlayerMMRStats));
            SteamMatchmaking.SetLobbyMemberData(SteamId, kPlayersMMRs, string.Format("{0}", strPlayerMMRs));
            
            mNetworkService = networService as SteamNetworkService; 
            var ownerId = SteamMatchmaking.GetLobbyOwner(SteamId);
        }

        /// <summary>
        /// Moves the local player's automatch state into this new lobby: search values are copied
        /// first so Initialize publishes them as member data, then the local roster is published
        /// and teams are read before the shared data is built and copied from the old lobby.
        /// </summary>
        public void CopyFormMigratingLobby(ulong lobbyID, SteamAutomatchLobby preAutomatchLobby, IFeatureServiceFacade featureServiceFacade)
        {
            LocalPlayerMMR = preAutomatchLobby.LocalPlayerMMR;
            LocalPlaylistBitmask = preAutomatchLobby.LocalPlaylistBitmask;
            MatchMakingRules = preAutomatchLobby.MatchMakingRules;
            LocalPlayerMMRStats = preAutomatchLobby.LocalPlayerMMRStats;
            Initialize(preAutomatchLobby.mNetworkService, preAutomatchLobby.mMessageFactory, null, preAutomatchLobby.LocalPlaylistBitmask, preAutomatchLobby.LocalPlayerMMR, preAutomatchLobby.LocalPlayerMMRStats);
            CopyTeamInfoFromPreLobby(preAutomatchLobby);
            InitializeSharedData(featureServiceFacade);
            SteamSharedData.CopyFromSharedData(preAutomatchLobby.SteamSharedData);
        }

        private void CopyTeamInfoFromPreLobby(SteamAutomatchLobby preAutomatchLobby)
        {
            // Only the local team of the previous lobby is searched, and only the member whose key
            // equals the local Steam ID as a decimal string; its loadout roster becomes this
            // client's member data in the new lobby.
            foreach (AutomatchTeamInfo teaminfo in preAutomatchLobby.TeamInfo)
            {
                if (preAutomatchLobby.LocalTeamID == teaminfo.TeamID)
                {
                    foreach (KeyValuePair<string, AutomatchLobbyMember> member in teaminfo.Members)
                    {
                        CSteamID id = SteamUser.GetSteamID();
                        if (id.m_SteamID.ToString().Equals(member.Key))
                        {
                            string strPlayerloadRuster = PlayerGroupMetaDataParseUtils.ConvertDataStructToString(member.Value.playerLoadoutRoster);
                            SteamMatchmaking.SetLobbyMemberData(SteamId, kPlayerLoadoutRosterKey, strPlayerloadRuster);
                        }
                    }
                }
            }
            // On the host ReadTeamInfo does nothing, so the host keeps its current team table
            // here.
            ReadTeamInfo();
        }

        /// <summary>
        /// Republishes the local member's playlist and MMR once the search mode is known; the host
        /// picks these up through the member-data callback and UpdateLobbyMember.
        /// </summary>
        public void UpdateLobbyAfterPrepareFinish(uint localPlaylistBitmask, int automatchMMR)
        {
            SteamMatchmaking.SetLobbyMemberData(SteamId, kMemberPlaylistKey, String.Format("{0}", localPlaylistBitmask));
            SteamMatchmaking.SetLobbyMemberData(SteamId, kMemberMMRKey, String.Format("{0}", automatchMMR));
        }

        public void SetMaxSearchSlots(int maxSlots)
        {
            SlotsMaximum = maxSlots;
        }
        public void ReadLobbyInfo()
        {
            LoadDetails();
            ReadTeamInfo();
        }

        /// <summary>
        /// Order matters: the local-leave event fires before ClearEvent removes all handlers, and
        /// the Steam callbacks are disposed before LeaveLobby so this object gets no callbacks for
        /// the lobby it is leaving.
        /// </summary>
        public void Leave()
        {
            // Shared data is set up on every lobby that was joined and cleared here, so only a
            // lobby already left, or never joined, returns early.
            if (SteamSharedData == null) return;
            OnLocalPlayerLeaveLobby?.Invoke();
            ClearEvent();
            mLobbyDataUpdate.Dispose();
            mLobbyChatUpdate.Dispose();
            mLobbyChatMsg.Dispose();
            SteamMatchmaking.LeaveLobby(SteamId);
            mTeamInfo = null;
            mPlayersIDsInLobbyEver = null;

            if (SteamSharedData != null)
            {
                SteamSharedData.OnDestroy();
                SteamSharedData = null;
            }

            SharedLobbyData = null;
        }

        /// <summary>
        /// Host-only. Lobby chat reaches every member, so the kick is wrapped with the target's ID
        /// and only that player acts on it; receivers also check that the sender is the lobby
        /// owner.
        /// </summary>
        public void KickPlayer(ulong playerID)
        {
            if (!IsHost)
                return;
            NetworkPlayerID targetID = new NetworkPlayerID(playerID);
            PlayerGroupPresenceMessage message = new PlayerGroupPresenceMessage(targetID, PlayerGroupPresenceMessage.PresenceStatus.Kick, SteamId.m_SteamID);
            mOutgoingDataCachedWriter.Truncate();
            var wrapper = new SteamMessageWrapper(this.mMessageFactory, targetID, message);
            wrapper.Write(mOutgoingDataCachedWriter);
            SteamMatchmaking.SendLobbyChatMsg(SteamId, mOutgoingMessageBuffer, mOutgoingDataCachedWriter.DataLength);
        }

        /// <summary>
        /// The local slot is told directly through the event; each other valid slot gets its own
        /// message addressed to it, so every remote member ends up handling exactly the one copy
        /// meant for it.
        /// </summary>
        public void SendMigratingFail()
        {
            List<PlayerLoadoutSlot> list = SteamSharedData.PlayerLoadoutCollection.LoadoutSlots;
            for (int index = 0; index < list.Count; index++)
            {
                if (list[index].NetworkPlayerID.IsLocalPlayer())
                {
                    OnPlayerMigratingFailed?.Invoke(SteamId.m_SteamID);
                }
                else if (list[index].NetworkPlayerID != NetworkPlayerID.kInvalidID)
                {
                    NetworkPlayerID targetID = list[index].NetworkPlayerID;
                    PlayerGroupPresenceMessage message = new PlayerGroupPresenceMessage(targetID, PlayerGroupPresenceMessage.PresenceStatus.MigratingFail, SteamId.m_SteamID);
                    mOutgoingDataCachedWriter.Truncate();
                    SteamMessageWrapper wrapper = new SteamMessageWrapper(this.mMessageFactory, targetID, message);
                    wrapper.Write(mOutgoingDataCachedWriter);
                    SteamMatchmaking.SendLobbyChatMsg(SteamId, mOutgoingMessageBuffer, mOutgoingDataCachedWriter.DataLength);
                }
            }

        }


        public void PromoteNewHost(IMatchMakingHostService matchMaking, NetworkPlayerID newHostId)
        {
            if (IsHost)
            {
                // Only the host can hand the lobby over; on other members this does nothing.
                matchMaking.ChangeLobbyHost(Id, newHostId, false).Execute();
            }
        }


        /// <summary>
        /// Applies the host's chosen search mode to the local player. The bit for the mode is its
        /// position among the dictionary keys: a match on the third key gives index 2 and bitmask
        /// 4. C# masks an int shift count to five bits, so a match at position 32 or later gives
        /// the same bit as position minus 32. With no match the result is bitmask 0, MMR -1 and an
        /// empty name.
        /// </summary>
        public string SetTeamInfoFromSharedData(IDictionary<GameModeSearchAttribute, Suid[]> gameModeSearchAttributes, IEnumerable<KeyValuePair<Suid, int>> localPlayerMMRStats)
        {

            // Base lobby data is refreshed first so MatchType and the shared search mode reflect
            // the latest metadata.
            OnLobbyDataUpdated();
            string gameModeName = string.Empty;
            if (LocalTeamID == -1)
            {
                return gameModeName;
            }
            uint playlistBitmask = 0;
            int maxTeamSize = 0;
            int matchMakingRankingIndex = -1;
            int gameModeTempIndex = 0;
            MatchMakingRulesAttributes expansionRules = null;
            string strIntGameModeDefinitionGuid = string.Empty;

            foreach (GameModeSearchAttribute gamemodeSearchAttribute in gameModeSearchAttributes.Keys)
            {
                if (gamemodeSearchAttribute.GameModeSearchID.Equals(SteamSharedData.SearchMode))
                {
                    playlistBitmask |= (uint)(1 << gameModeTempIndex);
                    gameModeName = gamemodeSearchAttribute.GameModeSearchID;
                    if (gamemodeSearchAttribute.TeamSize > maxTeamSize)
                    {
                        maxTeamSize = gamemodeSearchAttribute.TeamSize;
                    }

                    if (MatchType == MatchType.Ranked)
                    {
                        MatchMakingRankingInfoAttribute rankingInfo = gamemodeSearchAttribute.RankingInfo;
                        expansionRules = rankingInfo.ExpansionRules;
                        // The player's MMR is the stat whose key matches this mode's ranking stat,
                        // or -1 when the player has none; only ranked matches look it up, so
                        // casual play keeps -1.
                        matchMakingRankingIndex = GetMMRForGameMode(rankingInfo.RankingStat.ReferenceID, localPlayerMMRStats);
                        strIntGameModeDefinitionGuid = ((GameModeDefinitionAttribute)gamemodeSearchAttribute.GameModeDefinition).GameModeID;
                    }
                    break;
                }
                gameModeTempIndex++;
            }
            LocalPlaylistBitmask = playlistBitmask;
            LocalPlayerMMR = matchMakingRankingIndex;
            MatchMakingRules = expansionRules;
            LocalPlayerMMRStats = localPlayerMMRStats;
            GameModeID = strIntGameModeDefinitionGuid;
            // The team is pruned and stamped with the new playlist before the member data is
            // published, and SetPlaylist then recomputes the lobby-wide intersection from the
            // updated members.
            SetTeamInfoByPrepareLobby(playlistBitmask);
            UpdateLobbyAfterPrepareFinish(playlistBitmask, matchMakingRankingIndex);
            SetPlaylist();
            return gameModeName;
        }

        public int GetPlayerHighestMMRByName(string name)
        {
            // The name is resolved by the shared data; 1500 is the fallback value passed to the
            // parser.
            return PlayerGroupMetaDataParseUtils.ParseIntFromString(SteamSharedData.GetPlayerHighestMMRByNameBase(name), 1500);
        }

        public void SendChatToAllPlayers(PlayerChatType chatType, string chatText)
        {
            // Same delivery scheme as SendMigratingFail: the local player's own text is raised
            // through the event without going to Steam, and each remote slot gets a separate
            // message carrying its ID as target.
            List<PlayerLoadoutSlot> list = SteamSharedData.PlayerLoadoutCollection.LoadoutSlots;
            for (int index = 0; index < list.Count; index++)
            {
                if (list[index].NetworkPlayerID == NetworkPlayerID.kInvalidID)
                    continue;
                if (list[index].NetworkPlayerID.IsLocalPlayer())
                {
                    OnLobbyChatMsged?.Invoke(LocalPlayerID, chatType, chatText);
                }
                else
                {
                    LobbyChatMessage message = new LobbyChatMessage(chatType, chatText, SteamId.m_SteamID);
                    mOutgoingDataCachedWriter.Truncate();
                    SteamMessageWrapper wrapper = new SteamMessageWrapper(this.mMessageFactory,
                        list[index].NetworkPlayerID, message);
                    wrapper.Write(mOutgoingDataCachedWriter);
                    SteamMatchmaking.SendLobbyChatMsg(SteamId, mOutgoingMessageBuffer, mOutgoingDataCachedWriter.DataLength);
                }
            }
        }

        /// <summary>
        /// Members are keyed by the decimal text of the Steam ID, so the numeric ID is converted
        /// before the lookup. Returns false with -1 when the table is not built yet or no team
        /// lists the player.
        /// </summary>
        public bool TryGetPlayerTeamID(ulong playerID, out int teamID)
        {
            if (mTeamInfo != null)
            {
                foreach (AutomatchTeamInfo teaminfo in mTeamInfo)
                {
                    AutomatchLobbyMember automatchLobbyMember;
                    if (teaminfo.Members.TryGetValue(playerID.ToString(), out automatchLobbyMember))
                    {
                        teamID = teaminfo.TeamID;
                        return true;
                    }
                }
                teamID = -1;
            }
            teamID = -1;
            return false;
        }

        public bool TryGetTeamMembersCount(int teamID, out int membersCount)
        {
            if (mTeamInfo != null)
            {
                foreach (AutomatchTeamInfo teaminfo in mTeamInfo)
                {
                    if (teaminfo.TeamID == teamID)
                    {
                        membersCount = teaminfo.PlayerCount;
                        return true;
                    }
                }
            }
            membersCount = 0;
            return false;
        }

        /// <summary>
        /// Tries the desired team first and otherwise the lowest team ID with room. Example with
        /// MaxTeamSize 2 and counts [2, 1]: team 0 is full, team 1 accepts, so 1 is returned.
        /// Returns -1 when no team takes the player; on success the member's data is pulled in and
        /// the table is published.
        /// </summary>
        public int AssignPlayerToTeam(ulong playerID, int desiredTeamID = -1)
        {
            int teamID = -1;
            if (desiredTeamID != -1
                &&
                this.TryAssignPlayerToTeam(playerID, desiredTeamID))
            {
                teamID = desiredTeamID;
            }
            else
            {
                for (int index = 0; index < TeamCount; index++)
                {
                    if (this.TryAssignPlayerToTeam(playerID, index))
                    {
                        teamID = index;
                        break;
                    }
                }
            }

            if (teamID != -1)
            {
                this.UpdateLobbyMember(playerID);
                this.WriteTeamInfo();
            }
            return teamID;
        }
        /// <summary>
        /// Removes the player from the first team that lists them, then recomputes the playlist
        /// intersection and that team's average MMR before publishing. Returns false, with nothing
        /// published, when no team lists the player.
        /// </summary>
        public bool RemovePlayer(ulong playerID)
        {
            bool flag = false;
            int removedTeamID = 0;
            foreach (AutomatchTeamInfo teaminfo in mTeamInfo)
            {
                if (teaminfo.Members.Remove(playerID.ToString()))
                {
                    flag = true;
                    removedTeamID = teaminfo.TeamID;
                    break;
                }
            }

            if (flag)
            {
                SetPlaylist();
                CalculateTeamMMR(removedTeamID);
                WriteTeamInfo();
            }

            return flag;
        }

        /// <summary>
        /// Ready means the local team and all its members have an MMR in ranked matches, and every
        /// member's playlist text equals the local bitmask as text, for example "4" when
        /// LocalPlaylistBitmask is 4.
        /// </summary>
        public bool IsTeamMemberInfoReady()
        {
            AutomatchTeamInfo automatchTeamInfo = mTeamInfo[LocalTeamID];
            if (MatchType == MatchType.Ranked && automatchTeamInfo.MMR == -1)
            {
                return false;
            }
            foreach (var member in automatchTeamInfo.Members)
            {
                if (MatchType == MatchType.Ranked && member.Value.MMR == -1)
                {
                    return false;
                }
                if (!member.Value.Playlist.Equals(LocalPlaylistBitmask.ToString()))
                {
                    return false;
                }
            }
            return true;
        }

        private bool TryAssignPlayerToTeam(ulong playerID, int teamID)
        {
            // A player already listed in this team is not added again and the call reports false,
            // as it does for a team at or above MaxTeamSize.
            if (mTeamInfo[teamID].PlayerCount < MaxTeamSize)
            {
                AutomatchLobbyMember member = new AutomatchLobbyMember(playerID.ToString());
                member.ID = playerID.ToString();
                if (!mTeamInfo[teamID].Members.ContainsKey(member.ID))
                {
                    mTeamInfo[teamID].Members.Add(member.ID, member);
                    return true;
                }
                return false;
            }
            return false;
        }

        private void WriteTeamInfo()
        {
            int teamIndex;
            // LocalTeamID is refreshed from the table before publishing, so the host's own team
            // follows any move it just made.
            if (TryGetPlayerTeamID(mLocalMemberID.m_SteamID, out teamIndex))
            {
                LocalTeamID = teamIndex;
            }
            SetMetaData(kTeamInfoKey, JsonMapper.ToJson(mTeamInfo));
        }

        private void ReadTeamInfo()
        {
            // The host's in-memory table is authoritative and never overwritten from metadata;
            // other members replace theirs only when the JSON is present.
            if (!IsHost)
            {
                string strTeamInfo = GetMetaDataItem(kTeamInfoKey);
                if (!string.IsNullOrEmpty(strTeamInfo))
                {
                    mTeamInfo = JsonMapper.ToObject<AutomatchTeamInfo[]>(strTeamInfo);
                    int teamIndex;
                    // Skips locating the local member until Initialize has stored its Steam ID.
                    if (mLocalMemberID != CSteamID.Nil &&
                        TryGetPlayerTeamID(mLocalMemberID.m_SteamID, out teamIndex))
                    {
                        LocalTeamID = teamIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Host-side merge of one member's Steam member data into the team table. The table is
        /// published only when something changed and the follow-up check succeeded: a changed MMR
        /// counts only if the whole team then has known MMRs, a changed playlist only if every
        /// member has a playlist, and a non-empty roster always counts.
        /// </summary>
        private void UpdateLobbyMember(ulong memberID)
        {
            AutomatchLobbyMember automatchLobbyMember;
            String strMemberId = memberID.ToString();
            foreach (var team in mTeamInfo)
            {
                if (team.Members.TryGetValue(strMemberId, out automatchLobbyMember))
                {
                    int num;
                    CSteamID csteamId = new CSteamID(memberID);
                    bool shouldCalculateMMR = false;
                    // An unparsable MMR value is ignored, leaving the stored MMR as it was.
                    if (int.TryParse(SteamMatchmaking.GetLobbyMemberData(SteamId, csteamId, kMemberMMRKey), out num)
                        && automatchLobbyMember.MMR != num)
                    {
                        automatchLobbyMember.MMR = num;
                        team.Members[strMemberId] = automatchLobbyMember;
                        shouldCalculateMMR = CalculateTeamMMR(team.TeamID);
                    }
                    string text = SteamMatchmaking.GetLobbyMemberData(SteamId, csteamId, kMemberPlaylistKey);
                    if (!automatchLobbyMember.Playlist.Equals(text))
                    {
                        automatchLobbyMember.Playlist = text;
                        team.Members[strMemberId] = automatchLobbyMember;
                        shouldCalculateMMR |= SetPlaylist();
                    }
                    PlayerLoadoutRoster playerLoadoutRoster = PlayerGroupMetaDataParseUtils.ParseDataStructFromString(SteamMatchmaking.GetLobbyMemberData(SteamId, csteamId, kPlayerLoadoutRosterKey), PlayerLoadoutRoster.kEmptyRoster);
                    // A roster whose faction matches the empty roster's faction is treated as not
                    // sent yet; the fallback passed to the parser is that same empty roster, so
                    // missing data takes this path.
                    if (playerLoadoutRoster.Faction != PlayerLoadoutRoster.kEmptyRoster.Faction)
                    {
                        automatchLobbyMember.playerLoadoutRoster.Copy(playerLoadoutRoster);
                        team.Members[strMemberId] = automatchLobbyMember;
                        shouldCalculateMMR = true;
                    }

                    if (!shouldCalculateMMR)
                        break;
                    WriteTeamInfo();
                    break;
                }
            }
        }

        /// <summary>
        /// Stores the integer mean of the members' MMRs. Example: 1500 and 1601 give 3101 / 2 =
        /// 1550. Any member still at -1 makes it return false and leaves the team MMR unchanged; an
        /// empty team gets 0.
        /// </summary>
        private bool CalculateTeamMMR(int teamID)
        {
            AutomatchTeamInfo automatchTeamInfo = mTeamInfo[teamID];
            int num = 0;
            foreach (var member in mTeamInfo[teamID].Members)
            {
                if (member.Value.MMR == -1)
                {
                    return false;
                }
                num += member.Value.MMR;
            }
            mTeamInfo[teamID].MMR = ((mTeamInfo[teamID].Members.Count == 0) ? 0 : (num / mTeamInfo[teamID].Members.Count));
            return true;
        }

        private void OnSteamLobbyChatUpdate(LobbyChatUpdate_t pCallback)
        {
            try
            {
                if (pCallback.m_ulSteamIDLobby != SteamId.m_SteamID)
                {
                    return;
                }
                // The active slot count is refreshed from Steam before the change flags are
                // examined.
                SlotsActive = SteamMatchmaking.GetNumLobbyMembers(SteamId);
                // Bits 2 and 4 of the change mask are handled as a departure, bit 1 below as a
                // join; one callback can carry more than one bit.
                if ((pCallback.m_rgfChatMemberStateChange & 4U) != 0U || (pCallback.m_rgfChatMemberStateChange & 2U) != 0U)
                {
                    NotifyPlayerLeftLobby(SteamId.m_SteamID, pCallback.m_ulSteamIDUserChanged);
                }
                if ((pCallback.m_rgfChatMemberStateChange & 1U) != 0U)
                {
                    SteamSharedData.OnTeamPlayerJoin(new NetworkPlayerID(pCallback.m_ulSteamIDUserChanged));
                    OnLobbyMemberJoined?.Invoke(SteamId.m_SteamID, pCallback.m_ulSteamIDUserChanged);
                    OnPlayerJoinLobby?.Invoke(new NetworkPlayerID(pCallback.m_ulSteamIDUserChanged));
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged instead of thrown so that one failing handler does not
                // escape into Steam's callback dispatch.
                Log.Error(Log.Channel.Client, "Steam RunCallbacks Error : {0}] \n", ex.ToString());
            }
        }
        private void OnSteamLobbyChatMsg(LobbyChatMsg_t pCallback)
        {
            try
            {
                if (pCallback.m_ulSteamIDLobby != SteamId.m_SteamID)
                {
                    return;
                }
                var player = new CSteamID();
                EChatEntryType chatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;

                // Reads at most 4096 bytes of the entry into the shared incoming buffer; entries
                // sent by the local member are skipped.
                int nReadBytesNum = SteamMatchmaking.GetLobbyChatEntry(new CSteamID(pCallback.m_ulSteamIDLobby), (int)pCallback.m_iChatID, out player, this.mIncomingMessageBuffer, 4096, out chatEntryType);
                if (nReadBytesNum > 0 && player != this.mLocalMemberID)
                {
                    this.mIncomingDataCachedReader.ResetContents(this.mIncomingMessageBuffer, nReadBytesNum);
                    var wrapper = new SteamMessageWrapper(this.mMessageFactory);
                    wrapper.ReadHeader(this.mIncomingDataCachedReader);
                    // Only the header is read first; the body is decoded only when the message
                    // targets the local player or carries an invalid target, which is handled as
                    // addressed to everyone.
                    if (wrapper.TargetPlayerID.IsLocalPlayer() || !wrapper.TargetPlayerID.IsValid())
                    {
                        wrapper.ReadBody(this.mIncomingDataCachedReader);
                        this.ProcessChatMessage(wrapper.Message, pCallback.m_ulSteamIDUser);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(Log.Channel.Client, "Steam RunCallbacks Error : {0}] \n", ex.ToString());
            }
        }

        private void OnLobbyDataUpdate(LobbyDataUpdate_t pCallback)
        {
            try
            {
                if (pCallback.m_ulSteamIDLobby != SteamId.m_SteamID)
                {
                    return;
                }
                // Equal lobby and member IDs mean the lobby's own metadata changed; otherwise one
                // member's data changed.
                if (pCallback.m_ulSteamIDLobby == pCallback.m_ulSteamIDMember)
                {
                    if (IsHost)
                    {
                        // The host copies its shared search mode into the base beacon before the
                        // lobby data is reprocessed.
                        SearchGameMode = SteamSharedData.SearchMode;
                    }
                    InternalLobbyDataUpdate(pCallback);
                }
                else
                {
                    if (IsHost)
                    {
                        // Only the host merges member data into the team table; every client still
                        // refreshes its shared player info and notifies listeners.
                        UpdateLobbyMember(pCallback.m_ulSteamIDMember);
                    }
                    NetworkPlayerID playerID = new NetworkPlayerID(pCallback.m_ulSteamIDMember);
                    SteamSharedData.UpdatePlayerInfo(playerID);
                    NotifyPlayerDataUpdate(playerID, false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(Log.Channel.Client, "Steam RunCallbacks Error : {0}] \n", ex.ToString());
            }

        }

        public void NotifyAutomatchStart(string modeFilter, MatchType matchType)
        {
            OnAutomatchStart?.Invoke(modeFilter, matchType);
        }

        private void NotifyAllPlayerDataUpdate(bool isForce)
        {
            foreach (PlayerLoadoutSlot playerLoadoutSlot in this.SteamSharedData.PlayerLoadoutCollection.LoadoutSlots)
            {
                if (playerLoadoutSlot.NetworkPlayerID != NetworkPlayerID.kInvalidID)
                {
                    this.NotifyPlayerDataUpdate(playerLoadoutSlot.NetworkPlayerID, isForce);
                }
            }
        }

        private void NotifyPlayerDataUpdate(NetworkPlayerID playerID, bool isForce)
        {
            // The slot index can be -1 when the player has no loadout slot, and it is passed to
            // listeners as it is.
            int playerIndex = this.SteamSharedData.PlayerLoadoutCollection.FindPlayerLoadoutSlotIndex(playerID);
            OnAutomacthPlayerInfoChanged?.Invoke(playerIndex, isForce);
        }


        private void NotifyPlayerLeftLobby(ulong lobbyId, ulong memberNo)
        {
            OnLobbyMemberLeft?.Invoke(lobbyId, memberNo);

            NetworkPlayerID playerID = new NetworkPlayerID(memberNo);
            // The slot index is taken before OnTeamPlayerLeft so listeners get the slot the player
            // held before removal.
            int playerIndex = SteamSharedData.PlayerLoadoutCollection.FindPlayerLoadoutSlotIndex(playerID);
            SteamSharedData.OnTeamPlayerLeft(playerID);
            OnAutomacthPlayerInfoChanged?.Invoke(playerIndex, false);
        }

        /// <summary>
        /// Rebuilds the local team from the loadout collection: members with a non-numeric key or
        /// no loadout slot are dropped, and the rest get the given playlist text and a copy of
        /// their slot's roster. Only the host publishes the result.
        /// </summary>
        private void SetTeamInfoByPrepareLobby(uint playlistBitmask)
        {
            PlayerLoadoutCollection playerLoadoutCollection = SteamSharedData.PlayerLoadoutCollection;
            AutomatchTeamInfo automatchTeamInfo = mTeamInfo[LocalTeamID];
            // The key array is sized from PlayerCount and filled from the member keys, so removing
            // entries inside the loop does not disturb the iteration.
            string[] keys = new string[automatchTeamInfo.PlayerCount];
            automatchTeamInfo.Members.Keys.CopyTo(keys, 0);
            for (int index = 0; index < keys.Length; index++)
            {
                ulong nowPlayerId;
                if (UInt64.TryParse(keys[index], out nowPlayerId))
                {
                    NetworkPlayerID playerID = new NetworkPlayerID(nowPlayerId);
                    int loadoutStlotIndex = playerLoadoutCollection.FindPlayerLoadoutSlotIndex(playerID);
                    if (loadoutStlotIndex == -1)
                    {
                        automatchTeamInfo.Members.Remove(keys[index]);
                    }
                    else
                    {
                        for (int forindex = index - 1; forindex >= 0; forindex--)
                        {
                            if (keys[index] == keys[forindex])
                            {
                                automatchTeamInfo.Members.Remove(keys[index]);
                            }
                        }
                        PlayerLoadoutSlot playerLoadoutSlot = playerLoadoutCollection.GetPlayerLoadoutSlot(loadoutStlotIndex);
                        AutomatchLobbyMember automatchMember = automatchTeamInfo.Members[keys[index]];
                        automatchMember.Playlist = playlistBitmask.ToString();
                        automatchMember.playerLoadoutRoster.Copy(playerLoadoutSlot.Roster);
                        automatchTeamInfo.Members[keys[index]] = automatchMember;
                    }
                }
                else
                {
                    automatchTeamInfo.Members.Remove(keys[index]);
                }
            }
            mTeamInfo[LocalTeamID] = automatchTeamInfo;
            if (IsHost)
            {
                WriteTeamInfo();
            }
        }

        /// <summary>
        /// Returns the member's MMR stats as written in Initialize, keyed by the stat ID's string
        /// form; null when the member has not published any.
        /// </summary>
        public Dictionary<string, int> GetPlayerMMRsDic(ulong memberID)
        {
            string strPlayerMMRs = SteamMatchmaking.GetLobbyMemberData(SteamId, new CSteamID(memberID), kPlayersMMRs);
            if (!string.IsNullOrEmpty(strPlayerMMRs))
            {
                return PlayerGroupMetaDataParseUtils.ParseDataStructFromString<Dictionary<string, int>>(strPlayerMMRs, null);
            }

            return null;
        }
        #region private function
        /// <summary>
        /// The first stat whose key matches wins; -1 marks that no MMR is known for the mode.
        /// </summary>
        private int GetMMRForGameMode(Suid gameModeID, IEnumerable<KeyValuePair<Suid, int>> playerMMRStats)
        {
            foreach (KeyValuePair<Suid, int> playerMMRStat in playerMMRStats)
            {
                if (gameModeID == playerMMRStat.Key)
                {
                    return playerMMRStat.Value;
                }
            }
            return -1;
        }
        /// <summary>
        /// The lobby playlist is the bitwise AND of every member's non-zero playlist. Example:
        /// members with 6 and 3 give 6 &amp; 3 = 2. Zero or unparsable values are skipped, and when
        /// no member has a non-zero playlist the result is 0. A member with an empty playlist
        /// returns false at once, leaving the previous value in place.
        /// </summary>
        private bool SetPlaylist()
        {
            uint lastCommonPlaylist = 0;
            foreach (AutomatchTeamInfo teaminfo in mTeamInfo)
            {
                foreach (KeyValuePair<string, AutomatchLobbyMember> member in teaminfo.Members)
                {
                    if (string.IsNullOrEmpty(member.Value.Playlist))
                    {
                        return false;
                    }
                    uint memberPlaylist;
                    if (UInt32.TryParse(member.Value.Playlist, out memberPlaylist))
                    {
                        if (memberPlaylist > 0)
                        {
                            if (lastCommonPlaylist == 0)
                            {
                                lastCommonPlaylist = memberPlaylist;
                            }
                            else
                            {
                                lastCommonPlaylist = (lastCommonPlaylist & memberPlaylist);
                            }
                        }
                    }
                }
            }
            PlaylistBitmask = lastCommonPlaylist;
            Playlist = String.Format("{0}", PlaylistBitmask);
            return true;
        }

        private void InternalLobbyDataUpdate(LobbyDataUpdate_t pCallback)
        {
            // The host is captured before the refresh so a change of owner can be detected; an
            // invalid earlier host, as on the first load, is not treated as a migration.
            NetworkPlayerID oldHostPlayerID = HostPlayerID;
            OnLobbyDataUpdated();
            if (oldHostPlayerID.IsValid() && oldHostPlayerID != HostPlayerID)
            {
                OnLobbyHostMigrated?.Invoke(SteamId.m_SteamID, HostPlayerID.ID);
                this.SteamSharedData.OnLobbyHostMigrated(HostPlayerID);
                // After migration every occupied slot is notified with the force flag set, since
                // the new host may see the data differently.
                this.NotifyAllPlayerDataUpdate(true);
            }
            ReadTeamInfo();
            SteamSharedData.UpdateLobbyMetaData();
            OnLobbyDataChanged?.Invoke(pCallback.m_ulSteamIDLobby);
            // Non-hosts read the published team table before the shared metadata is refreshed and
            // listeners are told; the host's slot is notified last.
            NotifyPlayerDataUpdate(HostPlayerID, false);
        }
        private void ProcessChatMessage(Message message, ulong senderID)
        {
            switch (message.UniqueType)
            {
                case (MessageType)PlayerGroupMessageTypes.Presence:
                    PlayerGroupPresenceMessage presenceMessage = (PlayerGroupPresenceMessage)message;
                    if (presenceMessage.Status == PlayerGroupPresenceMessage.PresenceStatus.Kick)
                    {
                        // A kick is honoured only when the sender is the current lobby owner. It
                        // raises the leave events as if the local member had left, but does not
                        // call Leave itself.
                        if (SteamMatchmaking.GetLobbyOwner(SteamId).m_SteamID != senderID)
                        {
                            break;
                        }
                        OnPlayerLeaveLobby?.Invoke();
                        NotifyPlayerLeftLobby(SteamId.m_SteamID, mLocalMemberID.m_SteamID);
                    }
                    else if (presenceMessage.Status == PlayerGroupPresenceMessage.PresenceStatus.MigratingFail)
                    {
                        OnPlayerMigratingFailed?.Invoke(SteamId.m_SteamID);
                    }
                    break;

                case (MessageType)PlayerGroupMessageTypes.LobbyChatMessage:
                    LobbyChatMessage chatMessage = message as LobbyChatMessage;
                    OnLobbyChatMsged?.Invoke(new NetworkPlayerID(senderID), chatMessage.ChatType, chatMessage.ChatText);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Keys are the stat IDs' string forms; when two stats map to the same string the first
        /// value is kept.
        /// </summary>
        private Dictionary<string, int> MMRStatsToDic(IEnumerable<KeyValuePair<Suid, int>> mmrStats)
        {
            Dictionary<string, int> mmrDic = new Dictionary<string, int>();
            foreach (KeyValuePair<Suid, int> mmrStat in mmrStats)
            {
                if (!mmrDic.ContainsKey(mmrStat.Key.ToString()))
                {
                    mmrDic.Add(mmrStat.Key.ToString(), mmrStat.Value);
                }
            }
            return mmrDic;
        }

        /// <summary>
        /// Drops every handler, including the migration-failure one, so that a lobby that has been
        /// left raises no further events.
        /// </summary>
        private void ClearEvent()
        {
            OnLobbyMemberJoined = null;
            OnLobbyMemberLeft = null;
            OnLobbyHostMigrated = null;
            OnLobbyDataChanged = null;
            OnLobbyChatMsged = null;
            OnAutomacthPlayerInfoChanged = null;
            OnAutomatchStart = null;
            OnPlayerLeaveLobby = null;
            OnLocalPlayerLeaveLobby = null;
            OnPlayerJoinLobby = null;
        }
        #endregion
    }
}
