/*
 * Keeps a client-side cache of the automatch prepare lobby's Steam data. The cache holds
 * lobby-wide key/value pairs, per-member key/value pairs, and a PlayerLoadoutCollection of team
 * slots. Reads return a cached non-empty value unless forced; otherwise they ask Steam, put the
 * default in place of an empty reply, and cache that result. Writes go to Steam first and then to
 * the cache, and are skipped when the cached value already matches. Initialize must run before any
 * Steam call because it supplies LobbySteamID and LocalPlayerID. The local player publishes its
 * own slot, ready flag and highest MMR as member data, and UpdatePlayerInfo pulls teammates' slots
 * back into the collection by SlotID.
 */
namespace Systems.Online.Steam.MatchMaking
{
    using Carbon.Attributes;
    using Carbon.Network;
    using Carbon.Simulation.Data;
    using Game.Common;
    using Game.Common.Legacy;
    using Game.Common.Services;
    using Steamworks;
    using System.Collections.Generic;
    using UnityEngine;
    
    /// <summary>
    /// 自动匹配模式下用于保存队友信息的类
    /// </summary>
    internal class SteamAutomatchSharedData : ISharedAutomatchData
    {
        /// <summary>
        /// Compared with LocalPlayerID by IsLocalPlayerHost; replaced by OnLobbyHostMigrated, which
        /// changes who may set the search mode and who refreshes it from Steam.
        /// </summary>
        public NetworkPlayerID HostPlayerID { get; private set; }

        public NetworkPlayerID LocalPlayerID { get; private set; }

        /// <summary>
        /// Same 64-bit value as LobbySteamID, kept as a raw ulong.
        /// </summary>
        public ulong LobbyID { get; private set; }

        public CSteamID LobbySteamID { get; private set; }

        //玩家平飞状态集合
        public PlayerLoadoutCollection PlayerLoadoutCollection { get { return mPlayerLoadoutCollection; } }

        /// <summary>
        /// Slots sit at the index equal to their SlotID; vacated positions are replaced with
        /// EmptyPlayerLoadout rather than removed. OnDestroy sets this to null, so
        /// PlayerLoadoutCollection returns null afterwards.
        /// </summary>
        private PlayerLoadoutCollection mPlayerLoadoutCollection = new PlayerLoadoutCollection();


        /// <summary>
        /// Held by the metadata read and write methods around both dictionaries; the loadout
        /// collection is not guarded by it.
        /// </summary>
        protected readonly object mLockObject = new object();

        /// <summary>
        /// 当前选择搜寻的模式
        /// </summary>
        public string SearchMode
        {
            get
            {
                // An empty cached value is not trusted, so until a mode is stored each read asks
                // Steam and returns an empty string if nothing is set.
                return GetLobbyMetaData(kAutomatchMode, kSearchModesDefualt);
            }

            set
            {
                //非房主不新增房主的搜寻模式，避免和房主不一致
                if (!IsLocalPlayerHost())
                {
                    // Ignored on non-host clients; they only read the host's value.
                    return;
                }

                //如果本地玩家已经准备好，就不能再设置搜寻模式
                if (IsPlayerReady(LocalPlayerID))
                {
                    // Once the host has marked itself ready, assignments are ignored until it is
                    // unready again.
                    return;
                }

                if (!GetLobbyMetaData(kAutomatchMode, kSearchModesDefualt).Equals(value))
                {
                    SetLobbyMetaData(kAutomatchMode, value);
                }
            }
        }

        /// <summary>
        /// Prefix applied to the search-mode lobby key; the member-data keys below carry none.
        /// </summary>
        protected const string kSystemKVPrefix = "__sys__";
        public const string kAutomatchMode = kSystemKVPrefix + "automatchSerachMode";
        public const string kPlayerLoadoutSlot = "playerloadoutslot";
        public const string kPlayerReadyKey = "playerready";
        const string kBoolDefualt = "false";
        const string kSearchModesDefualt = "";

        //本地队伍相关信息容器，方便测试才用了显式构造，KV通过LobbyMetaData获取
        private readonly Dictionary<string, string> mLobbyMetadata = new Dictionary<string, string>();

