/*
 * In-memory versions of the game-side services the Steam provider binds, plus the builders that
 * fill them. CreateAttributes must run first: CreateLevels reads the game-mode searches back out
 * of its database, and CreateFeatures keys the player's rating by the same stat ID the ranking
 * info refers to. The facade hands out its own lobby and player objects, so host code can change
 * them directly.
 */
using System.Collections.Generic;
using System.Linq;

using Carbon.Attributes;
using Carbon.Core.Pipeline;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.MatchMaking;
using Carbon.Online.Statistics;
using Carbon.Simulation.Data;

using Game.Common;
using Game.Common.Services;
using Game.Online;

namespace Example
{
    /// <summary>
    /// The game's attribute database, in memory: the records the online services read.
    /// </summary>
    public class HostAttributeDatabase : IAttributeDatabase
    {
        /// <summary>
        /// Public so the builders can fill it; GetAll reads it anew on every call.
        /// </summary>
        public readonly List<object> Records = new List<object>();

        public IEnumerable<T> GetAll<T>(bool includeDerivedTypes)
        {
            // With includeDerivedTypes false only records whose runtime type is exactly T pass,
            // and a null record would throw on GetType. ToList takes a snapshot, so records added
            // later do not appear in an earlier result.
            return Records.Where(r => includeDerivedTypes ? r is T : r.GetType() == typeof(T)).Cast<T>().ToList();
        }
    }

    /// <summary>
    /// A level of the game, as the level metadata lists it.
    /// </summary>
    public class HostLevel : ILevelMetadata
    {
        public Suid ID { get; set; }
    }

    /// <summary>
    /// The game's level metadata: the levels that each game-mode search can be played on.
    /// </summary>
    public class HostLevelMetadataService : ILevelMetadataService
    {
        public readonly Dictionary<Suid, List<ILevelMetadata>> Levels = new Dictionary<Suid, List<ILevelMetadata>>();

        public IEnumerable<ILevelMetadata> ListLevelsByGameModeSearch(Suid gameModeSearchID)
        {
            List<ILevelMetadata> levels;
            // An unknown search ID gives a fresh empty list rather than null; a known one gives
            // the stored list itself.
            return Levels.TryGetValue(gameModeSearchID, out levels) ? levels : new List<ILevelMetadata>();
        }
    }

    /// <summary>
    /// The game's lobby service: holds the party lobby that automatch prepares.
    /// </summary>
    public class HostLobbyService : ILobbyService
    {
        public IAutomatchLobby AutomatchPrepareLobby { get; set; }

        /// <summary>
        /// The game's lobby over a lobby session; the host then calls CreateGroup, a member JoinGroup.
        /// </summary>
        public SteamLegacyLobby CreateLegacyLobby(IOnlineServices services, ILobbySession session)
        {
            // The session must also be an ILobbyBeacon and an IPlayerGroupProxy, or the casts
            // throw, and its Id must be a decimal number that fits in a ulong, or ulong.Parse
            // throws.
            return new SteamLegacyLobby(((ILobbyBeacon)session).HostPlayerID, ulong.Parse(session.Id), (IPlayerGroupProxy)session, services.MatchMakingHost, session, services);
        }
    }

    /// <summary>
    /// The game's player service: the local player's MMR per ranking stat and avatar.
    /// </summary>
    public class HostPlayerService : IPlayerService
    {
        /// <summary>
        /// A list, not a dictionary, so two entries for the same stat are possible; MMRValues hands
        /// out this same list.
        /// </summary>
        public List<KeyValuePair<Suid, int>> MMR = new List<KeyValuePair<Suid, int>>();

        public IEnumerable<KeyValuePair<Suid, int>> MMRValues => MMR;
        public int AvatarIndex { get; set; }
    }

    /// <summary>
    /// The game's feature services that match-making reaches.
    /// </summary>
    public class HostFeatureServiceFacade : IFeatureServiceFacade
    {
        /// <summary>
        /// Concrete types so host code can set the lobby or add MMR entries; the interface
        /// properties return these same objects.
        /// </summary>
        public HostLobbyService Lobby = new HostLobbyService();
        public HostPlayerService Player = new HostPlayerService();

        public ILobbyService LobbyService => Lobby;
        public IPlayerService PlayerService => Player;
    }

    /// <summary>
    /// The game data that the online services read: profile items and the currency matching the
    /// stand-in's item definitions, an always-owned roster item, the statistics, and the
    /// game-mode searches with their rules and levels.
    /// </summary>
    public static class HostGameData
    {
        public static readonly Suid kGold = new Suid(11);
        public static readonly Suid kBanner = new Suid(12);
        public static readonly Suid kEmblem = new Suid(13);
        public static readonly Suid kRosterHero = new Suid(20);
        /// <summary>
        /// Used by a statistic record, by the ranking info's RankingStat and by the player's MMR
        /// entry; the three stay linked only while they share this value.
        /// </summary>
        public static readonly Suid kRatingStat = new Suid(51);
        public static readonly Suid kCanyonLevel = new Suid(61);

