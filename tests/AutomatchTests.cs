using System;
using System.Collections.Generic;
using System.Linq;

using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;

using Example;

using Game.Common.Legacy;

using Systems.Online.MatchMaking;

using Fit = Systems.Online.MatchMaking.LobbyEvaluationInfo.EvaluationResult;
using State = Carbon.Online.MatchMaking.AutomatchState;

using Steamworks;

using Xunit;
using Xunit.Abstractions;

namespace Tests
{
    public class AutomatchTests
    {
        /// <summary>
        /// xUnit's per-test output. Log writes here before the asserts that check completion, so
        /// the states each player went through still show when a test fails.
        /// </summary>
        private readonly ITestOutputHelper mOutput;

        public AutomatchTests(ITestOutputHelper output)
        {
            mOutput = output;
        }

        // The search the game asks for, or a searched lobby with its teams.
        private sealed class Lobby : IAutomatchLobby
        {
            /// <summary>
            /// Fixed values for every lobby built here. Only Playlist, AutomatchState, MatchType,
            /// TeamInfo and LocalTeamID are set per test, and LocalTeamID stays -1 unless a test
            /// sets it.
            /// </summary>
            public string Id => "";
            public string Name => "automatch";
            public int Build => 7;
            public string Playlist { get; set; }
            public LobbyJoinableState JoinState => LobbyJoinableState.Open;
            public AutomatchState AutomatchState { get; set; }
            public int SlotsActive => 0;
            public int SlotsMaximum => 4;
            public MatchType MatchType { get; set; }
            public string RankingStat => "";
            public IEnumerable<KeyValuePair<string, string>> KeyValues => null;
            public Suid SelectedMapID => Suid.Empty;
            /// <summary>
            /// Teams gives id 100 to the first member of team 0, so this host id matches that
            /// member.
            /// </summary>
            public NetworkPlayerID HostPlayerID => new NetworkPlayerID(100);
            public string HostPlayerName => "";
            public bool IsHost => false;
            public AutomatchTeamInfo[] TeamInfo { get; set; }
            public int LocalTeamID { get; set; } = -1;
            public object SharedLobbyData => null;
            public void Leave() { }

            // Teams of the given sizes; player 100, the host, heads team 0.
            public Lobby Teams(params int[] sizes)
            {
                // Member ids are 100 + 10 * team + index, as strings: Teams(2, 1) gives "100" and
                // "101" on team 0 and "110" on team 1. Ids stay distinct only while each team has
                // fewer than ten members. Returning this lets Teams follow an object initializer.
                TeamInfo = new AutomatchTeamInfo[sizes.Length];
                for (int team = 0; team < sizes.Length; team++)
                {
                    TeamInfo[team] = new AutomatchTeamInfo(team);
                    for (int i = 0; i < sizes[team]; i++)
                        TeamInfo[team].Members.Add((100 + 10 * team + i).ToString(), new AutomatchLobbyMember((100 + 10 * team + i).ToString()));
                }
                return this;
            }
        }

        // One player's automatch: the request and the states it reported.
        private sealed class Searcher : IDisposable
        {
            /// <summary>
            /// Chained starts true and stays false once any event breaks the chain. Party is filled
            /// by Start from the automatch lobby's id.
            /// </summary>
            public readonly Player Player;
            public readonly CSteamID User;
            public readonly List<State> States = new List<State>();
            public IRequest<ILobbySession> Request;
            public bool Chained = true;
            public CSteamID Party;

            public Searcher(CSteamID user, int rating = 1200)
            {
                User = user;
                Player = new Player(user, rating);
                // Subscribes in the constructor, before any request runs, so the first event is
                // recorded. The first event must come from NotSet.
                Player.Do(h => h.Provider.MatchMaking.OnAutmatchStateMachineUpdated += (from, to) =>
                {
                    // Each event names the state that the previous one entered.
                    Chained &= from == (States.Count == 0 ? State.NotSet : States.Last());
                    States.Add(to);
                });
            }