        //存储每个玩家的数据信息，即KV\value
        private readonly Dictionary<NetworkPlayerID, Dictionary<string, string>> mPerPlayerMetaData = new Dictionary<NetworkPlayerID, Dictionary<string, string>>(4 * 3);

        /// <summary>
        /// Set by Initialize and read for the avatar index and the MMR values; cleared by
        /// OnDestroy.
        /// </summary>
        private IPlayerService mPlayerService;

        /// <summary>
        /// 初始化预备Lobby的共享数据
        /// </summary>
        public void Initialize(Carbon.Online.MatchMaking.ILobbyBeacon beacon, IPlayerService playerService)
        {
            SteamLobbyBeacon steamLobbyBeacon = beacon as SteamLobbyBeacon;
            // The beacon must be a SteamLobbyBeacon; for any other type the as-cast yields null
            // and this line throws.
            LobbyID = steamLobbyBeacon.SteamId.m_SteamID;
            LobbySteamID = steamLobbyBeacon.SteamId;
            // The local identity is the signed-in Steam user, so IsLocalPlayerHost compares Steam
            // IDs.
            LocalPlayerID = new NetworkPlayerID(SteamUser.GetSteamID().m_SteamID);
            HostPlayerID = steamLobbyBeacon.HostPlayerID;
            mPlayerService = playerService;
        }

        public void OnDestroy()
        {
            mPlayerLoadoutCollection.LoadoutSlots.Clear();
            mPlayerLoadoutCollection = null;
            mPlayerService = null;
            mLobbyMetadata.Clear();
            mPerPlayerMetaData.Clear();
        }

        /// <summary>
        /// 设置自己准备与否
        /// </summary>
        public void SetLocalPlayerReady(bool isReady)
        {
            SetPlayerReady(LocalPlayerID, isReady);
        }

        /// <summary>
        /// 设置当前客户端本地玩家数据
        /// </summary>
        public void SetLocalPlayerMetaData(string key, string value)
        {
            // Writes go to Steam's member data for this client only, and the local cache takes
            // the written value, so an unchanged value is not written again.
            lock (mLockObject)
            {
                // IsContainPlayerMetaData treats an empty cached string as absent, so an empty
                // value is always sent to Steam again.
                if (IsContainPlayerMetaData(LocalPlayerID, key) && mPerPlayerMetaData[LocalPlayerID][key].Equals(value))
                {
                    return;
                }

                // Steam member data belongs to the calling client, so this only ever writes the
                // local member's value.
                SteamMatchmaking.SetLobbyMemberData(LobbySteamID, key, value);
                UpdatePlayerMetaData(LocalPlayerID, key, value);
            }
        }

        /// <summary>
        /// 设置匹配预备房间的MetaData，只有房主才可以修改
        /// </summary>
        public void SetLobbyMetaData(string key, string value)
        {
            lock (mLockObject)
            {
                // The first write of a key is always sent, even if Steam already holds that value;
                // later writes go out only when the value differs from the cache.
                if (!mLobbyMetadata.ContainsKey(key))
                {
                    mLobbyMetadata.Add(key, value);
                    SteamMatchmaking.SetLobbyData(LobbySteamID, key, value);
                    return;
                }

                if (!mLobbyMetadata[key].Equals(value))
                {
                    SteamMatchmaking.SetLobbyData(LobbySteamID, key, value);
                    mLobbyMetadata[key] = value;
                }
            }
        }

        public string GetPlayerMetaData(NetworkPlayerID memberID, string key, string defaultValue)
        {
            return GetPlayerMetaData(memberID, key, defaultValue, false);
        }

