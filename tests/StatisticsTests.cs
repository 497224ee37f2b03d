/*
 * Checks stats, leaderboards and achievements through the host's provider against a SteamStandIn
 * world that Start rebuilds. That world has four users, four int stats, one achievement and the
 * Europe_1V1 board. Run executes a request and pumps the host until it completes, failing the test
 * after five seconds. Stats and Rows flatten results into a dictionary keyed by ID and a
 * rank:name:value string for the asserts. Update is a minimal integer statistic for sending
 * changes, and an ID prefixed lb: sends its value to a leaderboard instead of a stat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Carbon.Online;
using Carbon.Online.Statistics;

using Example;

using Steamworks;

using Xunit;

namespace Tests
{
    /// <summary>
    /// Stats, leaderboards and achievements through SteamServiceProvider on the Steam stand-in.
    /// </summary>
    public class StatisticsTests
    {
        /// <summary>
        /// Minimal integer statistic passed as input to UpdatePlayerStats; its ValueType is fixed
        /// to Int.
        /// </summary>
        private sealed class Update : IIntegerStatistic
        {
            public string Id { get; set; }
            public StatisticUsageType Usage { get; set; }
            public int Value { get; set; }
            public StatisticValueType ValueType { get { return StatisticValueType.Int; } }
        }

        /// <summary>
        /// Set on each Start, so tests can name the two users who are not Ada's friends.
        /// </summary>
        private static CSteamID sCarol;
        private static CSteamID sDan;

        /// <summary>
        /// Ada (GB, the local user) and her friend Grace, two strangers, the example's stats and
        /// Europe_1V1 ranked Grace 1350, Carol 1300, Ada 1200, Dan 1000.
        /// </summary>
        private static Host Start(string country = "GB", string undefinedStat = null)
        {
            // Start resets everything itself and rebuilds TestWorld's Ada and Grace, so that Ada's
            // country can vary.
            SteamStandIn.Reset();
            TestWorld.Ada = SteamStandIn.AddUser(76561198000000001, "Ada", country);
            TestWorld.Grace = SteamStandIn.AddUser(76561198000000002, "Grace", "US");
            SteamStandIn.MakeFriends(TestWorld.Ada, TestWorld.Grace);
            sCarol = SteamStandIn.AddUser(76561198000000003, "Carol", "FR");
            sDan = SteamStandIn.AddUser(76561198000000004, "Dan", "DE");
            // undefinedStat leaves one stat undefined in Steam, so a test can check that reading
            // continues past it.
            foreach (var stat in new[] { "Wins", "Losses", "MatchesPlayed", "51" }.Where(s => s != undefinedStat))
                SteamStandIn.AddStat(stat);
            SteamStandIn.SetUserStat(TestWorld.Ada, "Wins", 7);
            SteamStandIn.SetUserStat(TestWorld.Ada, "51", 1500);
            SteamStandIn.AddAchievement("FIRST_WIN");
            SteamStandIn.AddLeaderboard("Europe_1V1");
            // Grace and Ada carry detail values (12, 3 and 10, 4); Carol and Dan have none.
            SteamStandIn.SetLeaderboardScore("Europe_1V1", TestWorld.Grace, 1350, 12, 3);
            SteamStandIn.SetLeaderboardScore("Europe_1V1", sCarol, 1300);
            SteamStandIn.SetLeaderboardScore("Europe_1V1", TestWorld.Ada, 1200, 10, 4);
            SteamStandIn.SetLeaderboardScore("Europe_1V1", sDan, 1000);
            return new Host();
        }

        private static T Run<T>(Host host, T request) where T : IRequest
        {
            request.Execute();
            Assert.True(host.PumpUntil(() => request.IsComplete(), 5));
            return request;
        }

        private static Dictionary<string, IIntegerStatistic> Stats(IPlayerStatistics stats)
        {
            // The cast assumes every statistic is an integer; ToDictionary throws if an ID
            // repeats.
            return stats.Statistics.Cast<IIntegerStatistic>().ToDictionary(s => s.Id);
        }

        private static string Rows(IPlayerLeaderboard board)
        {
            // Each row reads rank:name:value, for example 1:Grace:1350, with rows separated by
            // spaces.
            return string.Join(" ", board.Players.Select(p => $"{p.Rank}:{p.Player.DisplayName}:{((IIntegerStatistic)p.Stat).Value}"));
        }

        [Fact]
        public void RetrieveReadsEveryIntStatOnBothPaths()
        {
            var host = Start();
            var statistics = host.Provider.Statistics;
            var events = new List<IEnumerable<IStatistic>>();
            statistics.OnPlayerStatisticsUpdated += s => events.Add(s);

            // Not cached yet: RequestCurrentStats, then UserStatsReceived_t.
            var first = Run(host, statistics.RetrievePlayerStats());
            Assert.Equal(RequestStatus.Success, first.Status);
            var stats = Stats(first.Result);
            // Ordinal sorting puts 51 before the lettered names.
            Assert.Equal(new[] { "51", "Losses", "MatchesPlayed", "Wins" }, stats.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal((7, StatisticUsageType.App), (stats["Wins"].Value, stats["Wins"].Usage));
            // Stat 51 has Global usage, while the named stats have App usage.
            Assert.Equal((1500, StatisticUsageType.Global), (stats["51"].Value, stats["51"].Usage));
            Assert.True(host.PumpUntil(() => events.Count == 1, 2));

            // Cached now: read at once.
            SteamStandIn.SetUserStat(TestWorld.Ada, "Losses", 2);
            var second = Run(host, statistics.RetrievePlayerStats());
            // The second read shows Steam's new value of 2 without another network round trip.
            Assert.Equal(2, Stats(second.Result)["Losses"].Value);
            host.Provider.Shutdown();
        }

        [Fact]
        public void RetrieveFailsWithTheRequestAndReadsPastAnUndefinedStat()
        {
            var host = Start(undefinedStat: "Losses");
            var statistics = host.Provider.Statistics;

            // The fail flag makes the request end in Error. Once it is cleared, the undefined
            // Losses reads as 0 without stopping the other stats.
            SteamStandIn.SetStatsRequestFail(true);
            Assert.Equal(RequestStatus.Error, Run(host, statistics.RetrievePlayerStats()).Status);
            SteamStandIn.SetStatsRequestFail(false);
            var stats = Stats(Run(host, statistics.RetrievePlayerStats()).Result);
            Assert.Equal((7, 0, 1500), (stats["Wins"].Value, stats["Losses"].Value, stats["51"].Value));
            host.Provider.Shutdown();
        }

        [Fact]
        public void UpdateSumsAddsAppWritesGlobalAndSplitsLeaderboards()
        {
            var host = Start();
            var statistics = host.Provider.Statistics;
            Run(host, statistics.RetrievePlayerStats());
            var events = 0;
            statistics.OnPlayerStatisticsUpdated += s => events++;

            // Repeated IDs are summed first. For Wins, 1 + 2 = 3 is added to 7, giving 10. For 51,
            // 25 + 5 = 30 is written over 1500. Europe_1V1 gets 1250 + 90 = 1340 as Ada's score,
            // and the missing board does not make the request fail.
            var update = Run(host, statistics.UpdatePlayerStats(new[]
            {
                new Update { Id = "Wins", Usage = StatisticUsageType.App, Value = 1 },
                new Update { Id = "Wins", Usage = StatisticUsageType.App, Value = 2 },
                new Update { Id = "51", Usage = StatisticUsageType.Global, Value = 25 },
                new Update { Id = "51", Usage = StatisticUsageType.Global, Value = 5 },
                new Update { Id = "lb:Europe_1V1", Usage = StatisticUsageType.App, Value = 1250 },
                new Update { Id = "lb:Europe_1V1", Usage = StatisticUsageType.App, Value = 90 },
                new Update { Id = "lb:Missing_Board", Usage = StatisticUsageType.App, Value = 1 },
            }));
            Assert.Equal(RequestStatus.Success, update.Status);
            // StoreStats -> UserStatsStored_t -> the cached stats reload -> the event.
            Assert.True(host.PumpUntil(() => events == 1, 2));

            var after = Stats(Run(host, statistics.RetrievePlayerStats()).Result);
            Assert.Equal(10, after["Wins"].Value);
            Assert.Equal(30, after["51"].Value);
            // Leaderboard values never become stored stats.
            Assert.DoesNotContain("lb:Europe_1V1", after.Keys);
            var board = Run(host, statistics.GetPlayerLeaderboard("Europe_1V1", 1, 2, false)).Result;
            // At 1340, Ada moves up to second, above Carol's 1300.
            Assert.Equal("1:Grace:1350 2:Ada:1340", Rows(board));
            host.Provider.Shutdown();
        }

        [Fact]
        public void GetLeaderboardPagesFriendsAroundUserAndMissingBoard()
        {
            var host = Start();
            var statistics = host.Provider.Statistics;
            IPlayerLeaderboard received = null;
            statistics.OnPlayerLeaderboardReceived += b => received = b;

            // Starting at rank 1 and taking two entries gives the top two.
            var top = Run(host, statistics.GetPlayerLeaderboard("Europe_1V1", 1, 2, false)).Result;
            Assert.Equal("1:Grace:1350 2:Carol:1300", Rows(top));
            // The event hands out the same object as the request result.
            Assert.Same(top, received);
            Assert.Equal(LeaderboardType.Global, top.DataType);

            // A page past the first ranks gives those ranks; "steam:" is trimmed; Ada's row is the
            // local one (the only row of the page with details 10, 4).
            var page = Run(host, statistics.GetPlayerLeaderboard("steam:Europe_1V1", 3, 2, false)).Result;
            Assert.Equal("3:Ada:1200 4:Dan:1000", Rows(page));
            // The details come from the local user's row in the page.
            Assert.Equal(new[] { 10, 4 }, statistics.GetPlayerLeaderboardDetails(page));

            var friends = Run(host, statistics.GetPlayerLeaderboard("Europe_1V1", 1, 10, true)).Result;
            // Friends only: Grace and Ada keep their global ranks of 1 and 3.
            Assert.Equal("1:Grace:1350 3:Ada:1200", Rows(friends));
            Assert.Equal(LeaderboardType.Friends, friends.DataType);

            // Around the user: the user and the next entries; friends-only wins over it.
            var around = Run(host, statistics.GetPlayerLeaderboardAround("me", "Europe_1V1", 1, false)).Result;
            // A range of 1 gives Ada's own row and the one after it.
            Assert.Equal("3:Ada:1200 4:Dan:1000", Rows(around));
            Assert.Equal(LeaderboardType.Local, around.DataType);
            var aroundFriends = Run(host, statistics.GetPlayerLeaderboardAround("me", "Europe_1V1", 1, true)).Result;
            Assert.Equal("1:Grace:1350 3:Ada:1200", Rows(aroundFriends));

            // Reading an unknown board ends in Error.
            Assert.Equal(RequestStatus.Error, Run(host, statistics.GetPlayerLeaderboard("Asia_1V1", 1, 10, false)).Status);
            host.Provider.Shutdown();
        }

        [Fact]
        public void UploadReplacesTheEntryWithItsDetails()
        {
            var host = Start();
            var statistics = host.Provider.Statistics;

            // The steam: prefix is trimmed. 900 replaces Ada's 1200 even though it is lower, so
            // she drops to fourth.
            var upload = Run(host, statistics.UpdatePlayerLeaderboard("steam:Europe_1V1", 900, new[] { 1, 2, 3 }));
            Assert.Equal(RequestStatus.Success, upload.Status);
            var board = Run(host, statistics.GetPlayerLeaderboard("Europe_1V1", 1, 10, false)).Result;
            Assert.Equal("1:Grace:1350 2:Carol:1300 3:Dan:1000 4:Ada:900", Rows(board));
            Assert.Equal(new[] { 1, 2, 3 }, statistics.GetPlayerLeaderboardDetails(board));

            // Uploading to an unknown board still reports Success, but reading that board gives
            // Error.
            Assert.Equal(RequestStatus.Success, Run(host, statistics.UpdatePlayerLeaderboard("Asia_1V1", 5, new int[0])).Status);
            Assert.Equal(RequestStatus.Error, Run(host, statistics.GetPlayerLeaderboard("Asia_1V1", 1, 10, false)).Status);
            host.Provider.Shutdown();
        }

        [Fact]
        public void SetAchievementStoresItAndRefreshesStats()
        {
            var host = Start();
            var statistics = host.Provider.Statistics;
            Run(host, statistics.RetrievePlayerStats());
            var events = 0;
            statistics.OnPlayerStatisticsUpdated += s => events++;

            Assert.Equal(RequestStatus.Success, Run(host, statistics.SetAchievement("FIRST_WIN")).Status);
            Assert.True(SteamStandIn.HasAchievement(TestWorld.Ada, "FIRST_WIN"));
            // Storing the achievement also triggers one stats-updated event.
            Assert.True(host.PumpUntil(() => events == 1, 2));
            host.Provider.Shutdown();
        }

        [Theory]
        [InlineData("GB", RankMatchRegion.Europe)]
        [InlineData("ZZ", RankMatchRegion.China)]
        public void RegionFollowsTheCountryElseChina(string country, RankMatchRegion region)
        {
            // GB maps to Europe, and the unknown code ZZ falls back to China.
            var host = Start(country);
            Assert.Equal(region, host.Provider.Statistics.GetPlayerMatchRegion());
            host.Provider.Shutdown();
        }

        [Fact]
        public void NamesOverlayAndServerTime()
        {
            var host = Start();
            var statistics = host.Provider.Statistics;

            // Names join region and mode with an underscore. America becomes Americas, and the
            // BlackList faction becomes Black_List.
            Assert.Equal("Europe_1V1", statistics.GetLeaderboardID(RankMatchRegion.Europe, RankMatchType.OneVsOne));
            Assert.Equal("Americas_3V3", statistics.GetLeaderboardID(RankMatchRegion.America, RankMatchType.ThreeVsThree));
            Assert.Equal("Oceania_Black_List", statistics.GetLeaderboardID(RankMatchRegion.Oceania, RankMatchFaction.BlackList));

            statistics.ActivateGameOverlayToUser("steamid", TestWorld.Grace.m_SteamID.ToString());
            var overlay = SteamStandIn.LastOverlay(TestWorld.Ada);
            Assert.Equal(("steamid", TestWorld.Grace), (overlay.Page, overlay.Target));

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Server time must be within two seconds of the local UTC clock.
            Assert.InRange((long)statistics.GetServerTime(), now - 2, now + 2);
            host.Provider.Shutdown();
        }
    }
}
