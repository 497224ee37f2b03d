// Stand-in for Steamworks' SteamUGC: the workshop items of the app in force, their updates,
// queries and installs for the calling thread's user, kept by the stand-in's backend (SteamStandIn).
namespace Steamworks
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// Workshop items as the calling thread's user creates, edits, deletes, queries and installs them.
	/// </summary>
	public static class SteamUGC
	{
		/// <summary>
		/// Creates an empty private item owned by the user; answers CreateItemResult_t
		/// (k_EResultNotLoggedOn, no item, while the user is logged off).
		/// </summary>
		public static SteamAPICall_t CreateItem(AppId_t app, EWorkshopFileType type)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				if (!SteamStandIn.FindUser(user).LoggedOn)
				{
					var refused = SteamStandIn.NewCall();
					SteamStandIn.PostResult(user, refused, new CreateItemResult_t { m_eResult = EResult.k_EResultNotLoggedOn });
					return refused;
				}

				var id = SteamStandIn.AddWorkshopItem(user, string.Empty, string.Empty);
				var item = SteamStandIn.FindWorkshopItem(id);
				item.App = app;
				item.Visibility = ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate;

				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(user, call, new CreateItemResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = new PublishedFileId_t(id) });
				return call;
			}
		}

		/// <summary>Deletes an item of the user's; answers DeleteItemResult_t.</summary>
		public static SteamAPICall_t DeleteItem(PublishedFileId_t item)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var found = SteamStandIn.FindWorkshopItem(item.m_PublishedFileId);
				var result = Ownership(found, user);
				if (result == EResult.k_EResultOK)
					SteamStandIn.WorkshopItems.Remove(found);

				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(user, call, new DeleteItemResult_t { m_eResult = result });
				return call;
			}
		}

		public static UGCUpdateHandle_t StartItemUpdate(AppId_t app, PublishedFileId_t item)
		{
			lock (SteamStandIn.Sync)
			{
				var handle = SteamStandIn.NewHandle();
				SteamStandIn.WorkshopUpdates.Add(handle, new SteamStandIn.WorkshopUpdate { Item = item.m_PublishedFileId });
				return new UGCUpdateHandle_t { m_UGCUpdateHandle = handle };
			}
		}

		public static bool SetItemTitle(UGCUpdateHandle_t h, string title)
		{
			return Change(h, u => u.Title = title);
		}

		public static bool SetItemDescription(UGCUpdateHandle_t h, string description)
		{
			return Change(h, u => u.Description = description);
		}

		public static bool SetItemVisibility(UGCUpdateHandle_t h, ERemoteStoragePublishedFileVisibility visibility)
		{
			return Change(h, u => u.Visibility = visibility);
		}

		public static bool SetItemContent(UGCUpdateHandle_t h, string contentFolder)
		{
			return Change(h, u => u.Content = contentFolder);
		}

		public static bool SetItemPreview(UGCUpdateHandle_t h, string previewFile)
		{
			return Change(h, u => u.Preview = previewFile);
		}

		public static bool RemoveItemKeyValueTags(UGCUpdateHandle_t h, string key)
		{
			return Change(h, u => u.RemovedKeys.Add(key));
		}

		public static bool AddItemKeyValueTag(UGCUpdateHandle_t h, string key, string value)
		{
			return Change(h, u => u.AddedTags.Add(new KeyValuePair<string, string>(key, value)));
		}

		/// <summary>
		/// Applies the update to an item of the user's (the tag removals before the additions);
		/// answers SubmitItemUpdateResult_t, with no item id for an item that does not exist.
		/// </summary>
		public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t h, string changeNote)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var update = SteamStandIn.WorkshopUpdates[h.m_UGCUpdateHandle];
				SteamStandIn.WorkshopUpdates.Remove(h.m_UGCUpdateHandle);
				var item = SteamStandIn.FindWorkshopItem(update.Item);
				var result = Ownership(item, user);
				if (result == EResult.k_EResultOK)
				{
					item.Title = update.Title ?? item.Title;
					item.Description = update.Description ?? item.Description;
					item.Visibility = update.Visibility ?? item.Visibility;
					item.Content = update.Content ?? item.Content;
					item.Preview = update.Preview ?? item.Preview;
					item.Tags.RemoveAll(t => update.RemovedKeys.Contains(t.Key));
					item.Tags.AddRange(update.AddedTags);
				}

				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(user, call, new SubmitItemUpdateResult_t { m_eResult = result, m_nPublishedFileId = new PublishedFileId_t(item == null ? 0 : update.Item) });
				return call;
			}
		}

		/// <summary>A query of the items with these IDs (those that exist).</summary>
		public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] ids, uint count)
		{
			var query = new SteamStandIn.WorkshopQuery { Ids = new PublishedFileId_t[count] };
			Array.Copy(ids, query.Ids, count);
			return NewQuery(query);
		}

		/// <summary>A query of all the consumer app's items that the user may see, newest first, one page.</summary>
		public static UGCQueryHandle_t CreateQueryAllUGCRequest(EUGCQuery query, EUGCMatchingUGCType type, AppId_t creatorApp, AppId_t consumerApp, uint page)
		{
			return NewQuery(new SteamStandIn.WorkshopQuery { AllItems = true, Type = type, App = consumerApp, Page = page });
		}

		/// <summary>A query of one list of a user's items (published: newest first; subscribed: latest subscription first), one page.</summary>
		public static UGCQueryHandle_t CreateQueryUserUGCRequest(AccountID_t account, EUserUGCList list, EUGCMatchingUGCType type, EUserUGCListSortOrder order,
			AppId_t creatorApp, AppId_t consumerApp, uint page)
		{
			lock (SteamStandIn.Sync)
			{
				var user = CSteamID.Nil;
				foreach (var candidate in SteamStandIn.Users)
				{
					if (candidate.Id.GetAccountID().m_AccountID == account.m_AccountID)
						user = candidate.Id;
				}

				return NewQuery(new SteamStandIn.WorkshopQuery { User = user, List = list, Type = type, App = consumerApp, Page = page });
			}
		}

		public static bool SetReturnKeyValueTags(UGCQueryHandle_t h, bool value)
		{
			return Refine(h, q => q.ReturnTags = value);
		}

		public static bool AddRequiredKeyValueTag(UGCQueryHandle_t h, string key, string value)
		{
			return Refine(h, q => q.RequiredTags.Add(new KeyValuePair<string, string>(key, value)));
		}

		public static bool SetSearchText(UGCQueryHandle_t h, string text)
		{
			return Refine(h, q => q.SearchText = text);
		}

		/// <summary>The stand-in always answers from the current items, so there is no cache to allow.</summary>
		public static bool SetAllowCachedResponse(UGCQueryHandle_t h, uint maxAgeSeconds)
		{
			return Refine(h, q => { });
		}

		/// <summary>
		/// Runs the query: its page (50 results a page) and the total number of matches; answers
		/// SteamUGCQueryCompleted_t.
		/// </summary>
		public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t h)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var query = SteamStandIn.WorkshopQueries[h.m_UGCQueryHandle];
				var matches = Match(query, user);
				var first = query.Ids != null ? 0 : Math.Min(matches.Count, (int)(Math.Max(query.Page, 1) - 1) * SteamStandIn.kWorkshopPageSize);
				var count = query.Ids != null ? matches.Count : Math.Min(SteamStandIn.kWorkshopPageSize, matches.Count - first);
				query.Results = matches.GetRange(first, count).ConvertAll(i => i.Snapshot());

				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(user, call, new SteamUGCQueryCompleted_t
				{
					m_unNumResultsReturned = (uint)count,
					m_unTotalMatchingResults = (uint)matches.Count
				});
				return call;
			}
		}

		public static bool GetQueryUGCResult(UGCQueryHandle_t h, uint index, out SteamUGCDetails_t details)
		{
			lock (SteamStandIn.Sync)
			{
				details = new SteamUGCDetails_t();
				var item = Result(h, index);
				if (item == null)
					return false;

				details.m_nPublishedFileId = new PublishedFileId_t(item.Id);
				details.m_rgchTitle = item.Title;
				details.m_rgchDescription = item.Description;
				details.m_eVisibility = item.Visibility;
				details.m_ulSteamIDOwner = item.Owner.m_SteamID;
				details.m_hPreviewFile = new UGCHandle_t { m_UGCHandle = item.Preview.Length == 0 ? 0 : item.Id };
				return true;
			}
		}

		/// <summary>The number of key-value tags of a result; 0 unless the query asked for them.</summary>
		public static uint GetQueryUGCNumKeyValueTags(UGCQueryHandle_t h, uint index)
		{
			lock (SteamStandIn.Sync)
			{
				var item = Result(h, index);
				return item == null || !SteamStandIn.WorkshopQueries[h.m_UGCQueryHandle].ReturnTags ? 0 : (uint)item.Tags.Count;
			}
		}

		public static bool GetQueryUGCKeyValueTag(UGCQueryHandle_t h, uint index, uint tagIndex, out string key, uint keySize, out string value, uint valueSize)
		{
			lock (SteamStandIn.Sync)
			{
				key = string.Empty;
				value = string.Empty;
				var item = Result(h, index);
				if (item == null || tagIndex >= item.Tags.Count)
					return false;

				key = item.Tags[(int)tagIndex].Key;
				value = item.Tags[(int)tagIndex].Value;
				return true;
			}
		}

		public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t h)
		{
			lock (SteamStandIn.Sync)
				return SteamStandIn.WorkshopQueries.Remove(h.m_UGCQueryHandle);
		}

		/// <summary>
		/// For an item installed for the user: its size on disk, content folder and install time.
		/// </summary>
		public static bool GetItemInstallInfo(PublishedFileId_t item, out ulong sizeOnDisk, out string folder, uint folderSize, out uint timeStamp)
		{
			lock (SteamStandIn.Sync)
			{
				sizeOnDisk = 0;
				folder = string.Empty;
				timeStamp = 0;
				var found = SteamStandIn.FindWorkshopItem(item.m_PublishedFileId);
				if (found == null || !found.Installed.TryGetValue(SteamStandIn.CurrentUser, out timeStamp))
					return false;

				folder = found.Content;
				if (Directory.Exists(folder))
				{
					foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
						sizeOnDisk += (ulong)new FileInfo(file).Length;
				}

				return true;
			}
		}

		/// <summary>OK if the item exists and the user owns it.</summary>
		static EResult Ownership(SteamStandIn.WorkshopItem item, CSteamID user)
		{
			if (item == null)
				return EResult.k_EResultFileNotFound;

			return item.Owner == user ? EResult.k_EResultOK : EResult.k_EResultAccessDenied;
		}

		static bool Change(UGCUpdateHandle_t h, Action<SteamStandIn.WorkshopUpdate> change)
		{
			lock (SteamStandIn.Sync)
			{
				SteamStandIn.WorkshopUpdate update;
				if (!SteamStandIn.WorkshopUpdates.TryGetValue(h.m_UGCUpdateHandle, out update))
					return false;

				change(update);
				return true;
			}
		}

		static UGCQueryHandle_t NewQuery(SteamStandIn.WorkshopQuery query)
		{
			lock (SteamStandIn.Sync)
			{
				var handle = SteamStandIn.NewHandle();
				SteamStandIn.WorkshopQueries.Add(handle, query);
				return new UGCQueryHandle_t { m_UGCQueryHandle = handle };
			}
		}

		static bool Refine(UGCQueryHandle_t h, Action<SteamStandIn.WorkshopQuery> refine)
		{
			lock (SteamStandIn.Sync)
			{
				SteamStandIn.WorkshopQuery query;
				if (!SteamStandIn.WorkshopQueries.TryGetValue(h.m_UGCQueryHandle, out query))
					return false;

				refine(query);
				return true;
			}
		}

		static SteamStandIn.WorkshopItem Result(UGCQueryHandle_t h, uint index)
		{
			SteamStandIn.WorkshopQuery query;
			if (!SteamStandIn.WorkshopQueries.TryGetValue(h.m_UGCQueryHandle, out query) || index >= query.Results.Count)
				return null;

			return query.Results[(int)index];
		}

		/// <summary>
		/// Every item the query matches, in its order. All items: the app's items that the user
		/// may see (public, the user's own, friends-only of a friend); ready to use means with
		/// content. Then the required tags and the search text (in title or description).
		/// </summary>
		static List<SteamStandIn.WorkshopItem> Match(SteamStandIn.WorkshopQuery query, CSteamID user)
		{
			var matches = new List<SteamStandIn.WorkshopItem>();
			if (query.Ids != null)
			{
				foreach (var id in query.Ids)
				{
					var item = SteamStandIn.FindWorkshopItem(id.m_PublishedFileId);
					if (item != null)
						matches.Add(item);
				}

				return matches;
			}

			var friends = SteamStandIn.FindUser(user).Friends;
			foreach (var item in SteamStandIn.WorkshopItems)
			{
				bool listed;
				if (query.AllItems)
				{
					listed = item.Owner == user
						|| item.Visibility == ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic
						|| (item.Visibility == ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityFriendsOnly && friends.Contains(item.Owner));
				}
				else
				{
					listed = query.List == EUserUGCList.k_EUserUGCList_Published ? item.Owner == query.User : item.Subscribers.ContainsKey(query.User);
				}

				listed = listed && item.App == query.App
					&& (query.Type != EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items_ReadyToUse || item.Content.Length > 0)
					&& query.RequiredTags.TrueForAll(t => item.Tags.Contains(t))
					&& (string.IsNullOrEmpty(query.SearchText)
						|| item.Title.IndexOf(query.SearchText, StringComparison.OrdinalIgnoreCase) >= 0
						|| item.Description.IndexOf(query.SearchText, StringComparison.OrdinalIgnoreCase) >= 0);
				if (listed)
					matches.Add(item);
			}

			if (!query.AllItems && query.List == EUserUGCList.k_EUserUGCList_Subscribed)
				matches.Sort((a, b) => b.Subscribers[query.User].CompareTo(a.Subscribers[query.User]));
			else
				matches.Reverse();

			return matches;
		}
	}
}
