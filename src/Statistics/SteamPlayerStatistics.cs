/*
 * Reads the current integer statistics for a player from Steam into a dictionary keyed by stat
 * name. Load clears the previous contents and skips non-integer attributes. It reports false if
 * any single read failed, while still keeping every stat it tried, with a value of 0 for each one
 * that failed.
 */
using Carbon.Online.Statistics;
using Steamworks;
using System;
using System.Collections.Generic;

namespace Systems.Online.Steam.Statistics
{
	internal class SteamPlayerStatistics : IPlayerStatistics
	{
		public class Statistic : IIntegerStatistic
		{
			public string Id { get; set; }

			public StatisticUsageType Usage { get; set; }

			public int Value { get; set; }

			public StatisticValueType ValueType { get { return StatisticValueType.Int; } }

			public override string ToString()
			{
				return $"Steam Stat({Id}:{Value})";
			}
		}

		internal Dictionary<string, IStatistic> StatisticsLookup { get { return mStatistics; } }

		public IEnumerable<IStatistic> Statistics { get { return mStatistics.Values; } }

		private readonly Dictionary<string, IStatistic> mStatistics;

		private readonly IEnumerable<StatisticAttribute> mStatisticAttributes;

		public SteamPlayerStatistics(IEnumerable<StatisticAttribute> statisticAttributes)
		{
			mStatistics = new Dictionary<string, IStatistic>();
			mStatisticAttributes = statisticAttributes;
		}

		public bool Load(CSteamID playerId)
		{
			bool result = true;

			mStatistics.Clear();

			foreach(var statAttribute in mStatisticAttributes)
			{
				if(statAttribute.ValueType == StatisticValueType.Int)
				{
					StatisticUsageType usageType = StatisticUsageType.App;
					// An attribute with an online name is read under that name as an App stat. One
					// without an online name falls back to the text of its ID and is marked
					// Global.
					string statName = statAttribute.OnlineStatName;

					if(string.IsNullOrEmpty(statName))
					{
						statName = statAttribute.ID.ToString();
						usageType = StatisticUsageType.Global;
					}

					int statValue = 0;
					// Every stat is read, even after a failed one, so only the failed ones are 0.
					result = SteamUserStats.GetUserStat(playerId, statName, out statValue) && result;

					// If two attributes resolve to the same name, Add throws an ArgumentException
					// and the load stops partway.
					mStatistics.Add(statName, new Statistic
					{
						Id = statName,
						Value = statValue,
						Usage = usageType
					});
				}
			}

			return result;
		}
	}
}
