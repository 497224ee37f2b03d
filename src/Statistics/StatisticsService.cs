/*
 * Backs the statistics service on Steam by turning leaderboard, player-stat and achievement calls
 * into tasks on the shared runner. It also keeps the local player's statistics and builds
 * leaderboard names from region, match type and faction. Fresh statistics come from a finished
 * RetrievePlayerStats task or from Steam's stats-stored callback and are queued. Each Update call
 * raises OnPlayerStatisticsUpdated for one queued entry. Binding the attribute database supplies
 * the attributes that RetrievePlayerStats needs, and Stop disposes the stats-stored callback.
 */
using Carbon.Attributes;
using Carbon.Core.Pipeline;
using Carbon.Core.Services;
using Carbon.Online;
using Carbon.Online.Statistics;
using Steamworks;
using System;
using System.Collections.Generic;
using Carbon.Core.Collections.Extensions;
using Game.Online;

namespace Systems.Online.Steam.Statistics
{
  internal class StatisticsService : ServiceProxy, IStatisticsService, IUse<IAttributeDatabase>
  {
    /// <summary>
    /// Set only when a RetrievePlayerStats task delivers stats, so it is null before that.
    /// </summary>
    internal SteamPlayerStatistics LocalStatistics
    {
      get { return mLocalStatistics; }
    }

    /// <summary>
    /// Both events start with empty handlers so they can be raised without a null check.
    /// </summary>
    public event OnPlayerStatisticsUpdated OnPlayerStatisticsUpdated = (stats) => { };
    public event OnPlayerLeaderboardReceived OnPlayerLeaderboardReceived = (stats) => { };

    public StatisticsService(SteamRunner runner)
      : base(runner, "statistics")
    {
      mChangedStatistics = new Queue<IPlayerStatistics>();
      // Registered at construction and kept until Stop disposes it.
      mUserStatsStored = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
    }

    public void Update()
    {
      // One queued entry per call: three queued updates take three Update calls to raise.
      if (mChangedStatistics.Count > 0)
      {
        var stats = mChangedStatistics.Dequeue();
        OnPlayerStatisticsUpdated(stats.Statistics);
      }
    }

    public void Stop()
    {
      mUserStatsStored.Dispose();
      mUserStatsStored = null;
    }

    public IRequest<EmptyResponse> UpdatePlayerLeaderboard(string leaderboardId, int score, int[] details)
    {
      // Trimmed like the reads, so "steam:Europe_1V1" writes the board that it reads.
      return new Tasks.UpdatePlayerLeaderboardTask(Runner, SanitizeLeaderboardName(leaderboardId), score, details);
    }

    public IRequest<IPlayerLeaderboard> GetPlayerLeaderboard(string leaderboardId, int startPosition, int entryCount, bool friendsOnly)
    {
      // Reads a range starting at startPosition with no user, whereas GetPlayerLeaderboardAround
      // passes a user ID and a start of 0.
      return new Tasks.GetLeaderboardTask(Runner, SanitizeLeaderboardName(leaderboardId), string.Empty, startPosition, entryCount, friendsOnly, OnUserLeaderboardReceived);
    }

    public IRequest<IPlayerLeaderboard> GetPlayerLeaderboardAround(string userId, string leaderboardId, int entryCount, bool friendsOnly)
    {
      return new Tasks.GetLeaderboardTask(Runner, SanitizeLeaderboardName(leaderboardId), userId, 0, entryCount, friendsOnly, OnUserLeaderboardReceived);
    }

    public IRequest<IPlayerStatistics> RetrievePlayerStats()
    {
      // Uses the attributes supplied by Bind, so the attribute database must be bound first.
      return new Tasks.GetPlayerStatsTask(Runner, mStatisticAttributes, OnUserStatsReceived);
    }

    public IRequest<EmptyResponse> UpdatePlayerStats(IEnumerable<IStatistic> statUpdates)
    {
      // Needs LocalStatistics to be loaded, since the lookup is read from it.
      return new Tasks.UpdatePlayerStatsTask(Runner, statUpdates, mLocalStatistics.StatisticsLookup);
    }

    public string GetLeaderboardID(RankMatchRegion matchRegion, RankMatchType matchType)
    {
      // Enum values index the name arrays, so their order must match: a region of value 1 and a
      // match type of value 0 give "Europe_1V1".
      int regionIndex = (int)matchRegion;
      int matchTypeIndex = (int)matchType;
      return sRegionNames[regionIndex] + "_" + sAutoMatchNames[matchTypeIndex];
    }

    public string GetLeaderboardID(RankMatchRegion matchRegion, RankMatchFaction matchFaction)
    {
      int regionIndex = (int)matchRegion;
      int factionIndex = (int)matchFaction;
      // A region of value 0 with a faction of value 2 gives "Americas_New_Horizon".
      return sRegionNames[regionIndex] + "_" + sFactionNames[factionIndex];
    }

