// Stand-in for Steamworks' SteamUserStats: stats, achievements and leaderboards of the calling
// thread's user, kept by the stand-in's backend (SteamStandIn).
namespace Steamworks
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Stats, achievements and leaderboards as the calling thread's user sees them.
	/// </summary>
	public static class SteamUserStats
	{
		/// <summary>
		/// False for a stat that does not exist, or while the user's stats are not cached by the
		/// client (before RequestCurrentStats).
		/// </summary>
		public static bool GetUserStat(CSteamID user, string name, out int value)
		{
			lock (SteamStandIn.Sync)
			{
				var player = SteamStandIn.PlayerOf(user);
				player.Stats.TryGetValue(name, out value);
				return player.StatsCached && SteamStandIn.StatNames.Contains(name);
			}
		}

		public static bool SetStat(string name, int value)
		{
			lock (SteamStandIn.Sync)
			{
				var player = SteamStandIn.PlayerOf(SteamStandIn.CurrentUser);
				if (!player.StatsCached || !SteamStandIn.StatNames.Contains(name))
					return false;

				player.Stats[name] = value;
				return true;
			}
		}

		public static bool SetAchievement(string name)
		{
			lock (SteamStandIn.Sync)
			{
				if (!SteamStandIn.AchievementNames.Contains(name))
					return false;

				SteamStandIn.PlayerOf(SteamStandIn.CurrentUser).Achievements.Add(name);
				return true;
			}
		}

		/// <summary>Posts UserStatsStored_t.</summary>
		public static bool StoreStats()
		{
			SteamStandIn.Post(SteamStandIn.CurrentUser, new UserStatsStored_t());
			return true;
		}

		/// <summary>Caches the user's stats in the client (unless the request fails) and posts UserStatsReceived_t.</summary>
		public static bool RequestCurrentStats()
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var fail = SteamStandIn.StatsRequestFail;
				SteamStandIn.PlayerOf(user).StatsCached |= !fail;
				SteamStandIn.Post(user, new UserStatsReceived_t { m_eResult = fail ? EResult.k_EResultFail : EResult.k_EResultOK, m_steamIDUser = user });
				return true;
			}
		}

		/// <summary>Answers LeaderboardFindResult_t; m_bLeaderboardFound is 0 for a board that does not exist.</summary>
		public static SteamAPICall_t FindLeaderboard(string name)
		{
			lock (SteamStandIn.Sync)
			{
				var index = SteamStandIn.Leaderboards.FindIndex(b => b.Name == name);
				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(SteamStandIn.CurrentUser, call, new LeaderboardFindResult_t
				{
					m_hSteamLeaderboard = new SteamLeaderboard_t { m_SteamLeaderboard = (ulong)(index + 1) },
					m_bLeaderboardFound = (byte)(index < 0 ? 0 : 1)
				});
				return call;
			}
		}

		/// <summary>
		/// Global: ranks rangeStart to rangeEnd; around the user: ranks from the user's rank plus
		/// rangeStart to plus rangeEnd (none if the user has no entry); friends: the user's and the
		/// friends' entries. Answers LeaderboardScoresDownloaded_t.
		/// </summary>
		public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t board, ELeaderboardDataRequest request, int rangeStart, int rangeEnd)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var rows = FindBoard(board).Rows;
				var first = rangeStart;
				var last = rangeEnd;
				if (request == ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser)
				{
					var own = rows.Find(r => r.User == user);
					first = own == null ? 0 : own.Rank + rangeStart;
					last = own == null ? -1 : own.Rank + rangeEnd;
				}

				var friends = SteamStandIn.FindUser(user).Friends;
				var entries = new List<SteamStandIn.LeaderboardRow>();
				foreach (var row in rows)
				{
					var wanted = request == ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends
						? row.User == user || friends.Contains(row.User)
						: row.Rank >= first && row.Rank <= last;
					if (wanted)
						entries.Add(new SteamStandIn.LeaderboardRow { User = row.User, Score = row.Score, Details = row.Details, Rank = row.Rank });
				}

				var handle = SteamStandIn.NewHandle();
				SteamStandIn.DownloadedEntries.Add(handle, entries);
				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(user, call, new LeaderboardScoresDownloaded_t
				{
					m_hSteamLeaderboardEntries = new SteamLeaderboardEntries_t { m_SteamLeaderboardEntries = handle },
					m_cEntryCount = entries.Count
				});
				return call;
			}
		}

		/// <summary>
		/// One downloaded entry; up to detailsMax of its details are copied to details, while
		/// m_cDetails tells how many it has.
		/// </summary>
		public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t entries, int index, out LeaderboardEntry_t entry, int[] details, int detailsMax)
		{
			lock (SteamStandIn.Sync)
			{
				entry = new LeaderboardEntry_t();
				List<SteamStandIn.LeaderboardRow> rows;
				if (!SteamStandIn.DownloadedEntries.TryGetValue(entries.m_SteamLeaderboardEntries, out rows) || index < 0 || index >= rows.Count)
					return false;

				var row = rows[index];
				entry.m_steamIDUser = row.User;
				entry.m_nGlobalRank = row.Rank;
				entry.m_nScore = row.Score;
				entry.m_cDetails = row.Details.Length;
				if (details != null)
					Array.Copy(row.Details, details, Math.Min(row.Details.Length, Math.Min(detailsMax, details.Length)));

				return true;
			}
		}

		/// <summary>
		/// Sets the user's entry: KeepBest keeps a better score already there, the other methods
		/// replace it. Answers LeaderboardScoreUploaded_t.
		/// </summary>
		public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t board, ELeaderboardUploadScoreMethod method, int score, int[] details, int detailsCount)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var found = FindBoard(board);
				var own = found.Rows.Find(r => r.User == user);
				if (own == null || method != ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest || score > own.Score)
				{
					var kept = new int[detailsCount];
					if (detailsCount > 0)
						Array.Copy(details, kept, detailsCount);

					SteamStandIn.SetLeaderboardScore(found.Name, user, score, kept);
				}

				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(user, call, new LeaderboardScoreUploaded_t { m_bSuccess = 1 });
				return call;
			}
		}

		static SteamStandIn.Leaderboard FindBoard(SteamLeaderboard_t board)
		{
			return SteamStandIn.Leaderboards[(int)board.m_SteamLeaderboard - 1];
		}
	}
}
