/*
 * Drives the host's profile, social, authentication, analytics and status services against users
 * and state set in SteamStandIn. Each test resets the world first and shuts the provider down
 * last. Requests are created, started with Execute, and completed only by pumping host frames.
 * LocalProfile reads a non-public property through reflection, so one test can check that the
 * service keeps the same profile object the request returns.
 */
using System;
using System.Linq;
using System.Reflection;

using Carbon.Online;
using Carbon.Online.Profile;

using Example;

using Steamworks;

using Systems.Online.Network;

using Xunit;

namespace Tests
{
    /// <summary>
    /// Local profile, friends, authentication, analytics and online status through the provider.
    /// </summary>
    public class ProfileSocialTests
    {
        static IPlayerProfile LocalProfile(Host host)
        {
            var service = host.Provider.Profiles;
            // The property is non-public, so it is fetched by reflection. If it is renamed,
            // GetProperty returns null and the next line throws.
            var property = service.GetType().GetProperty("LocalProfile", BindingFlags.Instance | BindingFlags.NonPublic);
            return (IPlayerProfile)property.GetValue(service);
        }

        /// <summary>
        /// Both paths: persona and avatar already there, and (after ForgetPersona) persona not
        /// cached and avatar still loading, with another user's persona and avatar events
        /// arriving around the local player's own; the avatar rows come out bottom-up.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LocalProfileHasNameAndBottomUpAvatar(bool forget)
        {
            TestWorld.Reset();
            // A 2 x 3 image at 4 bytes per pixel gives 24 bytes numbered 0 to 23, so each row is 8
            // bytes.
            var pixels = Enumerable.Range(0, 2 * 3 * 4).Select(i => (byte)i).ToArray();
            SteamStandIn.SetAvatar(TestWorld.Ada, 2, 3, pixels);
            var host = new Host();
            if (forget)
            {
                // Leaves Ada's persona uncached so the request has to wait. Asking for Grace's
                // information then raises unrelated events that the task must ignore.
                SteamStandIn.ForgetPersona(TestWorld.Ada);
                SteamFriends.RequestUserInformation(TestWorld.Grace, true);
            }

            var request = host.Provider.Profiles.GetPlayerProfile();
            IPlayerProfile kept = null;
            // Captures the service's local profile at the moment of success, for the Assert.Same
            // below.
            request.StateChanged += (r, s) => { if (s == RequestStatus.Success) kept = LocalProfile(host); };
            var graceAvatarSeen = false;
            // Records whether an avatar-loaded event for Grace has fired.
            Callback<AvatarImageLoaded_t>.Create(e => graceAvatarSeen |= e.m_steamID == TestWorld.Grace);
            Assert.True(request.Execute());
            host.Frame();
            // A cached persona completes within one frame; a forgotten one keeps the request
            // executing.
            Assert.Equal(forget ? RequestStatus.Executing : RequestStatus.Success, request.Status);
            if (forget)
            {
                // Grace's persona and avatar events reach the task while it waits for Ada's.
                Assert.Equal(-1, SteamFriends.GetLargeFriendAvatar(TestWorld.Grace));
                Assert.True(host.PumpUntil(() => graceAvatarSeen));
                Assert.Equal(RequestStatus.Executing, request.Status);
            }

            Assert.True(host.PumpUntil(() => request.IsComplete()));
            Assert.Equal(RequestStatus.Success, request.Status);
            Assert.Same(request.Result, kept);
            Assert.Equal("Ada", request.Result.DisplayName);
            Assert.Equal(TestWorld.Ada.m_SteamID.ToString(), request.Result.Id);
            var avatar = request.Result.Avatar;
            Assert.Equal(2, avatar.Width);
            Assert.Equal(3, avatar.Height);
            // The rows are reversed: bytes 16 to 23 (the last row) come first, then 8 to 15, then
            // 0 to 7.
            var bottomUp = pixels.Skip(16).Concat(pixels.Skip(8).Take(8)).Concat(pixels.Take(8)).ToArray();
            Assert.Equal(bottomUp, avatar.RawData);
            host.Provider.Shutdown();
        }

        [Fact]
        public void FriendListHasFriendsWithNames()
        {
            TestWorld.Reset();
            var linus = SteamStandIn.AddUser(76561198000000003, "Linus");
            SteamStandIn.MakeFriends(TestWorld.Ada, linus);
            // A blocked user is on Steam's list but is no friend.
            SteamStandIn.Block(TestWorld.Ada, SteamStandIn.AddUser(76561198000000004, "Mallory"));
            var host = new Host();

            var request = host.Provider.Social.GetFriendList();
            request.Execute();
            Assert.True(host.PumpUntil(() => request.IsComplete()));

            Assert.Equal(RequestStatus.Success, request.Status);
            // Mallory is absent: a blocked user on Steam's list is filtered out.
            Assert.Equal(new[] { "Linus", "Grace" }, request.Result.Select(p => p.DisplayName));
            Assert.Equal(new[] { linus.m_SteamID.ToString(), TestWorld.Grace.m_SteamID.ToString() }, request.Result.Select(p => p.Id));
            host.Provider.Shutdown();
        }

