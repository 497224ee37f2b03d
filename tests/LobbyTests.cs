/*
 * Runs two or three players through the lobby matchmaking services: creating, advertising,
 * updating, listing, joining, leaving, host migration, avatar loading and invites. Run starts and
 * executes a request inside the player's Do and then waits on that player until it completes,
 * returning it for status checks. Results are checked through the returned lobby objects and also
 * by reading published lobby and member data with SteamMatchmaking on the reading player's own
 * thread. The same lobby object is cast to ILobbyBeacon, ILobbySession or IPlayerGroupProxy as
 * each check needs. Each test resets TestWorld first, and the players are disposed when the method
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Carbon.Online.Profile;

using Example;

using Steamworks;

using Xunit;

namespace Tests
{
    /// <summary>
    /// Lobbies between two players (Ada hosts, Grace browses and joins), each on its own thread.
    /// </summary>
    public class LobbyTests
    {
        /// <summary>
        /// Returns the request whether it succeeded or failed, so callers check Status themselves.
        /// A request that never completes fails the assert.
        /// </summary>
        static R Run<R>(Player p, Func<Host, R> start) where R : IRequest
        {
            var request = p.Do(h => { var r = start(h); r.Execute(); return r; });
            Assert.True(p.WaitUntil(h => request.IsComplete()));
            return request;
        }

        /// <summary>
        /// A single custom key, which is published as lobby data under "mode".
        /// </summary>
        static readonly Dictionary<string, string> Bo3 = new Dictionary<string, string> { { "mode", "bo3" } };

        static ulong Ada { get { return TestWorld.Ada.m_SteamID; } }

        static ulong Grace { get { return TestWorld.Grace.m_SteamID; } }

        /// <summary>
        /// Lobby ids are decimal numbers; ulong.Parse throws on any other string.
        /// </summary>
        static CSteamID Sid(ILobbyBeacon lobby) { return new CSteamID(ulong.Parse(lobby.Id)); }

        static IMatchMakingClientService Mm(Host h) { return h.Provider.MatchMaking; }

        static IMatchMakingHostService MmHost(Host h) { return h.Provider.MatchMakingHost; }

        static ILobbyBeacon Create(Player p, Beacon beacon)
        {
            var request = Run(p, h => MmHost(h).CreateLobby(beacon));
            Assert.Equal(RequestStatus.Success, request.Status);
            // The request's result is used as the lobby beacon; later tests cast the same object
            // to a session or a group proxy.
            return (ILobbyBeacon)request.Result;
        }

        static IRequest<ILobbySession> Join(Player p, string lobbyId)
        {
            return Run(p, h => Mm(h).JoinLobby(new Beacon { Id = lobbyId }));
        }

        // The enter response of a refused join.
        static EChatRoomEnterResponse Refusal(Player p, string lobbyId)
        {
            // The join must fail, and its ErrorCode holds the Steam enter response.
            var join = Join(p, lobbyId);
            Assert.Equal(RequestStatus.Failed, join.Status);
            return (EChatRoomEnterResponse)join.Error.ErrorCode;
        }

        // A lobby's published value, as the calling player's Steam client reads it.
        static string Data(ILobbyBeacon lobby, string key)
        {
            // Must run inside a Do, because the value is read through that player's Steam client.
            return SteamMatchmaking.GetLobbyData(Sid(lobby), key);
        }

        // The members a session shows, read on its player's thread.
        static ulong[] Members(ILobbyBeacon session)
        {
            // Member ids are parsed and sorted, so comparisons ignore the order in which players
            // joined.
            return ((ILobbySession)session).Members.Select(m => ulong.Parse(m.Id)).OrderBy(m => m).ToArray();
        }

        [Fact]
        public void HostCreatesAdvertisesUpdatesAndLeavesALobbyTickedOutsideGameplay()
        {
            TestWorld.Reset();
            using var a = new Player(TestWorld.Ada);
            // Unset fields keep Beacon's defaults: build 7, playlist "duel" and 4 slots.
            var lobby = Create(a, new Beacon { Name = "Ada's duel", HostPlayerName = "Ada", KeyValues = Bo3 });

            Assert.True(a.Do(h => lobby.IsHost));
            Assert.Equal(Ada, lobby.HostPlayerID.ID);
            // Enum states are published as numbers ("0") and joinability as "True". The custom key
            // appears under its own name.
            Assert.Equal(new[] { "Ada's duel", "7", "duel", "0", "0", "0", "True", "bo3" },
                new[] { "__sys__name", "__sys__build", "__sys__playlist", "__sys__state", "__sys__automatchstate", "__sys__matchtype", "__sys__joinable", "mode" }.Select(k => a.Do(h => Data(lobby, k))));
            // MatchMaking ticks the lobby: the host's team id is published as member data.
            Assert.True(a.WaitUntil(h => SteamMatchmaking.GetLobbyMemberData(Sid(lobby), TestWorld.Ada, "__member__teamid") == "-1"));

            // The closed state is published by the lobby's tick, which gameplay pauses.
            a.Do(h => Mm(h).SetInGameplay(true));
            // While in gameplay, the lobby's tick is paused; the next steps check that the closed
            // state waits for it.
            Assert.True(a.Do(h => Mm(h).IsInGamePlay()));
            // AdvertiseLobby with an existing id updates that lobby and returns the same object.
            var closed = Run(a, h => MmHost(h).AdvertiseLobby(lobby.Id, new Beacon { JoinState = LobbyJoinableState.Closed }));
            Assert.Same(lobby, closed.Result);
            // This wait must time out after 0.5: during gameplay the closed state ("4") is not
            // published.
            Assert.False(a.WaitUntil(h => Data(lobby, "__sys__state") == "4", 0.5));
            a.Do(h => Mm(h).SetInGameplay(false));
            // Once gameplay ends, the tick runs again and publishes the closed state.
            Assert.True(a.WaitUntil(h => Data(lobby, "__sys__state") == "4"));

            // UpdateLobby on an existing id also returns the same lobby object, and its reopening
            // is published as "0".
            var reopened = Run(a, h => MmHost(h).UpdateLobby(lobby.Id, new Beacon { JoinState = LobbyJoinableState.Open }));
            Assert.Same(lobby, reopened.Result);
            Assert.True(a.WaitUntil(h => Data(lobby, "__sys__state") == "0"));

            // A null id creates a new lobby instead of updating one.
            var created = Run(a, h => MmHost(h).AdvertiseLobby(null, new Beacon { Name = "second" }));
            Assert.NotEqual(lobby.Id, ((ILobbyBeacon)created.Result).Id);

            // A null beacon leaves the lobby: the request succeeds with a null result.
            var left = Run(a, h => MmHost(h).AdvertiseLobby(lobby.Id, null));
            Assert.Equal(RequestStatus.Success, left.Status);
            Assert.Null(left.Result);
            // After the lobby has been left, LeaveLobby returns null rather than a request, and
            // the lobby has no members.
            Assert.Null(a.Do(h => Mm(h).LeaveLobby(lobby.Id)));
            Assert.Equal(0, a.Do(h => SteamMatchmaking.GetNumLobbyMembers(Sid(lobby))));
        }

        [Fact]
        public void ListShowsOpenCasualLobbiesOfTheBuildAndPlaylistOnly()
        {
            TestWorld.Reset();
            using var a = new Player(TestWorld.Ada);
            using var b = new Player(TestWorld.Grace);
            // Ada creates nine lobbies, stored by name. Each one differs from "open" in a single
            // field that the list filter checks.
            var lobbies = new[]
            {
                new Beacon { Name = "open", HostPlayerName = "Ada", KeyValues = Bo3 },
                new Beacon { Name = "accepting", JoinState = LobbyJoinableState.AcceptingPlayers },
                new Beacon { Name = "closing", JoinState = LobbyJoinableState.CloseInProgress },
                new Beacon { Name = "private", JoinState = LobbyJoinableState.WaitingForPlayers },
                new Beacon { Name = "closed" },
                new Beacon { Name = "old build", Build = 6 },
                new Beacon { Name = "ffa", Playlist = "ffa" },
                new Beacon { Name = "ranked", MatchType = MatchType.Ranked },
                new Beacon { Name = "automatch", AutomatchState = AutomatchState.SearchingForOpponents },
            }.ToDictionary(x => x.Name, x => Create(a, x));
            // "closed" is closed after creation, and the list only runs once the closed state has
            // been published.
            Run(a, h => MmHost(h).AdvertiseLobby(lobbies["closed"].Id, new Beacon { JoinState = LobbyJoinableState.Closed }));
            Assert.True(a.WaitUntil(h => Data(lobbies["closed"], "__sys__state") == "4"));

            // Grace's own new lobby publishes its data (each write a LobbyDataUpdate_t to her) just
            // before her list comes back: the list still ends with the lobbies.
            var list = b.Do(h =>
            {
                // Grace's own lobby uses playlist "ffa", so it never matches the filter. Its
                // creation is executed but not awaited, so its data updates arrive while the list
                // request is pending.
                MmHost(h).CreateLobby(new Beacon { Name = "mine", Playlist = "ffa" }).Execute();
                var r = Mm(h).ListLobbies(7, "duel", null, 0, 20);
                r.Execute();
                return r;
            });
            Assert.True(b.WaitUntil(h => list.IsComplete()));
            Assert.Equal(RequestStatus.Success, list.Status);
            // The result is sorted because list order is not asserted. Lobbies that are waiting
            // for players, closed, on another build or playlist, ranked or automatching are all
            // left out.
            Assert.Equal(new[] { "accepting", "closing", "open" }, list.Result.Select(l => l.Name).OrderBy(n => n));
            var open = list.Result.Single(l => l.Name == "open");
            // The listed entry carries the host, one active slot of four and the custom key.
            Assert.Equal(new object[] { lobbies["open"].Id, Ada, "Ada", 7, "duel", MatchType.Casual, LobbyJoinableState.Open, 4, 1, "bo3" },
                new object[] { open.Id, open.HostPlayerID.ID, open.HostPlayerName, open.Build, open.Playlist, open.MatchType, open.JoinState, open.SlotsMaximum, open.SlotsActive, open.KeyValues.Single().Value });

            // Waiting for players makes the lobby private: hidden from the list, yet joinable by id.
            // Closed makes it invisible and refuses the join.
            Assert.Equal(RequestStatus.Success, Join(b, lobbies["private"].Id).Status);
            // A closed lobby refuses the join with NotAllowed.
            Assert.Equal(EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed, Refusal(b, lobbies["closed"].Id));
        }

        [Fact]
        public void MembersSeeEachOtherJoinAndLeave()
        {
            TestWorld.Reset();
            using var a = new Player(TestWorld.Ada);
            using var b = new Player(TestWorld.Grace);
            // Two slots, so the lobby holds exactly Ada and Grace.
            var lobby = Create(a, new Beacon { Name = "duel", SlotsMaximum = 2 });
            var left = new List<ulong>();
            // The game's lobby layer opens the group on both sides (presence over lobby chat).
            a.Do(h => { ((IPlayerGroupProxy)lobby).Create(2, false); ((IPlayerGroupProxy)lobby).OnPlayerLeave += p => left.Add(p.ID); });

            var join = Join(b, lobby.Id);
            Assert.Equal(RequestStatus.Success, join.Status);
            var session = (ILobbyBeacon)join.Result;
            // Grace also joins the group on her session; Ada's IsMember check below depends on
            // that group presence.
            b.Do(h => ((IPlayerGroupProxy)session).Join());
            // The joined session reports the lobby's id, host and name, and IsHost is false for
            // Grace.
            Assert.Equal(new object[] { lobby.Id, Ada, false, "duel" }, b.Do(h => new object[] { session.Id, session.HostPlayerID.ID, session.IsHost, session.Name }));
            var both = new[] { Ada, Grace };
            Assert.True(b.WaitUntil(h => Members(session).SequenceEqual(both)));
            Assert.True(a.WaitUntil(h => Members(lobby).SequenceEqual(both) && ((IPlayerGroupProxy)lobby).IsMember(new NetworkPlayerID(Grace))));

            // A lobby with one slot is already full with Ada in it, so Grace is refused with Full.
            var full = Create(a, new Beacon { Name = "solo", SlotsMaximum = 1 });
            Assert.Equal(EChatRoomEnterResponse.k_EChatRoomEnterResponseFull, Refusal(b, full.Id));

            // The first leave succeeds, and a second leave on the same id returns null rather than
            // a request.
            Assert.Equal(RequestStatus.Success, Run(b, h => Mm(h).LeaveLobby(session.Id)).Status);
            Assert.Null(b.Do(h => Mm(h).LeaveLobby(session.Id)));
            // Ada's OnPlayerLeave fires exactly once, for Grace.
            Assert.True(a.WaitUntil(h => Members(lobby).SequenceEqual(new[] { Ada }) && left.SequenceEqual(new[] { Grace })));
        }

        [Fact]
        public void HostMigrationIsSeenByBothMembers()
        {
            TestWorld.Reset();
            using var a = new Player(TestWorld.Ada);
            using var b = new Player(TestWorld.Grace);
            var lobby = Create(a, new Beacon { Name = "duel", KeyValues = Bo3 });

            // Details for a player who is not in the lobby.
            var d = Run(b, h => Mm(h).GetLobbyDetails(lobby.Id)).Result;
            // Details read by a player who is not in the lobby match what Ada published, with one
            // active slot.
            Assert.Equal(new object[] { "duel", 7, "duel", 4, 1, Ada, "bo3" },
                new object[] { d.Name, d.Build, d.Playlist, d.SlotsMaximum, d.SlotsActive, d.HostPlayerID.ID, d.KeyValues.Single().Value });
            // A name instead of a numeric id gives null rather than a request.
            Assert.Null(b.Do(h => Mm(h).GetLobbyDetails("duel")));
            // A lobby that does not exist: the request fails.
            Assert.Equal(RequestStatus.Failed, Run(b, h => Mm(h).GetLobbyDetails((Sid(lobby).m_SteamID + 1).ToString())).Status);

            // The handlers below are attached after Grace joins, so they only record migrations.
            var session = (ILobbyBeacon)Join(b, lobby.Id).Result;
            var aSaw = new List<ulong>();
            var bSaw = new List<ulong>();
            // Each handler records the id of the new host from every migration it sees.
            a.Do(h => ((IPlayerGroupProxy)lobby).OnHostMigrated += (g, from, to) => aSaw.Add(to.ID));
            b.Do(h => ((IPlayerGroupProxy)session).OnHostMigrated += (g, from, to) => bSaw.Add(to.ID));

            // Only the owner may hand the lobby over.
            Assert.Equal(RequestStatus.Failed, Run(b, h => MmHost(h).ChangeLobbyHost(lobby.Id, new NetworkPlayerID(Grace))).Status);
            // Ada, as owner, hands the lobby over. Both sides then see Grace as host, and Ada's
            // handler records her.
            var change = Run(a, h => MmHost(h).ChangeLobbyHost(lobby.Id, new NetworkPlayerID(Grace)));
            Assert.Equal(RequestStatus.Success, change.Status);
            Assert.True(b.WaitUntil(h => session.IsHost && bSaw.SequenceEqual(new[] { Grace })));
            Assert.True(a.WaitUntil(h => !lobby.IsHost && lobby.HostPlayerID.ID == Grace && aSaw.SequenceEqual(new[] { Grace })));

            // The host leaves: the other member becomes host.
            Run(b, h => Mm(h).LeaveLobby(session.Id));
            // When Grace, now the host, leaves, host status returns to Ada, and her handler
            // records her own id last.
            Assert.True(a.WaitUntil(h => lobby.IsHost && aSaw.Last() == Ada));
        }

        [Fact]
        public void JoinerLoadsEachMembersOwnAvatar()
        {
            TestWorld.Reset();
            // Linus is nobody's friend: his client has no other member's avatar cached.
            var linus = SteamStandIn.AddUser(76561198000000003, "Linus", "FI");
            using var a = new Player(TestWorld.Ada);
            using var b = new Player(TestWorld.Grace);
            using var c = new Player(linus);
            var lobby = Create(a, new Beacon { Name = "trio" });
            Join(b, lobby.Id);
            // Linus joins only after Grace sees team ids published for both earlier members.
            Assert.True(b.WaitUntil(h => new[] { TestWorld.Ada, TestWorld.Grace }.All(m => SteamMatchmaking.GetLobbyMemberData(Sid(lobby), m, "__member__teamid") == "-1")));

            // The stand-in paints each avatar with the low byte of its user's id.
            var session = (ILobbySession)Join(c, lobby.Id).Result;
            // Avatars load asynchronously, so the wait ends once all three members have one.
            Assert.True(c.WaitUntil(h => session.Members.Count() == 3 && session.Members.All(m => ((IPlayerProfile)m).Avatar != null)));
            // Casting each parsed id to byte keeps its low 8 bits. Every member must show its own
            // avatar, so swapped avatars fail this check.
            Assert.All(c.Do(h => session.Members.ToArray()), m => Assert.Equal((byte)ulong.Parse(m.Id), ((IPlayerProfile)m).Avatar.RawData[0]));
        }

        [Fact]
        public void InvitePickedInTheDialogReachesTheRegisteredFriend()
        {
            TestWorld.Reset();
            using var a = new Player(TestWorld.Ada);
            using var b = new Player(TestWorld.Grace);
            var lobby = Create(a, new Beacon { Name = "duel" });
            var invites = new List<ulong[]>();
            // Each invite Grace receives is recorded as a pair of lobby id and friend id.
            b.Do(h => Mm(h).OnReceiveFriendInvited += (l, f) => invites.Add(new[] { l, f }));

            // InvitePlayer succeeds on Ada, and PickInvitee then plays Grace being picked in the
            // dialog.
            Assert.Equal(RequestStatus.Success, Run(a, h => Mm(h).InvitePlayer(lobby.Id)).Status);
            SteamStandIn.PickInvitee(TestWorld.Ada, TestWorld.Grace);
            // The predicate is always false, so this simply waits 0.2 while Grace has not
            // registered for invites. The later Single check shows that this first pick raised
            // nothing.
            b.WaitUntil(h => false, 0.2);
            // Only after this registration does a second pick reach Grace's handler.
            b.Do(h => Mm(h).RegisterInvitedEvent());
            SteamStandIn.PickInvitee(TestWorld.Ada, TestWorld.Grace);
            Assert.True(b.WaitUntil(h => invites.Count > 0));
            // No "+connect_lobby" on a test's command line: asking for it raises nothing more.
            b.Do(h => Mm(h).NotifyReceiveFriendInvited());
            // Exactly one invite arrives: the lobby's id together with Ada as the friend.
            Assert.Equal(new[] { ulong.Parse(lobby.Id), Ada }, b.Do(h => invites.Single()));
        }
    }
}