        /// <summary>
        /// 获取某个玩家的信息
        /// </summary>
        public string GetPlayerMetaData(NetworkPlayerID memberID, string key, string defaultValue, bool isForceFromServer)
        {
            string memberData;

            lock (mLockObject)
            {
                //存储了，并且不强制从server端获取则直接从本地获取
                if (!isForceFromServer && IsContainPlayerMetaData(memberID, key))
                {
                    return mPerPlayerMetaData[memberID][key];
                }

                // Steam is asked for the member's value, keyed by their Steam ID.
                memberData = SteamMatchmaking.GetLobbyMemberData(LobbySteamID, new CSteamID(memberID.ID), key);
                // Null or empty replies become defaultValue, and that value is cached below. For
                // example, IsPlayerReady on a member who never set the key caches "false". Later
                // non-forced reads then return "false" without asking Steam, until a forced read
                // or a local write replaces it.
                memberData = string.IsNullOrEmpty(memberData) ? defaultValue : memberData;

                //更新本地记录
                UpdatePlayerMetaData(memberID, key, memberData);
            }

            return memberData;
        }

        public string GetLobbyMetaData(string key, string defaultValue)
        {
            return GetLobbyMetaData(key, defaultValue, false);
        }

        /// <summary>
        /// 获取Lobby的数据
        /// </summary>
        /// <param name="isForceFromServer">是否强制从服务器获取</param>
        public string GetLobbyMetaData(string key, string defaultValue, bool isForceFromServer)
        {
            string data;

            lock (mLockObject)
            {
                // Unlike member reads, an empty cached lobby value also falls through to Steam.
                if (!isForceFromServer && mLobbyMetadata.ContainsKey(key) && !string.IsNullOrEmpty(mLobbyMetadata[key]))
                {
                    return mLobbyMetadata[key];
                }
                
                data = SteamMatchmaking.GetLobbyData(LobbySteamID, key);
                // Default substitution and caching work as in GetPlayerMetaData; an empty default
                // stays empty and so is fetched again on the next read.
                data = string.IsNullOrEmpty(data) ? defaultValue : data;

                if (!mLobbyMetadata.ContainsKey(key))
                {
                    mLobbyMetadata.Add(key, data);
                }
                else
                {
                    mLobbyMetadata[key] = data;
                }
            }

            return data;
        }

        /// <summary>
        /// 从Loadout容器中获取玩家的PlayerloadoutSlot
        /// </summary>
        public PlayerLoadoutSlot GetPlayerLoadoutSlot(NetworkPlayerID memberID)
        {
            // Looks only at the local collection, with no Steam call.
            int slotIndex = mPlayerLoadoutCollection.FindPlayerLoadoutSlotIndex(memberID);
            if (slotIndex != -1)
            {
                return mPlayerLoadoutCollection.LoadoutSlots[slotIndex];
            }

            // Players without a slot get the shared default slot.
            return PlayerLoadoutSlot.kDefaultPlayerLoadout;
        }

        /// <summary>
        /// 从服务器获取玩家在房间的slot信息
        /// </summary>
        public PlayerLoadoutSlot GetPlayerLoadoutSlotFromNetwork(NetworkPlayerID memberID, bool isForceFromServer)
        {
            // An empty string is the default for a missing entry, and kDefaultPlayerLoadout is
            // passed as the parse fallback.
            var data = GetPlayerMetaData(memberID, kPlayerLoadoutSlot, string.Empty, isForceFromServer);
            return PlayerGroupMetaDataParseUtils.ParseDataStructFromString(data, PlayerLoadoutSlot.kDefaultPlayerLoadout);
        }

        public PlayerLoadoutSlot GetPlayerLoadoutSlotFromNetwork(NetworkPlayerID memberID)
        {
            return GetPlayerLoadoutSlotFromNetwork(memberID, false);
        }

        /// <summary>
        /// 设置玩家准备与否
        /// </summary>
        public void SetPlayerReady(NetworkPlayerID memberID, bool IsReady)
        {
            // The ready flag is always written to the local client's member data, whatever
            // memberID is; memberID only selects the slot refreshed next.
            SetLocalPlayerMetaData(kPlayerReadyKey, IsReady.ToString());

            // Runs after the write, so IsPlayerReady reads the new value back from the cache.
            UpdatePlayerLoadoutSlot(memberID);
        }