            // Automatch, or JoinAutomatch of a party lobby; the game's part: mode (host) and ready.
            public void Start(string mode, MatchType type, ulong party = 0, bool ready = true)
            {
                Player.Do(h =>
                {
                    var mm = h.Provider.MatchMaking;
                    // A zero party means a fresh Automatch for the given mode and match type; any
                    // other value joins that lobby id. Both pass the player's MMR values.
                    Request = party == 0
                        ? mm.Automatch(new Lobby { Playlist = mode, MatchType = type }, h.Features.Player.MMRValues)
                        : mm.JoinAutomatch(party, h.Features.Player.MMRValues);
                    Request.Execute();
                });
                // The test fails here unless the automatch lobby carries shared automatch data in
                // time. The lobby Id must parse as a decimal Steam ID to become Party.
                Assert.True(Player.WaitUntil(h => Shared(h) != null, 5));
                Party = new CSteamID(ulong.Parse(Player.Do(h => h.Provider.MatchMaking.AutomatchLobby.Id)));
                Player.Do(h => Shared(h).SearchMode = mode);
                // With ready false, a test can invite players or inspect the lobby before the
                // search goes on, then call Ready itself.
                if (ready)
                    Ready();
            }

            public void Ready()
            {
                Player.Do(h => Shared(h).SetLocalPlayerReady(true));
            }

            public static ISharedAutomatchData Shared(Host h)
            {
                // Null while there is no automatch lobby or while its shared data is not
                // ISharedAutomatchData; Start polls until it is not null.
                return h.Provider.MatchMaking.AutomatchLobby?.SharedLobbyData as ISharedAutomatchData;
            }

            public void Dispose()
            {
                Player.Dispose();
            }
        }

        private void Log(string name, Searcher s)
        {
            // Prints, for example, "A: PrepareInLobby, Transition -> Success": the recorded
            // states, then the request status.
            mOutput.WriteLine("{0}: {1} -> {2}", name, string.Join(", ", s.States), s.Request.Status);
        }

        private static void AssertOneGame(params Searcher[] searchers)
        {
            // Every request must have succeeded with an unbroken state chain, and all results must
            // name the same lobby.
            var lobbies = searchers.Select(s => s.Request.Result).ToList();
            Assert.All(searchers, s => Assert.Equal(RequestStatus.Success, s.Request.Status));
            Assert.All(searchers, s => Assert.True(s.Chained));
            Assert.All(lobbies, l => Assert.Equal(lobbies[0].Id, l.Id));
            // Steam IDs as sorted strings, compared with the game lobby's member ids sorted the
            // same way.
            var ids = searchers.Select(s => s.User.m_SteamID.ToString()).OrderBy(x => x).ToList();
            foreach (var s in searchers)
            {
                // Each player has left its party lobby and holds the game lobby: every player with
                // a team, and the mode's map.
                Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(s.Party));
                // Members can show up in a player's view of the lobby later than the result, so
                // the count is awaited before the list is read.
                Assert.True(s.Player.WaitUntil(h => s.Request.Result.Members.Count() == ids.Count, 2));
                var members = s.Player.Do(h => s.Request.Result.Members.ToList());
                Assert.Equal(ids, members.Select(m => m.Id).OrderBy(x => x));
                Assert.All(members, m => Assert.NotEqual(-1, m.TeamID));
                // Exactly two distinct team ids among all members, both for one versus one and for
                // two versus two.
                Assert.Equal(2, members.Select(m => m.TeamID).Distinct().Count());
                Assert.Equal(HostGameData.kCanyonLevel, s.Player.Do(h => ((ILobbyBeacon)s.Request.Result).SelectedMapID));
            }
        }

        [Theory]
        [InlineData("Ranked1V1", MatchType.Ranked)]
        [InlineData("Casual1V1", MatchType.Casual)]
        public void TwoPlayersFindEachOtherAndEndInOneGameLobby(string mode, MatchType type)
        {
            TestWorld.Reset();
            using (var a = new Searcher(TestWorld.Ada))
            using (var b = new Searcher(TestWorld.Grace))
            {
                a.Start(mode, type);
                // The second search starts once the first waits for opponents.
                Assert.True(a.Player.WaitUntil(h => a.States.Contains(State.WaitingForOpponents), 10));
                b.Start(mode, type);
                // The single & makes B's wait run even when A's timed out, so both logs show final
                // states before done is asserted.
                bool done = a.Player.WaitUntil(h => a.Request.IsComplete(), 40) & b.Player.WaitUntil(h => b.Request.IsComplete(), 10);
                Log("A", a);
                Log("B", b);
                Assert.True(done);
                AssertOneGame(a, b);
                // B migrates into A's lobby; A hosts the game.
                var start = new[] { State.PrepareInLobby, State.Transition, State.SearchingForOpponents };
                // A's and B's sequences are the same up to SearchingForOpponents. A then waits,
                // while B migrates and waits for the search to complete; both end in MatchFound
                // and then NotSet.
                Assert.Equal(start.Concat(new[] { State.WaitingForOpponents, State.Transition, State.MatchFound, State.NotSet }), a.States);
                Assert.Equal(start.Concat(new[] { State.MigratingState, State.WaitingForSearchComplete, State.MatchFound, State.NotSet }), b.States);
            }
        }

