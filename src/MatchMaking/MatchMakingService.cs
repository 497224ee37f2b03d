/*
 * Steam-backed matchmaking for both client and host roles. Most calls wrap their work in a task
 * object built with the shared runner, network service and profile service, and return that task
 * as the request. Lobby tasks report the lobbies they create back through createSession, which
 * files them in mActiveLobbies by id and hooks their leave callback to destroySession, so that
 * table holds the lobbies Update ticks and LeaveLobby shuts down. Automatch tasks report state
 * changes through OnAutmatchStateMachineUpdate, which records the current state and lobby and
 * re-raises that lobby's data changes. Automatch and JoinAutomatch need the attribute database and
 * level metadata service bound first, since they build the game mode search cache from both.
 */
namespace Systems.Online.Steam.MatchMaking
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Carbon.Attributes;
    using Carbon.Core;
    using Carbon.Core.Pipeline;
    using Carbon.Core.Services;
    using Carbon.Network;
    using Carbon.Online;
    using Carbon.Online.MatchMaking;
    using Game.Common;
    using Steamworks;

    /// <summary>
    /// Implement the MMS functionality using Steam as base
    /// </summary>
    internal class MatchMakingService : ServiceProxy, IMatchMakingClientService, IMatchMakingHostService, IUse<IAttributeDatabase>, IUse<ILevelMetadataService>, IUse<IFeatureServiceFacade>
    {
        /// <summary>
        /// Set and cleared only through the IUse binding below, and handed to automatch tasks as
        /// is, so those tasks get null if nothing is bound.
        /// </summary>
        private IFeatureServiceFacade mFeatureServiceFacade;
        public Systems.Online.Steam.Profile.SteamProfileService mProfileService;
        /// <summary>
        /// Lobbies this service currently owns, keyed by each lobby's Id; createSession fills it,
        /// and destroySession or LeaveLobby empty it.
        /// </summary>
        private readonly Dictionary<string, SteamGameLobby> mActiveLobbies = new Dictionary<string, SteamGameLobby>();

        /// <summary>
        /// Starts at None and is replaced only under mLockObject in OnAutmatchStateMachineUpdate.
        /// </summary>
        private AutomatchState mLocalAutomatchState = AutomatchState.None;
        public AutomatchState LocalAutomatchState { get { return mLocalAutomatchState; } }

        /// <summary>
        /// The automatch lobby last reported by an automatch task; OnHostLobbyDataChangedHandler
        /// stays subscribed to it for as long as it is held here.
        /// </summary>
        private SteamAutomatchLobby mAutomatchLobby = null;
        public IAutomatchLobby AutomatchLobby { get { return mAutomatchLobby; } }

        //static to db object
        private IDictionary<GameModeSearchAttribute, Suid[]> mGameModeSearchAttributes;

        private IAttributeDatabase mAttributeDatabase;
        private ILevelMetadataService mLevelMetadataService;
        /// <summary>
        /// While true, Update skips ticking lobbies; it changes only through SetInGameplay.
        /// </summary>
        private bool mInGameplay;
        /// <summary>
        /// Makes NotifyReceiveFriendInvited scan the command-line arguments at most once per
        /// service instance.
        /// </summary>
        private bool mBootupInvitationChecked;

        public INetworkService NetworkService { get; set; }

        public event AutmatchStateMachineUpdateHandler OnAutmatchStateMachineUpdated;

        public event ReceiveFriendInviteHandler OnReceiveFriendInvited;
        
        public MatchMakingService(SteamRunner runner, Systems.Online.Steam.Profile.SteamProfileService profileService) : base(runner, "matchmaking")
        {
            mProfileService = profileService;
            mInGameplay = false;
            mBootupInvitationChecked = false;
        }

        /// <summary>
        /// Ticks every active lobby on each call unless gameplay is flagged.
        /// </summary>
        public void Update()
        {
            if (mInGameplay)
            {
                return;
            }

            foreach (var lobby in mActiveLobbies)
            {
                lobby.Value.Update();
            }
        }

        /// <summary>
        /// Dropping the search attribute cache makes the next Automatch or JoinAutomatch rebuild it
        /// from whatever services are bound at that time.
        /// </summary>
        public void Stop()
        {
            if (mGameModeSearchAttributes != null)
            {
                mGameModeSearchAttributes.Clear();
                mGameModeSearchAttributes = null;
            }
        }

        public IRequest<ILobbySession> Automatch(ILobbyBeacon automatchConfig, IEnumerable<KeyValuePair<Suid, int>> localMMRStats)
        {
            var found = mActiveLobbies.ContainsKey(automatchConfig.Id);

            // The cache has to be built before the task is created, because the task is given the
            // dictionary itself and would otherwise receive null.
            IntializeGameModeSearchAttributes();
            return new Systems.Online.Steam.MatchMaking.Tasks.AutomatchTask(this.NetworkService, this.Runner, this.mProfileService, automatchConfig, createSession, OnAutmatchStateMachineUpdate,
                                                                            mGameModeSearchAttributes, localMMRStats, mAttributeDatabase, mFeatureServiceFacade);
        }

        public IRequest<ILobbySession> JoinAutomatch(ulong lobbyID, IEnumerable<KeyValuePair<Suid, int>> localMMRStats)
        {
            // Joins a known Steam lobby rather than searching: the raw 64-bit id is wrapped in
            // CSteamID, and unlike Automatch no attribute database is passed.
            IntializeGameModeSearchAttributes();
            return new Systems.Online.Steam.MatchMaking.Tasks.JoinAutomatchTask(new CSteamID(lobbyID), this.NetworkService, this.Runner, this.mProfileService, createSession, OnAutmatchStateMachineUpdate,
                                                                                mGameModeSearchAttributes, localMMRStats, mFeatureServiceFacade);
        }

        public IRequest<ILobbySession> FindLobby(int build, string playlistId, IEnumerable<LobbyFilter> lobbyFilters)
        {
            return new UnimplementedTask<ILobbySession>();
        }

        /// <summary>
        /// Default filters are added ahead of the caller's own, and only the default list reaches
        /// LobbyListTask. A lobby is listed only if it is casual, joinable, not automatching (its
        /// automatch state is Idle), and, when given, on the same build and playlist.
        /// </summary>
        public IRequest<IEnumerable<ILobbyBeacon>> ListLobbies(int build, string playlistId, IEnumerable<LobbyFilter> lobbyFilters, int pagedOffset, int pagedSize)
        {
            var working = new List<LobbyFilter>();

            // adding in default lobby filters
            if ((build != 0) && !Carbon.Core.GlobalOptions.Raw.GetBool("lan.allow_incompatible", false))
            {
                // Added only for a nonzero build while the lan.allow_incompatible option is off,
                // so build 0, or the option on, lets lobbies of every build through.
                working.Add(new LobbyFilter
                {
                    FilterType = LobbyFilter.eFilterType.Numerical,
                    Key = "__sys__build",
                    NumericValue = build
                });
            }

            // An empty or null playlist id adds no playlist filter, so lobbies from every playlist
            // qualify.
            if (string.IsNullOrEmpty(playlistId) == false)
            {
                working.Add(new LobbyFilter
                {
                    FilterType = LobbyFilter.eFilterType.String,
                    Key = "__sys__playlist",
                    StringValue = playlistId
                });
            }

            // don't display automatch lobby 
            working.Add(new LobbyFilter
            {
                FilterType = LobbyFilter.eFilterType.Numerical,
                Key = "__sys__automatchstate",
                NumericValue = (int)AutomatchState.Idle
            });

            working.Add(new LobbyFilter
            {
                FilterType = LobbyFilter.eFilterType.Numerical,
                Key = "__sys__matchtype",
                NumericValue = (int)MatchType.Casual
            });

            // Compared as text: true.ToString() yields "True", so a lobby must store exactly that
            // string to pass.
            working.Add(new LobbyFilter
            {
                FilterType = LobbyFilter.eFilterType.String,
                Key = "__sys__joinable",
                StringValue = true.ToString()
            });

            return new Systems.Online.Steam.MatchMaking.Tasks.LobbyListTask(this.Runner, pagedSize, working);
        }

        /// <summary>
        /// The joined lobby reaches mActiveLobbies only because createSession is handed over as the
        /// callback.
        /// </summary>
        public IRequest<ILobbySession> JoinLobby(ILobbyBeacon lobby)
        {
            return new Systems.Online.Steam.MatchMaking.Tasks.JoinLobbyTask(this.NetworkService, this.Runner, this.mProfileService, lobby, createSession);
        }

        public IRequest<EmptyResponse> LeaveLobby(string lobbyId)
        {
            SteamGameLobby lobby = null;
            // An unknown id returns null rather than a request, so callers must check before
            // waiting on it.
            if (mActiveLobbies.TryGetValue(lobbyId, out lobby) == false)
            {
                return null;
            }

            // Removing first means that if the lobby's OnLeave later calls destroySession, the
            // Remove there finds nothing to remove.
            mActiveLobbies.Remove(lobbyId);
            return lobby.Shutdown(this.Runner);
        }

        // called by host to create lobby
        public IRequest<ILobbySession> CreateLobby(ILobbyBeacon beacon)
        {
            // Passes no existing lobby, plus both callbacks, so the task can register the new
            // lobby or drop it from the table.
            return new Systems.Online.Steam.MatchMaking.Tasks.AdvertiseLobbyTask(
                                                                        this.NetworkService,
                                                                        this.Runner,
                                                                        this.mProfileService,
                                                                        beacon,
                                                                        null,
                                                                        createSession,
                                                                        destroySession);
        }

        public IRequest<ILobbySession> UpdateLobby(string lobbyId, ILobbyBeacon sessionBeacon)
        {
            SteamGameLobby lobby = null;
            // An empty or unknown id leaves lobby null, which is the same value CreateLobby
            // passes.
            if (string.IsNullOrEmpty(lobbyId) == false)
            {
                mActiveLobbies.TryGetValue(lobbyId, out lobby);
            }

            return new Systems.Online.Steam.MatchMaking.Tasks.AdvertiseLobbyTask(
                            this.NetworkService,
                            this.Runner,
                            this.mProfileService,
                            sessionBeacon,
                            lobby,
                            createSession,
                            destroySession);
        }


        private void createSession(SteamGameLobby session)
        {
            // The indexer replaces an entry with the same id instead of throwing, and wiring
            // OnLeave lets the lobby remove itself when it is left.
            mActiveLobbies[session.Id] = session;
            session.OnLeave = this.destroySession;
        }

        private void destroySession(SteamGameLobby session)
        {
            // Remove on an id that is not present does nothing, so repeated calls are harmless.
            mActiveLobbies.Remove(session.Id);
        }

        /// <summary>
        /// Guards the automatch state and lobby swap in OnAutmatchStateMachineUpdate.
        /// </summary>
        protected readonly object mLockObject = new object();

        private void OnAutmatchStateMachineUpdate(AutomatchState newAutomatchState, SteamAutomatchLobby automatchLobby)
        {
            lock (mLockObject)
            {
                //fire event to call back local user MMS client
                OnAutmatchStateMachineUpdated?.Invoke(mLocalAutomatchState, newAutomatchState);

                mLocalAutomatchState = newAutomatchState;

                if (mAutomatchLobby != null)
                {
                    // Unsubscribing from the previous lobby stops its data changes being re-raised
                    // after it is replaced, and prevents a double subscription if the same lobby
                    // is reported again.
                    mAutomatchLobby.OnLobbyDataChanged -= OnHostLobbyDataChangedHandler;
                }

                mAutomatchLobby = automatchLobby;

                // A null lobby simply clears the tracked lobby with nothing left subscribed.
                if (mAutomatchLobby != null)
                {
                    mAutomatchLobby.OnLobbyDataChanged += OnHostLobbyDataChangedHandler;
                }
            }
        }

        public IRequest<ILobbySession> AdvertiseLobby(string lobbyId, ILobbyBeacon sessionBeacon)
        {
            SteamGameLobby lobby = null;
            // Same lookup as UpdateLobby: an empty or unknown id yields null, and the task
            // receives the same arguments.
            if (string.IsNullOrEmpty(lobbyId) == false)
            {
                mActiveLobbies.TryGetValue(lobbyId, out lobby);
            }

            return new Systems.Online.Steam.MatchMaking.Tasks.AdvertiseLobbyTask(
                        this.NetworkService,
                        this.Runner,
                        this.mProfileService,
                        sessionBeacon,
                        lobby,
                        createSession,
                        destroySession);
        }

        public IRequest<Carbon.Online.Profile.IPlayerProfile> AuthenticatePlayer(string lobbyId, string token)
        {
            return new UnimplementedTask<Carbon.Online.Profile.IPlayerProfile>();
        }

        public IRequest<EmptyResponse> RemovePlayer(string lobbyId, string playerId)
        {
            return new UnimplementedTask<EmptyResponse>();
        }

        public IRequest<EmptyResponse> ChangeLobbyHost(string lobbyId, NetworkPlayerID newHostId, bool leaveLobby = false)
        {
            ulong steamLobbyId = 0;
            // Only a numeric id such as "12345" becomes a CSteamID and a migration task; any other
            // text gets an UnimplementedTask.
            if (ulong.TryParse(lobbyId, out steamLobbyId)) {

                var steamLobbyIDOjb = new CSteamID(steamLobbyId);
                return new Systems.Online.Steam.MatchMaking.Tasks.LobbyHostMigrationTask(this.Runner, steamLobbyIDOjb, newHostId);
            }

            return new UnimplementedTask<EmptyResponse>();
            
        }

        public IRequest<ILobbyBeacon> GetLobbyDetails(string steamLobbyID)
        {
            ulong param;
            // Returns null for text that is not an unsigned 64-bit number, so callers must check
            // the result.
            if (ulong.TryParse(steamLobbyID, out param))
            {
                return new Systems.Online.Steam.MatchMaking.Tasks.GetLobbyDetailsTask(this.Runner, new CSteamID(param));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each Bind below stores the given service, and each Unbind clears the field whatever
        /// argument it receives.
        /// </summary>
        void IUse<IAttributeDatabase>.Bind(IAttributeDatabase service)
        {
            mAttributeDatabase = service;
        }

        void IUse<IAttributeDatabase>.Unbind(IAttributeDatabase service)
        {
            mAttributeDatabase = null;
        }

        void IUse<ILevelMetadataService>.Bind(ILevelMetadataService service)
        {
            mLevelMetadataService = service;
        }

        void IUse<ILevelMetadataService>.Unbind(ILevelMetadataService service)
        {
            mLevelMetadataService = null;
        }

        void IUse<IFeatureServiceFacade>.Bind(IFeatureServiceFacade facade)
        {
            mFeatureServiceFacade = facade;
        }

        void IUse<IFeatureServiceFacade>.Unbind(IFeatureServiceFacade facade)
        {
            mFeatureServiceFacade = null;
        }

        private void IntializeGameModeSearchAttributes()
        {
            // Built lazily once; it stays cached until Stop clears it.
            if (mGameModeSearchAttributes != null)
            {
                return;
            }

            // Maps every search attribute to the ids of the levels listed for it, so an attribute
            // with two levels gets a two-element Suid array; ToDictionary throws if two attributes
            // compare equal.
            mGameModeSearchAttributes = mAttributeDatabase
                 .GetAll<GameModeSearchAttribute>(false)
                 .ToDictionary(search => search,
                              search => mLevelMetadataService.ListLevelsByGameModeSearch(search.ID)
                              .Select(level => level.ID).ToArray());
        }

        /// <summary>
        /// Set true while a match is being played so that Update stops ticking lobbies.
        /// </summary>
        public void SetInGameplay(bool inGameplay)
        {
            mInGameplay = inGameplay;
        }

        public bool IsInGamePlay()
        {
            return mInGameplay;
        }

        public IRequest<ILobbySession> InvitePlayer(string steamIDLobby)
        {
            // The lobby id string is passed to the task unparsed.
            return new Systems.Online.Steam.MatchMaking.Tasks.InviteFriendTask(Runner, steamIDLobby);
        }

        public event OnLobbyDataChanged OnHostLobbyDataChanged;

        private void OnHostLobbyDataChangedHandler(ulong lobbyId)
        {
            // Re-raises data changes from the currently tracked automatch lobby to this service's
            // own subscribers.
            OnHostLobbyDataChanged?.Invoke(lobbyId);
        }

        private Callback<GameLobbyJoinRequested_t> mfriendInvitedHandler;
        public void RegisterInvitedEvent()
        {
            // The Steamworks callback handle is kept in a field so UnRegisterInvitedEvent can
            // dispose of it later.
            mfriendInvitedHandler = Callback<GameLobbyJoinRequested_t>.Create(OnGameLobbyJoinRequested);
        }

        public void UnRegisterInvitedEvent()
        {
            mfriendInvitedHandler.Dispose();
        }

        private void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t param)
        {
            // Forwards the raw 64-bit ids of the lobby and the inviting friend.
            OnReceiveFriendInvited?.Invoke(param.m_steamIDLobby.m_SteamID, param.m_steamIDFriend.m_SteamID);
        }

        /// <summary>
        /// A launch argument whose following argument holds the lobby id to join at startup.
        /// </summary>
        private const string SteamConnectLobbyParam = "+connect_lobby";
        public void NotifyReceiveFriendInvited()
        {
            if (mBootupInvitationChecked)
            {
                return;
            }

            // Set before the scan, so even an unparsable id is never rescanned.
            mBootupInvitationChecked = true;
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // The flag must be followed by a value; a trailing "+connect_lobby" with nothing
                // after it is ignored, and every occurrence that is followed by a value is
                // handled.
                if (arg == SteamConnectLobbyParam && args.Length > i + 1)
                {
                    ulong lobby = 0;
                    if (ulong.TryParse(args[i + 1], out lobby))
                    {
                        // Launch arguments name no friend, so 0 is passed in its place; for
                        // example, "+connect_lobby 12345" raises (12345, 0).
                        OnReceiveFriendInvited?.Invoke(lobby, 0); 
                    }
                    else
                    {
                        // A non-numeric value only logs an error, and no event is raised for it.
                        Log.Error(Log.Channel.Steam, $"NotifyReceiveFriendInvited: invalid Lobby ID {args[i + 1]}");
                    }
                }
            }
        }
    }
}