        private void UpdatePlayerLoadoutSlot(NetworkPlayerID playerID)
        {
            //更新Loadout中该玩家状态
            int index = mPlayerLoadoutCollection.FindPlayerLoadoutSlotIndex(playerID);

            if (index == -1)
            {
                // Players with no slot are ignored.
                return;
            }

            if (mPlayerLoadoutCollection.LoadoutSlots.Count > index)
            {
                var loadoutSlot = mPlayerLoadoutCollection.LoadoutSlots[index];
                loadoutSlot.NetworkPlayerID = playerID;
                loadoutSlot.Ready = IsPlayerReady(playerID);
                // The updated slot is stored back at its index. It is then published as the local
                // player's slot data and also stored at the local player's index.
                mPlayerLoadoutCollection.LoadoutSlots[index] = loadoutSlot;

                //也要把本地的信息共享出去
                SetLocalPlayerPlayerLoadoutSlot(loadoutSlot);
            }
        }

        /// <summary>
        /// 玩家是否准备
        /// </summary>
        public bool IsPlayerReady(NetworkPlayerID memberID)
        {
            // kBoolDefualt is used for a missing value and false is the parse fallback.
            return PlayerGroupMetaDataParseUtils.ParseBoolFromString(GetPlayerMetaData(memberID, kPlayerReadyKey, kBoolDefualt), false);
        }


        /// <summary>
        /// 本地Player是否是Lobby的HOST
        /// </summary>
        public bool IsLocalPlayerHost()
        {
            return HostPlayerID.Equals(LocalPlayerID);
        }

        /// <summary>
        /// 玩家准备时共享自己的选择的队伍信息
        /// </summary>
        public void SetLocalPlayerPlayerLoadoutSlot(PlayerLoadoutSlot playerLoadoutSlot)
        {
            // Serialised for Steam member data; teammates read it back through
            // GetPlayerLoadoutSlotFromNetwork.
            var playerNetData = PlayerGroupMetaDataParseUtils.ConvertDataStructToString(playerLoadoutSlot);
            SetLocalPlayerMetaData(kPlayerLoadoutSlot, playerNetData);

            //也更新本地的loadout信息
            int index = mPlayerLoadoutCollection.FindPlayerLoadoutSlotIndex(LocalPlayerID);
            // Requires the local player to hold a slot already, which OnLocalPlayerJoin creates.
            mPlayerLoadoutCollection.LoadoutSlots[index] = playerLoadoutSlot;
        }

        /// <summary>
        /// 当前搜寻模式是否选中
        /// </summary>
        public bool IsSearchModeSelected(string searchMode)
        {
            return SearchMode.Equals(searchMode);
        }

        /// <summary>
        /// 根据玩家显示名获取其共享的最高MMR
        /// </summary>
        public string GetPlayerHighestMMRByNameBase(string name)
        {
            // Only members with a cache entry are searched, and the first whose display name
            // matches wins.
            foreach (NetworkPlayerID playerID in mPerPlayerMetaData.Keys)
            {
                if (playerID.GetDisplayName().Equals(name))
                {
                    // 1500 is the fallback here and when no name matches, the same value
                    // GetLocalHighestMMR returns without stats.
                    return GetPlayerMetaData(playerID, "highestMMR", 1500.ToString());
                }
            }

            return 1500.ToString();
        }

        /// <summary>
        /// 来自Steam Lobby的最新数据，需要接受大厅成员参与的消息 or 调用一次
        /// </summary>
        public void UpdateLobbyMetaData()
        {
            if (IsLocalPlayerHost())
            {
                return;
            }

            // Non-hosts force a fresh read of the search mode so their cache follows the host; the
            // host's cache already holds what it wrote.
            GetLobbyMetaData(kAutomatchMode, kSearchModesDefualt, true);
        }

