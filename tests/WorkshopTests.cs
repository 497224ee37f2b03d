/*
 * Runs the UGC service of both providers against workshop data seeded through SteamStandIn, with
 * Ada as the acting user. Rig hides the difference between SteamToolServiceProvider and a Host: it
 * keeps the UGC service, a per-frame callback and a shutdown callback. Its Run and Items methods
 * start a request and pump frames on the test thread until it completes. The tests cover creating,
 * editing, querying and deleting items, ownership and logon errors, and the visibility mapping in
 * UGCUtils. They also cover paged tag queries with author names, installed items, status events
 * filtered by app, and overlay URLs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Carbon.Online;
using Carbon.Online.UGC;

using Example;

using Steamworks;

using Systems.Online.Steam;
using Systems.Online.Steam.UGC;

using Xunit;

namespace Tests
{
    /// <summary>
    /// Workshop jobs from SteamServiceProvider (and SteamToolServiceProvider) as Ada.
    /// </summary>
    public class WorkshopTests
    {
        /// <summary>
        /// StatusEventsComeFromUpdateForThisAppOnly gives this app id to an item that it expects to
        /// raise no status events.
        /// </summary>
        const uint kOtherApp = 480;

        /// <summary>
        /// Ada's workshop from either provider, pumped on the test thread.
        /// </summary>
        sealed class Rig : IDisposable
        {
            public readonly IUGCService UGC;
            /// <summary>
            /// These hold the chosen provider's per-frame update and its shutdown, so PumpUntil and
            /// Dispose work the same way for both providers.
            /// </summary>
            readonly Action mFrame;
            readonly Action mShutdown;

            public Rig(bool tool)
            {
                // The tool provider is updated directly; otherwise the Host's Frame drives the
                // game provider.
                if (tool)
                {
                    var provider = new SteamToolServiceProvider();
                    UGC = provider.UGC;
                    mFrame = provider.Update;
                    mShutdown = provider.Shutdown;
                }
                else
                {
                    var host = new Host();
                    UGC = host.Provider.UGC;
                    mFrame = host.Frame;
                    mShutdown = host.Provider.Shutdown;
                }
            }

            public bool PumpUntil(Func<bool> done)
            {
                var clock = Stopwatch.StartNew();
                // Pumps one frame and then sleeps 2 ms, repeating until done holds or 10 seconds
                // pass. The final done() call checks again, so a condition met on the last frame
                // still counts.
                while (!done() && clock.Elapsed.TotalSeconds < 10)
                {
                    mFrame();
                    Thread.Sleep(2);
                }
                return done();
            }

            public IRequest<T> Run<T>(IRequest<T> request)
            {
                request.Execute();
                Assert.True(PumpUntil(() => request.IsComplete()));
                return request;
            }

            /// <summary>
            /// Asserts success before reading Result, then turns the enumerable into a list so that
            /// callers can count and index it.
            /// </summary>
            public List<UGCItemInfo> Items(IRequest<IEnumerable<UGCItemInfo>> query)
            {
                Assert.Equal(RequestStatus.Success, Run(query).Status);
                return query.Result.ToList();
            }

            public void Dispose()
            {
                // The using declarations in each test depend on this to shut the provider down.
                mShutdown();
            }
        }

        /// <summary>
        /// Reads the arguments as key, value pairs; a later duplicate key overwrites the earlier
        /// value. An odd count throws IndexOutOfRangeException when the last key has no value after
        /// it.
        /// </summary>
        static Dictionary<string, string> Tags(params string[] pairs)
        {
            var tags = new Dictionary<string, string>();
            for (var i = 0; i < pairs.Length; i += 2)
                tags[pairs[i]] = pairs[i + 1];
            return tags;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateEditQueryAndDelete(bool tool)
        {
            TestWorld.Reset();
            // Grace's item has the same mode=duel tag, so the per-user query must leave it out,
            // while the all-items tag query counts two.
            SteamStandIn.AddWorkshopItem(TestWorld.Grace, "Grace's duel", "maps/g", Tags("mode", "duel"));
            using var rig = new Rig(tool);

            var create = rig.Run(rig.UGC.CreateItem());
            Assert.Equal(RequestStatus.Success, create.Status);
            var id = create.Result;

            var info = new UGCItemInfo
            {
                ID = id, Name = "Canyon", Description = "A dusty duel map", Visibility = UGCItemVisibility.FriendsOnly,
                ContentLocation = "maps/canyon", PreviewImageLocation = "maps/canyon.png", KeyValueTags = Tags("mode", "duel")
            };
            Assert.Equal(RequestStatus.Success, rig.Run(rig.UGC.EditItem(info, "first")).Status);
            SteamStandIn.InstallItem(TestWorld.Ada, id);

            var mine = Assert.Single(rig.Items(rig.UGC.QueryUserPublishedItemsByKeyValueTag("mode", "duel")));
            Assert.Equal((id, "Canyon", "A dusty duel map", UGCItemVisibility.FriendsOnly, "maps/canyon", "Ada"),
                (mine.ID, mine.Name, mine.Description, mine.Visibility, mine.ContentLocation, mine.AuthorName));
            Assert.Equal(Tags("mode", "duel"), mine.KeyValueTags);
            // Reads the preview back through SteamRemoteStorage, using the item id as the UGC
            // handle; only the file name of maps/canyon.png is expected.
            Assert.True(SteamRemoteStorage.GetUGCDetails(new UGCHandle_t { m_UGCHandle = id }, out _, out var preview, out _, out _));
            Assert.Equal("canyon.png", preview);

            // Text search is expected to ignore case: DUSTY matches the lowercase word in the
            // description.
            Assert.Equal(new[] { id }, rig.Items(rig.UGC.QueryAllItemsByText("DUSTY")).Select(i => i.ID));
            Assert.Equal(2, rig.Items(rig.UGC.QueryAllItemsByKeyValueTag("mode", "duel")).Count);

            Assert.Equal(RequestStatus.Success, rig.Run(rig.UGC.DeleteItem(id)).Status);
            // Once deleted, the item drops out of both the per-user query and the text query.
            Assert.Empty(rig.Items(rig.UGC.QueryUserPublishedItemsByKeyValueTag("mode", "duel")));
            Assert.Empty(rig.Items(rig.UGC.QueryAllItemsByText("dusty")));
        }

        [Fact]
        public void EditReplacesTheListedTagsAndFailsOnAnotherUsersItem()
        {
            TestWorld.Reset();
            var id = SteamStandIn.AddWorkshopItem(TestWorld.Ada, "Lake", "maps/lake", Tags("mode", "duel", "size", "small"));
            var graces = SteamStandIn.AddWorkshopItem(TestWorld.Grace, "Hill", "maps/hill");
            using var rig = new Rig(false);

            // The edit lists only mode, yet the test expects size=small to survive, so a listed
            // tag replaces the value under the same key and unlisted tags stay.
            var edit = new UGCItemInfo { ID = id, Name = "Lake", Description = "", ContentLocation = "maps/lake", KeyValueTags = Tags("mode", "team") };
            Assert.Equal(RequestStatus.Success, rig.Run(rig.UGC.EditItem(edit, "retag")).Status);
            Assert.Empty(rig.Items(rig.UGC.QueryAllItemsByKeyValueTag("mode", "duel")));
            var item = Assert.Single(rig.Items(rig.UGC.QueryAllItemsByKeyValueTag("mode", "team")));
            Assert.Equal(Tags("size", "small", "mode", "team"), item.KeyValueTags);

            // The same edit object is reused with Grace's id, so editing and deleting another
            // user's item must both fail. Editing id 1, which the test treats as an unknown item,
            // must fail as well.
            edit.ID = graces;
            var refused = rig.Run(rig.UGC.EditItem(edit, "not mine"));
            Assert.Equal(RequestStatus.Error, refused.Status);
            Assert.Equal(RequestStatus.Error, rig.Run(rig.UGC.DeleteItem(graces)).Status);
            edit.ID = 1;
            Assert.Equal(RequestStatus.Error, rig.Run(rig.UGC.EditItem(edit, "no such item")).Status);
            // With Ada logged off, even CreateItem, which names no item, must fail.
            SteamStandIn.SetLoggedOn(TestWorld.Ada, false);
            Assert.Equal(RequestStatus.Error, rig.Run(rig.UGC.CreateItem()).Status);
        }

        [Theory]
        [InlineData(UGCItemVisibility.Public, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic)]
        [InlineData(UGCItemVisibility.FriendsOnly, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityFriendsOnly)]
        [InlineData(UGCItemVisibility.Private, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate)]
        [InlineData(UGCItemVisibility.Private, (ERemoteStoragePublishedFileVisibility)3)]
        public void VisibilityMapsBothWays(UGCItemVisibility visibility, ERemoteStoragePublishedFileVisibility steam)
        {
            // Each row checks the mapping from the Steam value to the UGC value. The reverse
            // mapping is checked only when Enum.IsDefined accepts the Steam value, and the last
            // row expects the cast 3 to map to Private.
            Assert.Equal(visibility, UGCUtils.GetUGCItemVisibility(steam));
            if (Enum.IsDefined(steam))
                Assert.Equal(steam, UGCUtils.GetSteamUGCItemVisibility(visibility));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void QueryByTagReadsEveryPageAndResolvesAuthors(bool tool)
        {
            TestWorld.Reset();
            var linus = SteamStandIn.AddUser(76561198000000003, "Linus");
            // Grace gets 59 items tagged duel, and one of them, Unready, has an empty content
            // location. Only 58 of Grace's items are expected back, so that one is dropped. Adding
            // Linus's two items gives 60 distinct items, which must all arrive across every page,
            // while the team map is excluded.
            for (var i = 0; i < 58; i++)
                SteamStandIn.AddWorkshopItem(TestWorld.Grace, "Map " + i, "maps/" + i, Tags("mode", "duel"));
            SteamStandIn.AddWorkshopItem(TestWorld.Grace, "Team map", "maps/t", Tags("mode", "team"));
            SteamStandIn.AddWorkshopItem(TestWorld.Grace, "Unready", "", Tags("mode", "duel"));
            SteamStandIn.AddWorkshopItem(linus, "Linus 1", "maps/l1", Tags("mode", "duel"));
            SteamStandIn.AddWorkshopItem(linus, "Linus 2", "maps/l2", Tags("mode", "duel"));
            using var rig = new Rig(tool);

            var items = rig.Items(rig.UGC.QueryAllItemsByKeyValueTag("mode", "duel"));
            Assert.Equal(60, items.Select(i => i.ID).Distinct().Count());
            Assert.Equal(58, items.Count(i => i.AuthorName == "Grace"));
            // Linus's items are expected newest first, since Linus 2 was added after Linus 1.
            Assert.Equal(new[] { "Linus 2", "Linus 1" }, items.Where(i => i.AuthorName == "Linus").Select(i => i.Name));
        }

        [Fact]
        public void InstalledItemsAreTheSubscribedOnesThatAreInstalled()
        {
            TestWorld.Reset();
            var installed = SteamStandIn.AddWorkshopItem(TestWorld.Grace, "Installed", "maps/a");
            var pending = SteamStandIn.AddWorkshopItem(TestWorld.Grace, "Downloading", "maps/b");
            SteamStandIn.SubscribeItem(TestWorld.Ada, installed);
            SteamStandIn.InstallItem(TestWorld.Ada, installed);
            SteamStandIn.SubscribeItem(TestWorld.Ada, pending);
            using var rig = new Rig(false);

            // Both items are subscribed, but only the one also installed is returned.
            var item = Assert.Single(rig.Items(rig.UGC.RetrieveInstalledItems()));
            Assert.Equal((installed, "maps/a", "Grace"), (item.ID, item.ContentLocation, item.AuthorName));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StatusEventsComeFromUpdateForThisAppOnly(bool tool)
        {
            TestWorld.Reset();
            var ours = SteamStandIn.AddWorkshopItem(TestWorld.Grace, "Ours", "maps/o", Tags("mode", "duel"));
            var other = SteamStandIn.AddWorkshopItem(TestWorld.Grace, "Other", "maps/x", null, kOtherApp);
            using var rig = new Rig(tool);
            var events = new List<(UGCItemInfo Item, bool On)>();
            rig.UGC.OnItemStatusChange += (item, on) => events.Add((item, on));

            // The other app's item is subscribed, installed and unsubscribed before ours, so the
            // single expected event shows that those changes raised none.
            SteamStandIn.SubscribeItem(TestWorld.Ada, other);
            SteamStandIn.InstallItem(TestWorld.Ada, other);
            SteamStandIn.UnsubscribeItem(TestWorld.Ada, other);
            SteamStandIn.SubscribeItem(TestWorld.Ada, ours);
            SteamStandIn.InstallItem(TestWorld.Ada, ours);
            // Events are expected only through the rig's frame updates, so the test pumps until
            // one arrives.
            Assert.True(rig.PumpUntil(() => events.Count > 0));
            var (installed, on) = Assert.Single(events);
            Assert.True(on);
            Assert.Equal((ours, "Ours", "maps/o", TestWorld.Grace.m_SteamID), (installed.ID, installed.Name, installed.ContentLocation, installed.AuthorID));
            Assert.Equal(Tags("mode", "duel"), installed.KeyValueTags);

            SteamStandIn.UnsubscribeItem(TestWorld.Ada, ours);
            Assert.True(rig.PumpUntil(() => events.Count > 1));
            Assert.Equal((ours, false), (events[1].Item.ID, events[1].On));
            // The removal event carries the id but no name, so a handler cannot rely on full item
            // details when an item is unsubscribed.
            Assert.Null(events[1].Item.Name);
            Assert.Equal(2, events.Count);
        }

        [Fact]
        public void OverlayPagesAndConstants()
        {
            TestWorld.Reset();
            using var rig = new Rig(false);

            // ViewItem and ViewPlatformTerms each open an overlay page, whose URL is read back for
            // Ada through LastOverlay.
            rig.UGC.ViewItem(100042);
            Assert.Equal("steam://url/CommunityFilePage/100042", SteamStandIn.LastOverlay(TestWorld.Ada).Url);
            rig.UGC.ViewPlatformTerms();
            Assert.Equal("http://steamcommunity.com/sharedfiles/workshoplegalagreement", SteamStandIn.LastOverlay(TestWorld.Ada).Url);
        }
    }
}