        [Fact]
        public void AnInvitedFriendJoinsThePartyAndTwoSoloPlayersMakeItATwoVersusTwo()
        {
            TestWorld.Reset();
            // Users beyond the two TestWorld players, with their own Steam IDs.
            var carol = SteamStandIn.AddUser(76561198000000003, "Carol");
            var dora = SteamStandIn.AddUser(76561198000000004, "Dora");
            using (var a = new Searcher(TestWorld.Ada))
            using (var b = new Searcher(TestWorld.Grace))
            using (var c = new Searcher(carol))
            using (var d = new Searcher(dora))
            {
                ulong invitedTo = 0;
                // B listens for invites before A sends one; invitedTo holds the lobby id of the
                // last invite B received.
                b.Player.Do(h =>
                {
                    h.Provider.MatchMaking.OnReceiveFriendInvited += (lobbyId, friend) => invitedTo = lobbyId;
                    h.Provider.MatchMaking.RegisterInvitedEvent();
                });
                a.Start("Casual2V2", MatchType.Casual, ready: false);
                var party = a.Player.Do(h => h.Provider.MatchMaking.AutomatchLobby);
                a.Player.Do(h => h.Provider.MatchMaking.InvitePlayer(party.Id).Execute());
                // The invite opens A's overlay; PickInvitee then plays A choosing Grace in it,
                // which is what sends B the invite.
                Assert.True(a.Player.WaitUntil(h => SteamStandIn.LastOverlay(TestWorld.Ada) != null, 5));
                SteamStandIn.PickInvitee(TestWorld.Ada, TestWorld.Grace);
                Assert.True(b.Player.WaitUntil(h => invitedTo != 0, 5));
                Assert.Equal(ulong.Parse(party.Id), invitedTo);
                b.Start("Casual2V2", MatchType.Casual, invitedTo, ready: false);
                // Both are readied only after A sees two players on team 0, so the party searches
                // as a team of two.
                Assert.True(a.Player.WaitUntil(h => party.TeamInfo[0].PlayerCount == 2, 5));
                a.Ready();
                b.Ready();

                // Carol waits for allies before Dora searches, so Dora finds her.
                c.Start("Casual2V2", MatchType.Casual);
                Assert.True(c.Player.WaitUntil(h => c.States.Contains(State.WaitingForAllies), 10));
                d.Start("Casual2V2", MatchType.Casual);
                var all = new[] { a, b, c, d };
                // All stops at the first search that does not complete in time, so later players
                // are not waited on after that.
                bool done = all.All(s => s.Player.WaitUntil(h => s.Request.IsComplete(), 60));
                for (int i = 0; i < all.Length; i++)
                    Log("ABCD".Substring(i, 1), all[i]);
                Assert.True(done);
                // One event per change: the party member enters AlliesPrepare once.
                Assert.Single(b.States, State.AlliesPrepare);
                AssertOneGame(a, b, c, d);
                var teams = a.Player.Do(h => a.Request.Result.Members.ToDictionary(m => m.Id, m => m.TeamID));
                // Ada and Grace, the party, share a team; Carol and Dora, who met through the
                // search, share the other.
                Assert.Equal(teams[TestWorld.Ada.m_SteamID.ToString()], teams[TestWorld.Grace.m_SteamID.ToString()]);
                Assert.Equal(teams[carol.m_SteamID.ToString()], teams[dora.m_SteamID.ToString()]);
            }
        }

        [Fact]
        public void JoiningAPartyThatIsGoneFailsAndStopsSearching()
        {
            TestWorld.Reset();
            using (var a = new Searcher(TestWorld.Ada))
            {
                a.Player.Do(h =>
                {
                    // No user ever created a lobby with this id. The join fails with the
                    // DoesntExist enter response as its error code, and NotSearching is the only
                    // state reported.
                    a.Request = h.Provider.MatchMaking.JoinAutomatch(0x0186000000000999UL, h.Features.Player.MMRValues);
                    a.Request.Execute();
                });
                Assert.True(a.Player.WaitUntil(h => a.Request.IsComplete(), 5));
                Assert.Equal(RequestStatus.Failed, a.Request.Status);
                Assert.Equal((int)EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist, a.Request.Error.ErrorCode);
                Assert.Equal(new[] { State.NotSearching }, a.States);
            }
        }