        public static HostAttributeDatabase CreateAttributes()
        {
            var db = new HostAttributeDatabase();
            // Made first because the item costs reference this very instance, not its ID.
            var gold = new ProfileCurrencyItemAttributes { ID = kGold, MarketItemID = 1000 };
            db.Records.Add(gold);
            db.Records.Add(Item(kBanner, 1001, gold, 100));
            db.Records.Add(Item(kEmblem, 1002, gold, 250));
            db.Records.Add(new ProfileRosterItemAttributes { ID = kRosterHero, AlwaysOwned = true });

            db.Records.Add(new StatisticAttribute { ID = new Suid(31), ValueType = StatisticValueType.Int, OnlineStatName = "Wins" });
            db.Records.Add(new StatisticAttribute { ID = new Suid(32), ValueType = StatisticValueType.Int, OnlineStatName = "Losses" });
            db.Records.Add(new StatisticAttribute { ID = new Suid(33), ValueType = StatisticValueType.Int, OnlineStatName = "MatchesPlayed" });
            db.Records.Add(new StatisticAttribute { ID = kRatingStat, ValueType = StatisticValueType.Int });
            db.Records.Add(new StatisticAttributesLookup());

            // Two stages in order, the second with ranges ten times wider and a TimeInStage of 60
            // instead of 10.
            var rules = new MatchMakingRulesAttributes
            {
                MinMMR = 0,
                SingleOneWaitSearchTimeSec = 30,
                RankedMatchmakingStages = new[]
                {
                    new MatchmakingStageAttributes { MMRRangePercentBelow = 0.1f, MinRangeBelow = 100, MMRRangePercentAbove = 0.1f, MinRangeAbove = 100, TimeInStage = 10 },
                    new MatchmakingStageAttributes { MMRRangePercentBelow = 1f, MinRangeBelow = 1000, MMRRangePercentAbove = 1f, MinRangeAbove = 1000, TimeInStage = 60 },
                },
            };
            // One ranking instance is shared by all three modes, so changing it changes every
            // mode.
            var ranking = new MatchMakingRankingInfoAttribute { ExpansionRules = rules, RankingStat = new AttributeRef { ReferenceID = kRatingStat } };
            db.Records.Add(Mode(41, "Ranked1V1", 1, ranking));
            db.Records.Add(Mode(42, "Casual1V1", 1, ranking));
            db.Records.Add(Mode(43, "Casual2V2", 2, ranking));
            return db;
        }

        public static HostLevelMetadataService CreateLevels(HostAttributeDatabase db)
        {
            var levels = new HostLevelMetadataService();
            // Each mode gets its own one-entry list holding the same level ID.
            foreach (var mode in db.GetAll<GameModeSearchAttribute>(false))
                levels.Levels[mode.ID] = new List<ILevelMetadata> { new HostLevel { ID = kCanyonLevel } };
            return levels;
        }

        public static HostFeatureServiceFacade CreateFeatures(int rating)
        {
            var features = new HostFeatureServiceFacade();
            features.Player.MMR.Add(new KeyValuePair<Suid, int>(kRatingStat, rating));
            return features;
        }

        /// <summary>
        /// One purchase transaction with one cost in the given currency: 100 for the banner, 250
        /// for the emblem.
        /// </summary>
        private static ProfileItemAttributes Item(Suid id, int marketItemID, ProfileCurrencyItemAttributes currency, int cost)
        {
            var transaction = new PurchaseTransaction();
            transaction.Costs.Add(new TransactionCost { Currency = new AttributeReference { ReferenceObject = currency }, Value = cost });
            var item = new ProfileItemAttributes { ID = id, MarketItemID = marketItemID };
            item.PurchaseTransactions.Add(transaction);
            return item;
        }

        /// <summary>
        /// Every mode has two teams; the game mode ID repeats the team size, so teamSize 2 gives
        /// "2V2" and both one-player modes share "1V1".
        /// </summary>
        private static GameModeSearchAttribute Mode(ulong id, string name, int teamSize, MatchMakingRankingInfoAttribute ranking)
        {
            return new GameModeSearchAttribute
            {
                ID = new Suid(id),
                GameModeSearchID = name,
                TeamSize = teamSize,
                TeamCount = 2,
                RankingInfo = ranking,
                GameModeDefinition = new GameModeDefinitionAttribute { GameModeID = teamSize + "V" + teamSize },
            };
        }
    }
}
