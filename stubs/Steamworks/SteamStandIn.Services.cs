// Stand-in for Steam's servers behind the stats, leaderboard, inventory, cloud storage and
// workshop APIs: what they keep per user and per app, their starting content and the calls
// that tests use to feed and drive them.
namespace Steamworks
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using LitJson;

	public static partial class SteamStandIn
	{
		/// <summary>
		/// What the servers keep of one user for the services.
		/// </summary>
		internal sealed class Player
		{
			internal readonly Dictionary<string, int> Stats = new Dictionary<string, int>();
			internal bool StatsCached;
			internal readonly HashSet<string> Achievements = new HashSet<string>();
			internal readonly List<InventoryItem> Items = new List<InventoryItem>();
			internal bool DefinitionsLoaded;
			internal ulong LastOrder;
			internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
		}

		/// <summary>
		/// An item definition: its properties ("name", "type", "exchange", "promo", ...) and its
		/// price in the smallest unit of the currency (0 = not for sale).
		/// </summary>
		internal sealed class ItemDefinition
		{
			internal int Id;
			internal readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
			internal ulong Price;
		}

		/// <summary>
		/// A stack of a user's inventory (one stack per definition).
		/// </summary>
		internal sealed class InventoryItem
		{
			internal ulong Id;
			internal int Def;
			internal int Quantity;
		}

		/// <summary>
		/// An inventory result: pending until its user's next RunCallbacks.
		/// </summary>
		internal sealed class InventoryResult
		{
			internal bool Ready;
			internal EResult Result;
			internal SteamItemDetails_t[] Items;
		}

		/// <summary>
		/// A checkout order of StartPurchase, unpaid until a test pays it.
		/// </summary>
		internal sealed class Order
		{
			internal CSteamID User;
			internal SteamItemDef_t[] Defs;
			internal uint[] Quantities;
			internal bool Paid;
		}

		/// <summary>
		/// A leaderboard entry: the user's score and details.
		/// </summary>
		internal sealed class LeaderboardRow
		{
			internal CSteamID User;
			internal int Score;
			internal int[] Details;
			internal int Rank;
		}

		/// <summary>
		/// A leaderboard; its rows are kept best (highest) score first.
		/// </summary>
		internal sealed class Leaderboard
		{
			internal string Name;
			internal readonly List<LeaderboardRow> Rows = new List<LeaderboardRow>();
		}

		/// <summary>
		/// A workshop item, with who subscribed (and in which order) and who installed it (and when).
		/// </summary>
		internal sealed class WorkshopItem
		{
			internal ulong Id;
			internal AppId_t App;
			internal CSteamID Owner;
			internal string Title = string.Empty;
			internal string Description = string.Empty;
			internal ERemoteStoragePublishedFileVisibility Visibility = ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate;
			internal List<KeyValuePair<string, string>> Tags = new List<KeyValuePair<string, string>>();
			internal string Content = string.Empty;
			internal string Preview = string.Empty;
			internal readonly Dictionary<CSteamID, long> Subscribers = new Dictionary<CSteamID, long>();
			internal readonly Dictionary<CSteamID, uint> Installed = new Dictionary<CSteamID, uint>();

			/// <summary>A copy of what a query returns, so later edits do not change its results.</summary>
			internal WorkshopItem Snapshot()
			{
				var copy = (WorkshopItem)MemberwiseClone();
				copy.Tags = new List<KeyValuePair<string, string>>(Tags);
				return copy;
			}
		}

		/// <summary>
		/// An item update between StartItemUpdate and SubmitItemUpdate; null fields stay as they are.
		/// </summary>
		internal sealed class WorkshopUpdate
		{
			internal ulong Item;
			internal string Title;
			internal string Description;
			internal ERemoteStoragePublishedFileVisibility? Visibility;
			internal string Content;
			internal string Preview;
			internal readonly List<string> RemovedKeys = new List<string>();
			internal readonly List<KeyValuePair<string, string>> AddedTags = new List<KeyValuePair<string, string>>();
		}

		/// <summary>
		/// A workshop query: by IDs, all of the app's items, or a user's list; its results once sent.
		/// </summary>
		internal sealed class WorkshopQuery
		{
			internal PublishedFileId_t[] Ids;
			internal bool AllItems;
			internal CSteamID User;
			internal EUserUGCList List;
			internal EUGCMatchingUGCType Type;
			internal AppId_t App;
			internal uint Page;
			internal readonly List<KeyValuePair<string, string>> RequiredTags = new List<KeyValuePair<string, string>>();
			internal string SearchText;
			internal bool ReturnTags;
			internal List<WorkshopItem> Results = new List<WorkshopItem>();
		}

		/// <summary>The results of one workshop query page, as the real service sends them.</summary>
		internal const int kWorkshopPageSize = 50;

		internal static readonly Dictionary<CSteamID, Player> Players = new Dictionary<CSteamID, Player>();
		internal static readonly HashSet<string> StatNames = new HashSet<string>();
		internal static readonly HashSet<string> AchievementNames = new HashSet<string>();
		internal static readonly List<Leaderboard> Leaderboards = new List<Leaderboard>();
		internal static readonly Dictionary<ulong, List<LeaderboardRow>> DownloadedEntries = new Dictionary<ulong, List<LeaderboardRow>>();
		internal static readonly List<ItemDefinition> ItemDefinitions = new List<ItemDefinition>();
		internal static string Currency = "USD";
		internal static bool ItemDefinitionsFail;
		internal static bool StatsRequestFail;
		internal static readonly Dictionary<int, InventoryResult> InventoryResults = new Dictionary<int, InventoryResult>();
		internal static readonly Dictionary<ulong, Order> Orders = new Dictionary<ulong, Order>();
		internal static readonly List<WorkshopItem> WorkshopItems = new List<WorkshopItem>();
		internal static readonly Dictionary<ulong, WorkshopUpdate> WorkshopUpdates = new Dictionary<ulong, WorkshopUpdate>();
		internal static readonly Dictionary<ulong, WorkshopQuery> WorkshopQueries = new Dictionary<ulong, WorkshopQuery>();

		static ulong mLastHandle;
		static ulong mLastItemInstance;
		static ulong mLastPublishedFileId = 100000;

		/// <summary>An empty call result that only carries a step to a user's next RunCallbacks.</summary>
		struct NextRunCallbacks
		{
		}

		/// <summary>A fresh handle for entries, results, orders, queries and updates.</summary>
		internal static ulong NewHandle()
		{
			return ++mLastHandle;
		}

		internal static Player PlayerOf(CSteamID user)
		{
			Player player;
			if (!Players.TryGetValue(user, out player))
			{
				player = new Player();
				Players.Add(user, player);
			}

			return player;
		}

		internal static ItemDefinition FindDefinition(int id)
		{
			return ItemDefinitions.Find(d => d.Id == id);
		}

		internal static WorkshopItem FindWorkshopItem(ulong id)
		{
			return WorkshopItems.Find(i => i.Id == id);
		}

		/// <summary>
		/// Runs an action (under Sync) in the user's next SteamAPI.RunCallbacks.
		/// </summary>
		internal static void AtNextRunCallbacks(CSteamID user, Action action)
		{
			var call = NewCall();
			CallResult<NextRunCallbacks> step = null;
			step = CallResult<NextRunCallbacks>.Create((data, ioFailure) =>
			{
				step.Dispose();
				lock (Sync)
					action();
			});
			step.Set(call);
			PostResult(user, call, new NextRunCallbacks());
		}

		/// <summary>
		/// A new inventory result of the items given, pending until the user's next RunCallbacks.
		/// </summary>
		internal static SteamInventoryResult_t NewInventoryResult(CSteamID user, EResult result, IEnumerable<InventoryItem> items)
		{
			var details = new List<SteamItemDetails_t>();
			foreach (var item in items)
			{
				details.Add(new SteamItemDetails_t
				{
					m_itemId = new SteamItemInstanceID_t { m_SteamItemInstanceID = item.Id },
					m_iDefinition = new SteamItemDef_t(item.Def),
					m_unQuantity = (ushort)item.Quantity
				});
			}

			var handle = (int)NewHandle();
			var record = new InventoryResult { Result = result, Items = details.ToArray() };
			InventoryResults.Add(handle, record);
			AtNextRunCallbacks(user, () => record.Ready = true);
			return new SteamInventoryResult_t { m_SteamInventoryResult = handle };
		}

		/// <summary>
		/// Adds to the user's stack of a definition (a new stack if there is none); returns the stack.
		/// </summary>
		internal static InventoryItem Grant(CSteamID user, int def, int quantity)
		{
			var items = PlayerOf(user).Items;
			var stack = items.Find(i => i.Def == def);
			if (stack == null)
			{
				stack = new InventoryItem { Id = ++mLastItemInstance, Def = def };
				items.Add(stack);
			}

			stack.Quantity += quantity;
			return stack;
		}

		/// <summary>
		/// Puts a leaderboard's rows in rank order (best score first, earlier entries first on a tie).
		/// </summary>
		internal static void Rank(Leaderboard board)
		{
			var rows = new List<LeaderboardRow>(board.Rows);
			board.Rows.Clear();
			foreach (var row in rows)
			{
				var index = board.Rows.FindIndex(r => r.Score < row.Score);
				board.Rows.Insert(index < 0 ? board.Rows.Count : index, row);
			}

			for (var i = 0; i < board.Rows.Count; i++)
				board.Rows[i].Rank = i + 1;
		}

		static partial void LoadServices(JsonData root)
		{
			if (root.ContainsKey("currency"))
				Currency = (string)root["currency"];

			foreach (var name in Entries(root, "stats"))
				StatNames.Add((string)name);

			foreach (var name in Entries(root, "achievements"))
				AchievementNames.Add((string)name);

			foreach (var definition in Entries(root, "itemDefinitions"))
			{
				var id = (int)definition["id"];
				foreach (var key in definition.Keys)
				{
					if (key == "price")
						SetPrice(id, ulong.Parse(definition[key].ToString()));
					else if (key != "id")
						SetItemProperty(id, key, definition[key].ToString());
				}
			}

			foreach (var inventory in Entries(root, "inventories"))
			{
				foreach (var item in Entries(inventory, "items"))
					GiveItem(UserOf(inventory), (int)item["def"], (int)item["quantity"]);
			}

			foreach (var board in Entries(root, "leaderboards"))
			{
				var name = (string)board["name"];
				AddLeaderboard(name);
				foreach (var entry in Entries(board, "entries"))
				{
					var details = new List<int>();
					foreach (var detail in Entries(entry, "details"))
						details.Add((int)detail);

					SetLeaderboardScore(name, UserOf(entry), (int)entry["score"], details.ToArray());
				}
			}

			foreach (var file in Entries(root, "cloudFiles"))
				SetCloudFile(UserOf(file), (string)file["name"], Encoding.UTF8.GetBytes((string)file["text"]));

			foreach (var entry in Entries(root, "workshopItems"))
			{
				var tags = new Dictionary<string, string>();
				if (entry.ContainsKey("tags"))
				{
					foreach (var key in entry["tags"].Keys)
						tags.Add(key, (string)entry["tags"][key]);
				}

				var id = AddWorkshopItem(new CSteamID(ulong.Parse(entry["owner"].ToString())), (string)entry["title"],
					entry.ContainsKey("content") ? (string)entry["content"] : string.Empty, tags);
				var item = FindWorkshopItem(id);
				if (entry.ContainsKey("description"))
					item.Description = (string)entry["description"];
				if (entry.ContainsKey("preview"))
					item.Preview = (string)entry["preview"];
				if (entry.ContainsKey("visibility"))
					item.Visibility = (ERemoteStoragePublishedFileVisibility)Enum.Parse(typeof(ERemoteStoragePublishedFileVisibility),
						"k_ERemoteStoragePublishedFileVisibility" + (string)entry["visibility"], true);

				foreach (var user in Entries(entry, "subscribers"))
					item.Subscribers[new CSteamID(ulong.Parse(user.ToString()))] = (long)NewHandle();
				foreach (var user in Entries(entry, "installed"))
					item.Installed[new CSteamID(ulong.Parse(user.ToString()))] = SteamUtils.GetServerRealTime();
			}
		}

		/// <summary>The elements of an array member of a JSON object; none if it is missing.</summary>
		static IEnumerable<JsonData> Entries(JsonData parent, string key)
		{
			if (!parent.ContainsKey(key))
				yield break;

			for (var i = 0; i < parent[key].Count; i++)
				yield return parent[key][i];
		}

		static CSteamID UserOf(JsonData entry)
		{
			return new CSteamID(ulong.Parse(entry["user"].ToString()));
		}

		static partial void ResetServices()
		{
			Players.Clear();
			StatNames.Clear();
			AchievementNames.Clear();
			Leaderboards.Clear();
			DownloadedEntries.Clear();
			ItemDefinitions.Clear();
			Currency = "USD";
			ItemDefinitionsFail = false;
			StatsRequestFail = false;
			InventoryResults.Clear();
			Orders.Clear();
			WorkshopItems.Clear();
			WorkshopUpdates.Clear();
			WorkshopQueries.Clear();
			mLastPublishedFileId = 100000;
		}

		/// <summary>Adds a stat that exists (an int, 0 for every user until set).</summary>
		public static void AddStat(string name)
		{
			lock (Sync)
				StatNames.Add(name);
		}

		/// <summary>Sets a user's value of a stat on the servers.</summary>
		public static void SetUserStat(CSteamID user, string name, int value)
		{
			lock (Sync)
				PlayerOf(user).Stats[name] = value;
		}

		/// <summary>Makes RequestCurrentStats fail: UserStatsReceived_t comes with k_EResultFail and nothing is cached.</summary>
		public static void SetStatsRequestFail(bool fail)
		{
			lock (Sync)
				StatsRequestFail = fail;
		}

		/// <summary>Adds an achievement that exists.</summary>
		public static void AddAchievement(string name)
		{
			lock (Sync)
				AchievementNames.Add(name);
		}

		/// <summary>Whether a user has an achievement.</summary>
		public static bool HasAchievement(CSteamID user, string name)
		{
			lock (Sync)
				return PlayerOf(user).Achievements.Contains(name);
		}

		/// <summary>Adds an empty leaderboard.</summary>
		public static void AddLeaderboard(string name)
		{
			lock (Sync)
				Leaderboards.Add(new Leaderboard { Name = name });
		}

		/// <summary>Sets a user's entry of a leaderboard (score and details).</summary>
		public static void SetLeaderboardScore(string board, CSteamID user, int score, params int[] details)
		{
			lock (Sync)
			{
				var found = Leaderboards.Find(b => b.Name == board);
				var row = found.Rows.Find(r => r.User == user);
				if (row == null)
				{
					row = new LeaderboardRow { User = user };
					found.Rows.Add(row);
				}

				row.Score = score;
				row.Details = (int[])details.Clone();
				Rank(found);
			}
		}

		/// <summary>Adds an item definition (or changes the one with that ID).</summary>
		public static void AddItemDefinition(int id, string name, string type = "item", string exchange = "")
		{
			SetItemProperty(id, "name", name);
			SetItemProperty(id, "type", type);
			SetItemProperty(id, "exchange", exchange);
		}

		/// <summary>
		/// Sets a property of an item definition, adding the definition if it is new; a non-empty
		/// "promo" property lets AddPromoItem grant it.
		/// </summary>
		public static void SetItemProperty(int id, string property, string value)
		{
			lock (Sync)
			{
				var definition = FindDefinition(id);
				if (definition == null)
				{
					definition = new ItemDefinition { Id = id };
					ItemDefinitions.Add(definition);
				}

				definition.Properties[property] = value;
			}
		}

		/// <summary>Sets the price of an item definition in the smallest unit of the currency (0 = not for sale).</summary>
		public static void SetPrice(int id, ulong price)
		{
			lock (Sync)
			{
				if (FindDefinition(id) == null)
					ItemDefinitions.Add(new ItemDefinition { Id = id });

				FindDefinition(id).Price = price;
			}
		}

		/// <summary>Sets the ISO code of the currency that prices are in.</summary>
		public static void SetCurrency(string code)
		{
			lock (Sync)
				Currency = code;
		}

		/// <summary>
		/// Makes the item definition download fail: RequestPrices answers with an IO failure and
		/// LoadItemDefinitions never loads.
		/// </summary>
		public static void SetItemDefinitionsFail(bool fail)
		{
			lock (Sync)
				ItemDefinitionsFail = fail;
		}

		/// <summary>
		/// Adds items of a definition to a user's inventory: on the one stack of that definition, or
		/// on a stack of their own, as Steam keeps a definition that is not set to auto-stack.
		/// </summary>
		public static void GiveItem(CSteamID user, int def, int quantity, bool ownStack = false)
		{
			lock (Sync)
			{
				if (ownStack)
					PlayerOf(user).Items.Add(new InventoryItem { Id = ++mLastItemInstance, Def = def, Quantity = quantity });
				else
					Grant(user, def, quantity);
			}
		}

		/// <summary>The last checkout order a user started with StartPurchase (0 if none).</summary>
		public static ulong LastOrder(CSteamID user)
		{
			lock (Sync)
				return PlayerOf(user).LastOrder;
		}

		/// <summary>
		/// Pays a checkout order: grants its items and posts SteamInventoryResultReady_t to its user.
		/// False if the order is unknown or already paid.
		/// </summary>
		public static bool PayOrder(ulong orderId)
		{
			lock (Sync)
			{
				Order order;
				if (!Orders.TryGetValue(orderId, out order) || order.Paid)
					return false;

				for (var i = 0; i < order.Defs.Length; i++)
					Grant(order.User, order.Defs[i].m_SteamItemDef, (int)order.Quantities[i]);

				order.Paid = true;
				Post(order.User, new SteamInventoryResultReady_t { m_result = EResult.k_EResultOK });
				return true;
			}
		}

		/// <summary>Sets a user's cloud file.</summary>
		public static void SetCloudFile(CSteamID user, string name, byte[] data)
		{
			lock (Sync)
				PlayerOf(user).Files[name] = (byte[])data.Clone();
		}

		/// <summary>
		/// Adds a public workshop item of the app in force (or of another app) and returns its ID;
		/// key-value tags may be null.
		/// </summary>
		public static ulong AddWorkshopItem(CSteamID owner, string title, string contentFolder, IDictionary<string, string> tags = null, uint app = 0)
		{
			lock (Sync)
			{
				var item = new WorkshopItem
				{
					Id = ++mLastPublishedFileId,
					App = new AppId_t(app == 0 ? AppId : app),
					Owner = owner,
					Title = title,
					Content = contentFolder,
					Visibility = ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic
				};
				if (tags != null)
					item.Tags.AddRange(tags);

				WorkshopItems.Add(item);
				return item.Id;
			}
		}

		/// <summary>Subscribes a user to a workshop item; posts RemoteStoragePublishedFileSubscribed_t to the user.</summary>
		public static void SubscribeItem(CSteamID user, ulong id)
		{
			lock (Sync)
			{
				var item = FindWorkshopItem(id);
				item.Subscribers[user] = (long)NewHandle();
				Post(user, new RemoteStoragePublishedFileSubscribed_t { m_nPublishedFileId = new PublishedFileId_t(id), m_nAppID = item.App });
			}
		}

		/// <summary>Installs a workshop item for a user (from its content folder); posts ItemInstalled_t to the user.</summary>
		public static void InstallItem(CSteamID user, ulong id)
		{
			lock (Sync)
			{
				var item = FindWorkshopItem(id);
				item.Installed[user] = SteamUtils.GetServerRealTime();
				Post(user, new ItemInstalled_t { m_unAppID = item.App, m_nPublishedFileId = new PublishedFileId_t(id) });
			}
		}

		/// <summary>
		/// Unsubscribes a user from a workshop item, which also uninstalls it; posts
		/// RemoteStoragePublishedFileUnsubscribed_t to the user.
		/// </summary>
		public static void UnsubscribeItem(CSteamID user, ulong id)
		{
			lock (Sync)
			{
				var item = FindWorkshopItem(id);
				item.Subscribers.Remove(user);
				item.Installed.Remove(user);
				Post(user, new RemoteStoragePublishedFileUnsubscribed_t { m_nPublishedFileId = new PublishedFileId_t(id), m_nAppID = item.App });
			}
		}
	}
}
