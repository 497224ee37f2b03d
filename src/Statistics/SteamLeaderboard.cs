/*
 * Turns one downloaded page of leaderboard scores into a list of player entries. Load must be
 * called with the download result before Players holds anything. Each entry gets the player's
 * profile, global rank, a flag for the local player, a copy of its detail values, and its score
 * wrapped as a statistic whose id is the board id prefixed with "lb:".
 */
using Carbon;
using Carbon.Online.Statistics;
using Steamworks;
using Systems.Online.Steam.Profile;
using System.Collections.Generic;
using Carbon.Online.Profile;

namespace Systems.Online.Steam.Statistics
{
	internal class SteamLeaderboard : IPlayerLeaderboard
	{
		#region Private classes ---------------------------------------------

		internal class PlayerEntry : IPlayerEntry
		{
			public IPlayerProfile Player { get; set; }
			public int Rank { get; set; }
			public IStatistic Stat { get; set; }
			public bool IsLocalPlayer { get; set; }
			public int[] RankDetails { get; set; }
			public int RankDetailsCount { get; set; }
		}

		#endregion Private classes

		#region Properties -----------------------------------------

		public string Id { get; private set; }

		public LeaderboardType DataType { get; private set; }

		public int Offset { get; private set; }

		/// <summary>
		/// Null until Load runs; each call to Load replaces the whole list.
		/// </summary>
		public IEnumerable<IPlayerEntry> Players { get; private set; }

		#endregion Properties

		public SteamLeaderboard(string id, LeaderboardType dataType)
		{
			Id = id;
			DataType = dataType;
		}

		public void Load(int offset, ref LeaderboardScoresDownloaded_t pCallback)
		{
			Offset = offset;
			var players = new List<IPlayerEntry>(pCallback.m_cEntryCount);
			// One scratch buffer of 99 slots is reused for every entry, and only the first
			// m_cDetails values are copied out of it, so values left from an earlier entry are
			// never read.
			int[] rgdetails = new int[99];

			CSteamID currentUserId = SteamUser.GetSteamID();

			for (int i = 0; i < pCallback.m_cEntryCount; ++i)
			{
				LeaderboardEntry_t entry;
				SteamUserStats.GetDownloadedLeaderboardEntry(pCallback.m_hSteamLeaderboardEntries, i, out entry, rgdetails, 99);

				PlayerEntry player = new PlayerEntry();
				player.Player = new SteamPlayerProfile(entry.m_steamIDUser);
				player.Rank = entry.m_nGlobalRank;
				player.Stat = new SteamPlayerStatistics.Statistic
				{
					Id = "lb:" + Id,
					Value = entry.m_nScore
				};
				// Compared against the signed-in user, so at most the entries of that account are
				// flagged.
				player.IsLocalPlayer = ((currentUserId == entry.m_steamIDUser));
				player.RankDetailsCount = entry.m_cDetails;

				// With no details, RankDetails stays null and RankDetailsCount is 0, so readers
				// should check the count before the array.
				if (entry.m_cDetails > 0)
				{
					player.RankDetails = new int[entry.m_cDetails];

					for (int j = 0; j < entry.m_cDetails; ++j)
					{
						player.RankDetails[j] = rgdetails[j];
					}
				}

				players.Add(player);
			}

			Players = players;
		}
	}
}
