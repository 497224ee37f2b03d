/*
 * Mirrors one Steam lobby's data into typed properties plus a dictionary of unmapped key/value
 * pairs, and pushes that state back when the local user owns the lobby. A non-host pulls with
 * OnLobbyDataUpdated (LoadDetails is the same call): it reads the member count, owner and member
 * limit, then every lobby data entry. Entries whose key equals one of the named constants go to
 * properties through ReadMetaData, and the rest go into mMetaData. The host pushes with Update,
 * which writes each property and each stored pair only where the lobby value differs, and sets
 * joinability and lobby type when the state entry changed. InitializeFromBeacon copies another
 * beacon and then calls Update; mMetaData is shared by all these paths and guarded by mLockObject.
 */
using System;
using System.Collections.Generic;
using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online.MatchMaking;

using Steamworks;
namespace Systems.Online.Steam.MatchMaking
{
    internal class SteamLobbyBeacon : ILobbyBeacon
    {
        // Public interface

        public string Id { get { return this.SteamId.ToString(); } }
        public CSteamID SteamId { get; private set; }
        public string Name { get; private set; }
        public int Build { get; private set; }
        public LobbyJoinableState JoinState { get; set; }
        public string Playlist { get; set; }
        public int SlotsActive { get; protected set; }
        public int SlotsMaximum { get; set; }
        public string RankingStat { get; private set; }

        // Return all the KeyValues for data that has NOT been specifically mapped (normally custom data tags)

        private readonly object mLockObject = new object();
        /// <summary>
        /// Builds a copy under the lock, so callers can enumerate it while SetMetaData or
        /// OnLobbyDataUpdated change the dictionary.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> KeyValues
        {
            get
            {
                Dictionary<string, string> result = new Dictionary<string, string>(mMetaData.Count);
                lock (mLockObject)
                {
                    foreach (var metaData in mMetaData)
                    {
                        result.Add(metaData.Key, metaData.Value);
                    }
                }

                return result;
            }
        }
        public Suid SelectedMapID { get; set; }
        public AutomatchState AutomatchState { get; set; }
        public NetworkPlayerID HostPlayerID { get; private set; }
        public string HostPlayerName { get; private set; }
        /// <summary>
        /// Compares against the cached HostPlayerID, so the answer reflects the owner seen at the
        /// last OnLobbyDataUpdated or InitializeFromBeacon, not a live query.
        /// </summary>
        public bool IsHost { get { return this.HostPlayerID.ID == SteamUser.GetSteamID().m_SteamID; } }
        public bool IsLobbyOpen { get; set; }
        public string SearchGameMode { get; set; }
        public MatchType MatchType { get; private set; }

        // Protected / private stuff

        protected const string kSystemKVPrefix = "__sys__";

        /// <summary>
        /// Hosts write these keys in Update and clients read them back by exact match in
        /// ReadMetaData, so a string change must reach both sides.
        /// </summary>
        public const string kLobbyName = "__sys__name";
        public const string kLobbyBuild = "__sys__build";
        public const string kLobbyPlaylist = "__sys__playlist";
        public const string kLobbyState = "__sys__state";
        public const string kLobbyMapID = "__sys__mapid";
        public const string kAutomatchStateKey = "__sys__automatchstate";
        public const string kMatchTypeKey = "__sys__matchtype";
        public const string kHostNameKey = "__sys__hostname";
        public const string kLobbyJoinable = "__sys__joinable";
        public const string kSearchMode = "__sys__automatchSerachMode";

        /// <summary>
        /// Build stays 0 until a parsable build entry is read or another beacon's value is copied
        /// in.
        /// </summary>
        private const int kInvalidBuildID = 0;

        protected Dictionary<string, string> mMetaData;

        // Public methods

        public SteamLobbyBeacon(UInt64 steamID)
        {
            this.SteamId = new CSteamID(steamID);
            this.mMetaData = new Dictionary<string, string>();
            this.Build = kInvalidBuildID;
            // A new beacon counts as closed until lobby data or a copied beacon says otherwise;
            // IsLobbyOpen starts true, so only JoinState limits joinability until
            // UpdateJoinable(false) is called.
            this.JoinState = LobbyJoinableState.Closed;
            this.SlotsMaximum = 0;
            this.HostPlayerName = String.Empty;
            IsLobbyOpen = true;
        }

        public void LoadDetails()
        {
            this.OnLobbyDataUpdated();
        }