        [Fact]
        public void APlayerWhoCancelsAJoinOrASearchIsNotLeftInItsLobby()
        {
            TestWorld.Reset();
            using (var a = new Searcher(TestWorld.Ada))
            using (var b = new Searcher(TestWorld.Grace))
            {
                // A plain lobby, not made by automatch, whose only member is A.
                var created = a.Player.Do(h => { var r = h.Provider.MatchMakingHost.CreateLobby(new Beacon { Name = "plain" }); r.Execute(); return r; });
                Assert.True(a.Player.WaitUntil(h => created.IsComplete(), 5));
                var lobby = new CSteamID(ulong.Parse(created.Result.Id));
                // Cancelled before Steam answers the join, then after joining a lobby that has no
                // automatch teams yet.
                foreach (bool joined in new[] { false, true })
                {
                    b.Player.Do(h =>
                    {
                        b.Request = h.Provider.MatchMaking.JoinAutomatch(lobby.m_SteamID, h.Features.Player.MMRValues);
                        b.Request.Execute();
                        if (!joined)
                            b.Request.Terminate();
                    });
                    if (joined)
                    {
                        Assert.True(b.Player.WaitUntil(h => b.States.Last() == State.AlliesPrepare, 5));
                        b.Player.Do(h => b.Request.Terminate());
                    }
                    Assert.True(b.Player.WaitUntil(h => b.Request.Status == RequestStatus.Failed, 5));
                    // After each cancel, only A is left in the lobby.
                    Assert.Equal(1, SteamMatchmaking.GetNumLobbyMembers(lobby));
                }

                // An automatch cancelled before Steam creates its party lobby (the next id) leaves it.
                b.Player.Do(h =>
                {
                    b.Request = h.Provider.MatchMaking.Automatch(new Lobby { Playlist = "Casual1V1" }, h.Features.Player.MMRValues);
                    b.Request.Execute();
                    b.Request.Terminate();
                });
                Assert.True(b.Player.WaitUntil(h => b.Request.Status == RequestStatus.Failed, 5));
                Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(new CSteamID(lobby.m_SteamID + 1)));
            }
        }

        [Fact]
        public void ARankedSearchTakesTheClosestRatedLobbyAndAGameLobbyThatRefusesEntryIsNoMatch()
        {
            TestWorld.Reset();
            var carol = SteamStandIn.AddUser(76561198000000003, "Carol");
            // Ada and Grace are rated too far apart for each other; Carol fits both, Grace closer.
            using (var a = new Searcher(TestWorld.Ada, 1000))
            using (var b = new Searcher(TestWorld.Grace, 1120))
            using (var c = new Searcher(carol, 1090))
            {
                a.Start("Ranked1V1", MatchType.Ranked);
                Assert.True(a.Player.WaitUntil(h => a.States.Contains(State.WaitingForOpponents), 10));
                b.Start("Ranked1V1", MatchType.Ranked);
                Assert.True(b.Player.WaitUntil(h => b.States.Contains(State.WaitingForOpponents), 10));
                c.Start("Ranked1V1", MatchType.Ranked);
                Assert.True(c.Player.WaitUntil(h => c.States.Contains(State.WaitingForSearchComplete), 10));
                // Carol's automatch lobby is now Grace's party lobby, not Ada's.
                Assert.Equal(b.Party.m_SteamID.ToString(), c.Player.Do(h => h.Provider.MatchMaking.AutomatchLobby.Id));

                // Steam refuses Carol's entry to the game lobby that Grace creates next.
                SteamStandIn.RefuseNextJoin(carol, EChatRoomEnterResponse.k_EChatRoomEnterResponseFull);
                Assert.True(c.Player.WaitUntil(h => c.States.Last() == State.NotSearching, 10));
                Log("C", c);
                // This failure ends with status Failure and no result lobby.
                Assert.Equal(RequestStatus.Failure, c.Request.Status);
                Assert.Null(c.Request.Result);
            }
        }

        [Theory]
        [InlineData(LobbyEvaluationState.Opponent, State.WaitingForOpponents, "1", 1, 0, 1, Fit.Success)]
        [InlineData(LobbyEvaluationState.Opponent, State.WaitingToFillOpponents, "3", 2, 2, 2, Fit.NoRoom)]
        [InlineData(LobbyEvaluationState.Opponent, State.SearchingForOpponents, "1", 1, 0, 1, Fit.WrongState)]
        [InlineData(LobbyEvaluationState.Opponent, State.WaitingForOpponents, "2", 1, 0, 1, Fit.PlaylistMismatch)]
        [InlineData(LobbyEvaluationState.Ally, State.WaitingForAllies, "1", 1, 0, 2, Fit.Success)]
        [InlineData(LobbyEvaluationState.Ally, State.WaitingForOpponents, "1", 1, 0, 2, Fit.WrongState)]
        [InlineData(LobbyEvaluationState.Ally, State.WaitingForAllies, "1", 2, 0, 2, Fit.NoRoom)]
        public void ASearchTakesOnlyALobbyThatWaitsForItsKindOfTeamAndHasRoom(LobbyEvaluationState state, AutomatchState lobbyState, string playlist, int hostTeam, int otherTeam, int maxSlots, Fit expected)
        {
            // The local team: one player searching mode 1.
            var local = new Lobby { LocalTeamID = 0 }.Teams(1, 0);
            var lobby = new Lobby { AutomatchState = lobbyState, Playlist = playlist }.Teams(hostTeam, otherTeam);
            // The 1 is the local search's playlist, compared with the lobby's Playlist string: "2"
            // gives PlaylistMismatch.
            Assert.Equal(expected, LobbyEvaluationInfo.IsLobbyValid(new LobbyEvaluationInfo(lobby), state, 1, local, maxSlots));
        }

        [Fact]
        public void CancelEndsOneSearchAndLeavesItsLobbyWhileTheOtherGoesOn()
        {
            TestWorld.Reset();
            using (var a = new Searcher(TestWorld.Ada))
            using (var b = new Searcher(TestWorld.Grace))
            {
                a.Start("Ranked1V1", MatchType.Ranked);
                b.Start("Ranked1V1", MatchType.Ranked);
                // The cancel comes once A has passed Transition, while B's search is still
                // running.
                Assert.True(a.Player.WaitUntil(h => a.States.Contains(State.Transition), 5));
                // Terminate reports true.
                Assert.True(a.Player.Do(h => a.Request.Terminate()));
                // Terminate marks the request Cancelled at once; the task then winds down.
                Assert.True(a.Player.WaitUntil(h => a.States.Last() == State.NotSearching, 5));
                Log("A", a);
                Assert.Equal(RequestStatus.Failure, a.Request.Status);
                Assert.Equal(ErrorReason.Cancelled, a.Request.Error.Reason);
                // After the cancel, A holds no automatch lobby and its party lobby is empty.
                Assert.Null(a.Player.Do(h => h.Provider.MatchMaking.AutomatchLobby));
                Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(a.Party));

                // B searches on: it finds no one and waits for opponents.
                Assert.True(b.Player.WaitUntil(h => b.States.Contains(State.WaitingForOpponents), 10));
                Log("B", b);
                // B's request is still Executing, and B never reported NotSearching.
                Assert.Equal(RequestStatus.Executing, b.Request.Status);
                Assert.DoesNotContain(State.NotSearching, b.States);
            }
        }

        [Fact]
        public void TheAutomatchLobbySharesThePartysDataAndReportsItsChanges()
        {
            TestWorld.Reset();
            using (var a = new Searcher(TestWorld.Ada))
            {
                var changes = new List<ulong>();
                // Subscribed before Start so the first change, from the party lobby, is caught.
                a.Player.Do(h => h.Provider.MatchMaking.OnHostLobbyDataChanged += id => changes.Add(id));
                a.Start("Ranked1V1", MatchType.Ranked, ready: false);
                var lobby = a.Player.Do(h => h.Provider.MatchMaking.AutomatchLobby);
                Assert.True(a.Player.WaitUntil(h => changes.Count > 0, 5));
                Assert.Equal(ulong.Parse(lobby.Id), changes[0]);
                a.Player.Do(h =>
                {
                    var shared = Searcher.Shared(h);
                    Assert.Equal("Ranked1V1", shared.SearchMode);
                    Assert.False(shared.IsAllPlayerReady());
                    // The lone searcher is on team 0, keyed by its Steam ID as a string.
                    Assert.Equal(0, lobby.LocalTeamID);
                    Assert.Equal(new[] { TestWorld.Ada.m_SteamID.ToString() }, lobby.TeamInfo[0].Members.Keys);
                });
                a.Ready();
                Assert.True(a.Player.WaitUntil(h => a.States.Contains(State.Transition), 5));
                a.Player.Do(h =>
                {
                    Assert.True(Searcher.Shared(h).IsAllPlayerReady());
                    // 1200 is the rating the Searcher constructor gives by default. The test
                    // expects the lobby to report playlist "1" for the Ranked1V1 mode once it has
                    // passed Transition.
                    Assert.Equal(1200, lobby.TeamInfo[0].MMR);
                    Assert.Equal("1", lobby.Playlist);
                });
            }
        }
    }
}