    public RankMatchRegion GetPlayerMatchRegion()
    {
      // The country Steam derives from the user's IP address is turned into a region name, then
      // into a RankMatchRegion.
      var regionName = OnlineRegionHelpers.GetRegionName(SteamUtils.GetIPCountry());
      return GetPlayerMatchRegionByName(regionName);
    }

    void IUse<IAttributeDatabase>.Bind(IAttributeDatabase service)
    {
      mStatisticAttributes = service.GetAll<StatisticAttribute>(true);
      mStatisticsLookup = service.GetAll<StatisticAttributesLookup>(false).Single();
    }

    void IUse<IAttributeDatabase>.Unbind(IAttributeDatabase service)
    {
      mStatisticAttributes = null;
      mStatisticsLookup = null;
    }

    public IRequest<EmptyResponse> SetAchievement(string achievementID)
    {
      return new Tasks.SetAchievementTask(Runner, achievementID);
    }

    public void ActivateGameOverlayToUser(string strPage, string userId)
    {
      ulong accountId;
      // A user ID that is not a 64-bit number opens nothing.
      if (ulong.TryParse(userId, out accountId))
      {
        var userSteamId = new CSteamID(accountId);
        SteamFriends.ActivateGameOverlayToUser(strPage, userSteamId);
      }
    }

    public int[] GetPlayerLeaderboardDetails(IPlayerLeaderboard playerleaderboard)
    {
      // Returns the local player's rank details when the board is a SteamLeaderboard that lists
      // that player, and null otherwise.
      var steamLeaderboard = (playerleaderboard as SteamLeaderboard);
      if (steamLeaderboard != null)
      {
        foreach (var player in steamLeaderboard.Players)
        {
          var playerEntry = (player as SteamLeaderboard.PlayerEntry);
          if (playerEntry != null && playerEntry.IsLocalPlayer)
          {
            return playerEntry.RankDetails;
          }
        }
      }
      return null;
    }

    public uint GetServerTime()
    {
      return SteamUtils.GetServerRealTime();
    }

    private static string SanitizeLeaderboardName(string leaderboardId)
    {
      // Keeps the text after the first colon: "steam:Europe_1V1" gives "Europe_1V1", "a:b:c" gives
      // "b", and a name without a colon is unchanged.
      var parts = leaderboardId.Split(':');
      if (parts.Length > 1)
      {
        leaderboardId = parts[1];
      }

      return leaderboardId;
    }

    private RankMatchRegion GetPlayerMatchRegionByName(string regionName)
    {
      // Names are matched exactly and case-sensitively; any unmatched name, "China" included,
      // falls to the China default.
      RankMatchRegion retRegion = RankMatchRegion.China;
      if (regionName.Equals("Asia"))
      {
        retRegion = RankMatchRegion.Asia;
      }
      else if (regionName.Equals("Europe"))
      {
        retRegion = RankMatchRegion.Europe;
      }
      else if (regionName.Equals("Africa"))
      {
        retRegion = RankMatchRegion.Africa;
      }
      else if (regionName.Equals("Oceania"))
      {
        retRegion = RankMatchRegion.Oceania;
      }
      else if (regionName.Equals("Americas"))
      {
        retRegion = RankMatchRegion.America;
      }
      return retRegion;
    }

    private void OnUserStatsStored(UserStatsStored_t pCallback)
    {
      // A store that arrives before any stats were received is ignored; otherwise local stats are
      // reloaded for the current Steam user and queued for Update.
      if (mLocalStatistics != null)
      {
        mLocalStatistics.Load(SteamUser.GetSteamID());
        mChangedStatistics.Enqueue(mLocalStatistics);
      }
    }

    private void OnUserStatsReceived(SteamPlayerStatistics playerStats)
    {
      mLocalStatistics = playerStats;
      // Becomes LocalStatistics and is queued so the next Update announces it.
      mChangedStatistics.Enqueue(playerStats);
    }

    private void OnUserLeaderboardReceived(SteamLeaderboard playerStats)
    {
      OnPlayerLeaderboardReceived(playerStats);
    }

    /// <summary>
    /// The order must follow RankMatchRegion's values, since GetLeaderboardID indexes by them.
    /// </summary>
    private static readonly string[] sRegionNames = 
    {
      "Americas",
      "Europe",
      "Asia",
      "China",
      "Africa",
      "Oceania"
    };

    private static readonly string[] sFactionNames = 
    {
      "Global_Risk",
      "Black_List",
      "New_Horizon"
    };

    /// <summary>
    /// Indexed by RankMatchType values, giving names such as "Americas_2V2".
    /// </summary>
    private static readonly string[] sAutoMatchNames =
    {
      "1V1",
      "2V2",
      "3V3"
    };

    private SteamPlayerStatistics mLocalStatistics;
    private Queue<IPlayerStatistics> mChangedStatistics;

    private IEnumerable<StatisticAttribute> mStatisticAttributes;
    private StatisticAttributesLookup mStatisticsLookup;

    private Callback<UserStatsStored_t> mUserStatsStored;
  }
}