        public void InitializeFromBeacon(ILobbyBeacon beacon)
        {
            // Sets the owner only on the first call, so the IsHost check inside the final Update
            // works on a freshly constructed beacon.
            if (!HostPlayerID.IsValid())
            {
                this.HostPlayerID = new NetworkPlayerID(SteamMatchmaking.GetLobbyOwner(SteamId).m_SteamID);
            }
            // An empty name keeps the current Name instead of blanking it.
            if (string.IsNullOrEmpty(beacon.Name) == false)
            {
                this.Name = beacon.Name;
            }
            
            this.Build = beacon.Build;
            this.JoinState = beacon.JoinState;
            this.Playlist = beacon.Playlist;
            this.MatchType = beacon.MatchType;

            // A null set of pairs keeps the current metadata; otherwise it is replaced outright,
            // dropping keys the other beacon lacks.
            if (beacon.KeyValues != null )
            {
                lock (mLockObject)
                {
                    this.mMetaData.Clear();
                    foreach (KeyValuePair<string, string> keyValue in beacon.KeyValues)
                    {
                        this.mMetaData[keyValue.Key] = keyValue.Value;
                    }
                }
            }

            // An empty map ID leaves the current selection in place.
            if (beacon.SelectedMapID != Suid.Empty)
            {
                this.SelectedMapID = beacon.SelectedMapID;
            }

            this.AutomatchState = beacon.AutomatchState;
            this.SlotsMaximum = beacon.SlotsMaximum;
            this.HostPlayerName = beacon.HostPlayerName;

            // Pushes the copied state to Steam, but only if the local user is the owner.
            this.Update();
        }