        /// <summary>
        /// 更新当前客户端维持的本地玩家基类信息
        /// </summary>
        public void UpdatePlayerInfo(NetworkPlayerID memberID)
        {
            //获取该玩家的更新后数据 || 本地玩家信息走接口更新
            if (memberID.Equals(LocalPlayerID))
            {
                // The local player's slot is kept through SetLocalPlayerPlayerLoadoutSlot, not
                // read back from Steam.
                return;
            }

            // Forced read, since the cache may hold an older slot for this member.
            var newSlotData = GetPlayerLoadoutSlotFromNetwork(memberID, true);
            // Slot IDs outside [0, member limit) are dropped; with a limit of 4, SlotID -1 or 4 is
            // ignored.
            if (newSlotData.SlotID < 0 || newSlotData.SlotID >= SteamMatchmaking.GetLobbyMemberLimit(LobbySteamID))
            {
                return;
            }

            //修正一下LoadoutCollection的大小，确保存储的SlotData的有效位置
            PlayerLoadoutSlot oldLoadoutSlot = mPlayerLoadoutCollection.GetPlayerLoadoutSlot(newSlotData.SlotID);

            // When the target position is unoccupied and the incoming slot names a real player,
            // the list is padded with default copies up to SlotID. For example, Count 1 and SlotID
            // 3 appends indices 1, 2 and 3.
            if (oldLoadoutSlot.NetworkPlayerID.Equals(NetworkPlayerID.kInvalidID) && !newSlotData.NetworkPlayerID.Equals(NetworkPlayerID.kInvalidID))
            {
                for (int i = mPlayerLoadoutCollection.LoadoutSlots.Count; i <= newSlotData.SlotID; i++)
                {
                    mPlayerLoadoutCollection.LoadoutSlots.Add(PlayerLoadoutSlot.kDefaultPlayerLoadout.Copy());
                }
            }

            // Without padding, for example for an incoming slot carrying kInvalidID, a SlotID past
            // the end of the list is skipped.
            if (newSlotData.SlotID >= mPlayerLoadoutCollection.LoadoutSlots.Count)
            {
                return;
            }

            mPlayerLoadoutCollection.LoadoutSlots[newSlotData.SlotID] = newSlotData;
        }

        /// <summary>
        /// 从shared中拷贝到当前客户端的shared中
        /// </summary>
        public void CopyFromSharedData(SteamAutomatchSharedData sharedData)
        {
            // Only loadout slots are copied, each through Copy; the metadata caches and IDs stay
            // as they are.
            mPlayerLoadoutCollection.LoadoutSlots = new List<PlayerLoadoutSlot>();

            foreach (PlayerLoadoutSlot item in sharedData.PlayerLoadoutCollection.LoadoutSlots)
            {
                mPlayerLoadoutCollection.LoadoutSlots.Add(item.Copy());
            }
        }

        /// <summary>
        /// 当前客户端玩家是否在相应房间的队伍中
        /// </summary>
        public bool IsInPrepareLobby(NetworkPlayerID PlayerID)
        {
            return !(mPlayerLoadoutCollection.FindPlayerLoadoutSlotIndex(PlayerID) == -1);
        }