        [Theory]
        [InlineData(false, "friendadd")]
        [InlineData(true, "friendremove")]
        public void FriendActionOpensTheOverlay(bool remove, string page)
        {
            TestWorld.Reset();
            var host = new Host();
            var social = host.Provider.Social;
            var id = TestWorld.Grace.m_SteamID.ToString();

            // Both actions succeed by opening the Steam overlay on a friend page targeted at
            // Grace.
            var request = remove ? social.RemoveFriend(id) : social.AddFriend(id);
            request.Execute();
            Assert.True(host.PumpUntil(() => request.IsComplete()));

            Assert.Equal(RequestStatus.Success, request.Status);
            var overlay = SteamStandIn.LastOverlay(TestWorld.Ada);
            Assert.Equal(page, overlay.Page);
            Assert.Equal(TestWorld.Grace, overlay.Target);
            // The ID must parse as a numeric Steam ID. A display name throws FormatException at
            // once, not through the request.
            Assert.Throws<FormatException>(() => remove ? social.RemoveFriend("Grace") : social.AddFriend("Grace"));
            host.Provider.Shutdown();
        }

        /// <summary>
        /// Two sessions at once: each ends with the hex of its own fresh ticket. Logged off,
        /// Steam refuses the ticket and the session fails.
        /// </summary>
        [Fact]
        public void AuthenticationGivesTheTicketAsHex()
        {
            TestWorld.Reset();
            var host = new Host();
            // Two sessions started together must each receive their own ticket.
            var first = host.Provider.Authentication.AuthenticateSession(null);
            var second = host.Provider.Authentication.AuthenticateSession(null);
            first.Execute();
            second.Execute();
            Assert.True(host.PumpUntil(() => first.IsComplete() && second.IsComplete()));

            var handles = new uint[2];
            foreach (var request in new[] { first, second })
            {
                Assert.Equal(RequestStatus.Success, request.Status);
                var session = request.Result;
                // The access token is the ticket's bytes as dash-separated hex pairs, so splitting
                // on - and parsing base 16 gives back the 32 raw bytes.
                var ticket = session.AccessToken.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray();
                Assert.Equal(32, ticket.Length);
                // The ticket begins with the user's 64-bit Steam ID, and bytes 12 to 15 hold the
                // ticket handle read below.
                Assert.Equal(TestWorld.Ada.m_SteamID, BitConverter.ToUInt64(ticket, 0));
                // The refresh token repeats the access token, and the expiry is 18000 seconds,
                // which is five hours.
                Assert.Equal(session.AccessToken, session.RefreshToken);
                Assert.Equal(18000, session.ExpireInSeconds);
                handles[request == first ? 0 : 1] = BitConverter.ToUInt32(ticket, 12);
            }

            // In Steamworks a zero ticket handle is invalid; the two sessions must also differ.
            Assert.NotEqual(0u, handles[0]);
            Assert.NotEqual(handles[0], handles[1]);

            SteamStandIn.SetLoggedOn(TestWorld.Ada, false);
            var refused = host.Provider.Authentication.AuthenticateSession(null);
            refused.Execute();
            Assert.True(host.PumpUntil(() => refused.IsComplete()));
            Assert.Equal(RequestStatus.Failed, refused.Status);
            host.Provider.Shutdown();
        }

        [Fact]
        public void PublishMetricsIsUnavailable()
        {
            TestWorld.Reset();
            var host = new Host();
            var request = host.Provider.Analytics.PublishMetrics(null);

            // Execute returns true even though the request ends at once as Cancelled with
            // FeatureUnavailable; no frames are needed.
            Assert.True(request.Execute());
            Assert.Equal(RequestStatus.Cancelled, request.Status);
            Assert.Equal(ErrorReason.FeatureUnavailable, request.Error.Reason);
            host.Provider.Shutdown();
        }

        [Fact]
        public void StatusFollowsTheLogOn()
        {
            TestWorld.Reset();
            var host = new Host();
            Assert.Equal(OnlineServiceStatus.Online, host.Provider.Status);

            // Cast to NetworkService to reach its connection manager.
            var connections = ((NetworkService)host.Provider.Networking).ConnectionManager;
            SteamStandIn.SetLoggedOn(TestWorld.Ada, false);
            // One frame is enough for Status to follow the log-on change; the matchmaking
            // connection follows within three seconds.
            host.Frame();
            Assert.Equal(OnlineServiceStatus.Offline, host.Provider.Status);
            Assert.True(host.PumpUntil(() => !connections.IsMatchMakingConnected, 3));

            SteamStandIn.SetLoggedOn(TestWorld.Ada, true);
            host.Frame();
            Assert.Equal(OnlineServiceStatus.Online, host.Provider.Status);
            Assert.True(host.PumpUntil(() => connections.IsMatchMakingConnected, 3));
            host.Provider.Shutdown();
        }
    }
}