        public void OnLobbyDataUpdated()
        {
            // The member count is refreshed for host and non-host alike, before the host check
            // returns early.
            this.SlotsActive = SteamMatchmaking.GetNumLobbyMembers(SteamId);

            // Once we're the host we don't want to update any data
            // anymore since we'll be changing it out from under ourselves, potentially
            // through user operation.

            CSteamID lobbyOwnerID = SteamMatchmaking.GetLobbyOwner(this.SteamId);
            // When ownership moves, the display name is looked up again; a host name entry read
            // later in this call can still replace it.
            if (this.HostPlayerID.ID != lobbyOwnerID.m_SteamID)
            {
                this.HostPlayerID = new NetworkPlayerID(lobbyOwnerID.m_SteamID);
                this.HostPlayerName = HostPlayerID.GetDisplayName();
            }

            if (IsHost)
            {
                return;
            }

            // Read only for non-hosts, so a host keeps the SlotsMaximum that Update pushes.
            this.SlotsMaximum = SteamMatchmaking.GetLobbyMemberLimit(SteamId);

            // For info updates, we just
            // want to read the data back and merge
            // it in without making any changes to ourselves
            // or making any assumptions about names.

            lock (mLockObject)
            {
                // Clearing first means keys removed from the lobby also disappear here; entries
                // that fail to fetch are skipped.
                mMetaData.Clear();
                for (int iter = (SteamMatchmaking.GetLobbyDataCount(SteamId) - 1); iter >= 0; iter--)
                {
                    string key;
                    string value;
                    if (SteamMatchmaking.GetLobbyDataByIndex(SteamId, iter, out key, (int)Steamworks.Constants.k_nMaxLobbyKeyLength, out value, 8192) == false)
                    {
                        continue;
                    }

                    // Recognised keys update properties and are not stored, which keeps KeyValues
                    // limited to unmapped keys.
                    if (ReadMetaData(key, value) == false)
                    {
                        this.mMetaData[key] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for any recognised key even when its value does not parse; the property
        /// then keeps its old value. For example, a build entry of "abc" fails TryParse, leaves
        /// Build unchanged, and is not added to mMetaData.
        /// </summary>
        private bool ReadMetaData(string key, string value)
        {
            switch (key)
            {
                case kLobbyName:
                    this.Name = value;
                    return true;

                case kLobbyBuild:
                    {
                        int parsedBuild;
                        if (Int32.TryParse(value, out parsedBuild))
                        {
                            this.Build = parsedBuild;
                        }
                    }
                    return true;

                case kLobbyPlaylist:
                    this.Playlist = value;
                    return true;

                case kLobbyState:
                    {
                        int parsedState;
                        if (Int32.TryParse(value, out parsedState))
                        {
                            // The integer is cast straight to the enum, so it must match the (int)
                            // encoding Update writes.
                            this.JoinState = (LobbyJoinableState)parsedState;
                        }
                    }
                    return true;
                // JoinState ends up as whichever of this entry and the state entry is read last in
                // the pass.
                case kLobbyJoinable:
                    {
                        // "False" is what bool.ToString produces in Update and UpdateJoinable; any
                        // other value leaves JoinState alone.
                        if (value == "False")
                        {
                            this.JoinState = LobbyJoinableState.Closed;
                        }
                        return true;
                    }

                case kLobbyMapID:
                    this.SelectedMapID = Suid.Parse(value);
                    return true;

                case kAutomatchStateKey:
                    {
                        int parsedAutomatchState;
                        if (Int32.TryParse(value, out parsedAutomatchState))
                        {
                            this.AutomatchState = (AutomatchState)parsedAutomatchState;
                        }
                    }
                    return true;

                case kMatchTypeKey:
                    {
                        int parsedMatchType;
                        if (Int32.TryParse(value, out parsedMatchType))
                        {
                            this.MatchType = (MatchType)parsedMatchType;
                        }
                    }
                    return true;

                case kHostNameKey:
                    this.HostPlayerName = value;
                    return true;


                case kSearchMode:
                        this.SearchGameMode = value;
                    return true;

                default:
                    return false;
            }
        }
        //----------------------------------------------------------------------
        // For host creation and updates, we need to force our set of meta-data onto the backend
        // and this is where that data is managed from for this class.

        private bool UpdateDataIfRequired(string dataKey, string dataValue)
        {
            // Null or empty values are never written, so an empty Name or Playlist leaves an
            // existing lobby entry as it is. Returns true only when a write was issued, and
            // comparing first avoids a write when the value is unchanged.
            if (String.IsNullOrEmpty(dataValue) == false)
            {
                if (SteamMatchmaking.GetLobbyData(SteamId, dataKey).Equals(dataValue) == false)
                {
                    SteamMatchmaking.SetLobbyData(SteamId, dataKey, dataValue);
                    return true;
                }
            }

            return false;
        }

        public void Update()
        {
            if (IsHost == false)
            {
                return;
            }

            UpdateDataIfRequired(kLobbyName, this.Name);
            // Written as a decimal string, matching the Int32.TryParse in ReadMetaData.
            UpdateDataIfRequired(kLobbyBuild, string.Format("{0}", this.Build));

            // These defaults are used when the state entry is unchanged; in that case the joinable
            // entry at the end reflects IsLobbyOpen alone.
            bool lobbyJoinable = true;
            ELobbyType lobbyType = ELobbyType.k_ELobbyTypePublic;

            // Joinability and type are pushed only when the state string actually changed.
            // Example: WaitingForPlayers with AutomatchState Idle gives a private lobby, joinable
            // if IsLobbyOpen is true.
            if (UpdateDataIfRequired(kLobbyState, String.Format("{0}", (int)this.JoinState)))
            {
                switch (this.JoinState)
                {
                    case LobbyJoinableState.WaitingForPlayers:
                        lobbyType = this.AutomatchState == AutomatchState.Idle ? ELobbyType.k_ELobbyTypePrivate : ELobbyType.k_ELobbyTypeFriendsOnly;
                        break;
                    case LobbyJoinableState.Closed:
                        lobbyJoinable = false;
                        lobbyType = ELobbyType.k_ELobbyTypeInvisible;
                        break;
                    case LobbyJoinableState.CloseInProgress:
                        lobbyType = this.AutomatchState == AutomatchState.Idle ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypeInvisible;
                        break;
                    // Any other state keeps a public, joinable lobby.
                    default:
                        break;
                }

                // IsLobbyOpen can override a joinable state and make the lobby non-joinable.
                SteamMatchmaking.SetLobbyJoinable(SteamId, lobbyJoinable && IsLobbyOpen);
                SteamMatchmaking.SetLobbyType(SteamId, lobbyType);
            }

            UpdateDataIfRequired(kLobbyPlaylist, this.Playlist);
            UpdateDataIfRequired(kAutomatchStateKey, string.Format("{0}", (int)this.AutomatchState));
            UpdateDataIfRequired(kMatchTypeKey, string.Format("{0}", (int)this.MatchType));
            UpdateDataIfRequired(kHostNameKey, this.HostPlayerName);
            UpdateDataIfRequired(kLobbyJoinable, String.Format("{0}", (lobbyJoinable && IsLobbyOpen).ToString()));

            UpdateDataIfRequired(kSearchMode, this.SearchGameMode);

            // An empty map ID is not written, so any previous map entry stays.
            if (this.SelectedMapID != Suid.Empty)
            {
                UpdateDataIfRequired(kLobbyMapID, this.SelectedMapID.ToString());
            }

            // Extra pairs go out under the lock so SetMetaData cannot change the dictionary
            // mid-enumeration.
            lock (mLockObject)
            {
                foreach (var metaData in mMetaData)
                {
                    UpdateDataIfRequired(metaData.Key, metaData.Value);
                }
            }

            // A limit of zero or less, as set by the constructor, leaves the lobby's member limit
            // untouched.
            if (SlotsMaximum > 0 && SlotsMaximum != SteamMatchmaking.GetLobbyMemberLimit(SteamId))
            {
                SteamMatchmaking.SetLobbyMemberLimit(SteamId, SlotsMaximum);
            }
        }

        // Adds metadata to a beacon

        public void SetMetaData(string key, string value)
        {
            // Stored locally only; it reaches Steam on the next host Update.
            lock (mLockObject)
            {
                mMetaData[key] = value;
            }
        }

        // Retrieve metadata for the beacon

        public string GetMetaDataItem(string key)
        {
            // TryGetValue sets result to null on a miss, so it is reset and a missing key yields
            // an empty string, never null.
            string result = string.Empty;
            lock (mLockObject)
            {
                if (mMetaData.TryGetValue(key, out result) == false)
                {
                    result = string.Empty;
                }
            }
            return result;
        }

        /// <summary>
        /// Records IsLobbyOpen, which Update combines with JoinState the next time it sets Steam
        /// joinability. The entry written here is read by clients, and "False" closes JoinState
        /// there.
        /// </summary>
        public void UpdateJoinable(bool isJoinable)
        {
            IsLobbyOpen = isJoinable;
            UpdateDataIfRequired(kLobbyJoinable, String.Format("{0}", (isJoinable).ToString()));
        }
    }
}