        public bool IsAllPlayerReady()
        {
            // Only human slots are checked, and slots holding kInvalidID don't block. A collection
            // with no occupied human slot therefore counts as all ready.
            var playerIDs = mPlayerLoadoutCollection.GetSlotIDs(PlayerType.PlayerHuman);

            foreach (int ID in playerIDs)
            {
                var slotData = mPlayerLoadoutCollection.GetPlayerLoadoutSlot(ID);

                if (!slotData.NetworkPlayerID.Equals(NetworkPlayerID.kInvalidID) &&
                    !slotData.Ready)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Empty strings count as missing, so cache reads fall through to Steam and empty values
        /// are always rewritten.
        /// </summary>
        private bool IsContainPlayerMetaData(NetworkPlayerID playerID, string key)
        {
            return mPerPlayerMetaData.ContainsKey(playerID) &&
                    mPerPlayerMetaData[playerID] != null && 
                    mPerPlayerMetaData[playerID].ContainsKey(key) &&
                    !string.IsNullOrEmpty(mPerPlayerMetaData[playerID][key]);
        }

        /// <summary>
        /// Takes no lock itself; the metadata methods call it inside mLockObject. Creates the
        /// member's dictionary on first use.
        /// </summary>
        private void UpdatePlayerMetaData(NetworkPlayerID memberID, string key, string value)
        {
            if (!mPerPlayerMetaData.ContainsKey(memberID))
            {
                mPerPlayerMetaData.Add(memberID, new Dictionary<string, string>());
            }

            if (!mPerPlayerMetaData[memberID].ContainsKey(key))
            {
                mPerPlayerMetaData[memberID].Add(key, value);
            }
            else
            {
                mPerPlayerMetaData[memberID][key] = value;
            }
        }

        /// <summary>
        /// 本地队伍内玩家最高MMR
        /// </summary>
        private int GetLocalHighestMMR()
        {
            //通过最高MMR进行匹配
            int highestMMR = -1;

            // -1 marks "no stats" and yields 1500 below; for stats {1200, 1800} the result is
            // 1800.
            foreach (KeyValuePair<Suid, int> MMRValue in mPlayerService.MMRValues)
            {
                highestMMR = Mathf.Max(MMRValue.Value, highestMMR);
            }
            
            if(highestMMR == -1)
            {
                return 1500;
            }

            return highestMMR;
        }

        /// <summary>
        /// 玩家进入匹配预备房间，在本地创建相应内容
        /// </summary>
        public void OnLocalPlayerJoin(NetworkPlayerID playerID)
        {
            // Only the local player's own join builds a slot here.
            if (playerID != LocalPlayerID)
            {
                return;
            }

            //获取最小的可用的slotID，与lobby一样
            int slotID = mPlayerLoadoutCollection.FindFreeSlotIndex();
            var playerLoadoutSlot = PlayerLoadoutSlot.kDefaultPlayerLoadout;
            // When the free index equals Count, an entry is appended first so the write at slotID
            // below stays in range.
            if (slotID == mPlayerLoadoutCollection.LoadoutSlots.Count)
            {
                mPlayerLoadoutCollection.LoadoutSlots.Add(playerLoadoutSlot);
            }

            playerLoadoutSlot.SlotID = slotID;
            playerLoadoutSlot.Name = playerID.GetDisplayName();
            playerLoadoutSlot.NetworkPlayerID = playerID;
            playerLoadoutSlot.Ready = false;
            playerLoadoutSlot.SelectedAvatar = mPlayerService == null ? 0 : mPlayerService.AvatarIndex;

            // Stored before SetLocalPlayerPlayerLoadoutSlot, which looks up the local player's
            // index.
            mPlayerLoadoutCollection.LoadoutSlots[playerLoadoutSlot.SlotID] = playerLoadoutSlot;

            OnTeamPlayerJoin(playerID);
            // Publishes the slot first and then the MMR, so teammates can read both from member
            // data.
            SetLocalPlayerPlayerLoadoutSlot(playerLoadoutSlot);

            //共享自己的MMR
            SetLocalPlayerMetaData("highestMMR", GetLocalHighestMMR().ToString());
        }

        /// <summary>
        /// 自动匹配房间里的队友进入房间 
        /// </summary>
        public void OnTeamPlayerJoin(NetworkPlayerID playerID)
        {
            //玩家进入队伍则要会创建playerID索引的data集合
            if (!mPerPlayerMetaData.ContainsKey(playerID))
            {
                // Creates the cache entry that GetPlayerHighestMMRByNameBase iterates.
                mPerPlayerMetaData.Add(playerID, new Dictionary<string, string>());
            }
        }

        /// <summary>
        /// 向本地数据中维护玩家离开房间
        /// </summary>
        public void OnTeamPlayerLeft(NetworkPlayerID memberID)
        {
            //清除该玩家的所有数据
            if (mPerPlayerMetaData.ContainsKey(memberID))
            {
                // With the cache gone, a later read for this member asks Steam again.
                mPerPlayerMetaData.Remove(memberID);
            }

            int index = mPlayerLoadoutCollection.FindPlayerLoadoutSlotIndex(memberID);

            if (index != -1)
            {
                // The slot is emptied in place rather than removed, so later slots keep indices
                // equal to their SlotID.
                mPlayerLoadoutCollection.LoadoutSlots[index] = PlayerLoadoutSlot.EmptyPlayerLoadout(index);
            }
        }

        public void OnLobbyHostMigrated(NetworkPlayerID newHostID)
        {
            // Only the host ID changes; the cached data and slots stay.
            HostPlayerID = newHostID;
        }
    }
}
