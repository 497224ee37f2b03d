/*
 * Tests the player group layer that runs on top of lobbies, with two players, each driven through
 * its Player's Do and WaitUntil calls. Seen and Legacy each take one player's lobby session, cast
 * it to IPlayerGroupProxy and write each event they receive as a string into a Log. The tests then
 * compare those logs, in order, against expected arrays. The static helpers run lobby requests to
 * completion on one host. Group puts both players into one group before the messaging, kick,
 * rejoin and presence checks, and a separate test drives the session connection manager directly.
 * Each test calls TestWorld.Reset before it creates its players.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;

using Example;

using Game.Online;

using Steamworks;

using Systems.Online.Network;

using Xunit;

using Presence = Carbon.Network.PlayerGroupPresenceMessage;

namespace Tests
{
    public class GroupNetworkTests
    {
        /// <summary>
        /// One player's lobby session, its group proxy and what the proxy reported.
        /// </summary>
        private sealed class Seen
        {
            /// <summary>
            /// Entries take the forms "created", "join &lt;id&gt;", "leave &lt;id&gt;" and "msg
            /// &lt;sender&gt; &lt;text or type&gt;". Tests compare these strings exactly and in
            /// order, so changing a format breaks the expected arrays.
            /// </summary>
            public readonly List<string> Log = new List<string>();
            public readonly ILobbySession Session;
            public readonly IPlayerGroupProxy Proxy;

            public Seen(ILobbySession session)
            {
                Session = session;
                // The session object itself serves as the group proxy, so a session type that does
                // not implement IPlayerGroupProxy throws InvalidCastException here.
                Proxy = (IPlayerGroupProxy)session;
                // The handlers are attached in the constructor, before Group calls Create or Join,
                // so the first creation and join events are already recorded.
                Proxy.OnGroupCreated += id => Log.Add("created");
                Proxy.OnPlayerJoin += p => Log.Add("join " + p);
                Proxy.OnPlayerLeave += p => Log.Add("leave " + p);
                // A chat message logs its text, and any other message logs its UniqueType. The
                // sender comes first here, while Legacy writes the type before the sender.
                Proxy.OnPlayerMessage += (p, m) => Log.Add("msg " + p + " " + (m is LobbyChatMessage c ? c.ChatText : m.UniqueType.ToString()));
            }
        }

        /// <summary>
        /// One player's legacy lobby (made by the host's lobby service) and the events it raised.
        /// </summary>
        private sealed class Legacy
        {
            public readonly List<string> Log = new List<string>();
            public readonly SteamLegacyLobby Lobby;
            public readonly IPlayerGroupProxy Proxy;

            public Legacy(Host h, ILobbySession session)
            {
                // The host's lobby feature builds the legacy lobby around the same session that
                // Proxy is cast from, so lobby events and proxy messages come from one session.
                Lobby = h.Features.Lobby.CreateLegacyLobby(h.Provider, session);
                Proxy = (IPlayerGroupProxy)session;
                // PlayerJoinEvent logs as "join <id>" and PlayerChatEvent as "chat <id> <text>".
                // Any other event logs its type name, such as "GroupEnterEvent". The second
                // handler argument is ignored.
                Lobby.NetworkEventDispatched += (e, t) => Log.Add(e is PlayerJoinEvent j ? "join " + j.PlayerID : e is PlayerChatEvent c ? "chat " + c.PlayerID + " " + c.ChatText : e.GetType().Name);
                Lobby.PlayerKick += (id, p) => Log.Add("kick " + p);
                Lobby.PlayerSetHost += (id, p) => Log.Add("sethost " + p);
                ((IPlayerGroupProxy)session).OnPlayerMessage += (p, m) => Log.Add("msg " + m.UniqueType + " " + p);
            }

            // Updates the lobby, as the game does every frame; true once it logged the entry.
            public bool Has(string entry)
            {
                // Update runs before the check so that events queued on the lobby reach the
                // handlers within this same call. Used as a WaitUntil predicate, Has both ticks
                // the lobby and tests the log.
                Lobby.Update();
                return Log.Contains(entry);
            }
        }

        /// <summary>
        /// These ids appear in expected log entries and member lists. The assertions rely on them
        /// naming the same players as TestWorld.Ada and TestWorld.Grace.
        /// </summary>
        private static readonly NetworkPlayerID sAda = new NetworkPlayerID(76561198000000001);
        private static readonly NetworkPlayerID sGrace = new NetworkPlayerID(76561198000000002);

        /// <summary>
        /// Runs on the calling host, so it must be called inside a Do. It executes the request,
        /// pumps the host until the request completes, asserts Success and returns the session. A
        /// request that never completes fails the first assert.
        /// </summary>
        private static ILobbySession Lobby(Host h, IRequest<ILobbySession> request)
        {
            request.Execute();
            Assert.True(h.PumpUntil(() => request.IsComplete()));
            Assert.Equal(RequestStatus.Success, request.Status);
            return request.Result;
        }

        /// <summary>
        /// Playlist, RankingStat and HostPlayerName are set to empty strings instead of Beacon's
        /// defaults or nulls, and Build 1 replaces the default 7.
        /// </summary>
        private static ILobbySession CreateLobby(Host h) => Lobby(h, h.Provider.MatchMakingHost.CreateLobby(new Beacon { Name = "Group", Build = 1, Playlist = "", RankingStat = "", HostPlayerName = "" }));

        /// <summary>
        /// A join needs only the lobby id; every other Beacon field keeps its default.
        /// </summary>
        private static ILobbySession JoinLobby(Host h, string id) => Lobby(h, h.Provider.MatchMaking.JoinLobby(new Beacon { Id = id }));

        private static LobbyChatMessage Chat(string text) => new LobbyChatMessage(PlayerChatType.All, text, 1);

        /// <summary>
        /// Reaches SessionManager by casting the networking service to NetworkService; a provider
        /// with another networking type throws here.
        /// </summary>
        private static ISessionConnectionManager Sessions(Host h) => ((NetworkService)h.Provider.Networking).SessionManager;

        /// <summary>
        /// Ada creates a lobby and its group, Grace joins both; each lists both members.
        /// </summary>
        private static (Seen, Seen) Group(Player a, Player g)
        {
            // Order matters: Ada creates the lobby and the group before Grace joins. This is why
            // the host's log starts with "created" and the client's log has no such entry.
            var host = a.Do(h => new Seen(CreateLobby(h)));
            a.Do(h => host.Proxy.Create(4, false));
            var client = g.Do(h => new Seen(JoinLobby(h, host.Session.Id)));
            g.Do(h => client.Proxy.Join());
            // Group presence arrives asynchronously, so each side waits until it sees two members.
            // Returning sooner would let the tests assert on a half-formed group.
            Assert.True(a.WaitUntil(h => host.Proxy.MemberIDs.Count() == 2));
            Assert.True(g.WaitUntil(h => client.Proxy.MemberIDs.Count() == 2));
            return (host, client);
        }

        [Fact]
        public void GroupMessagingOnALobby()
        {
            TestWorld.Reset();
            using (Player a = new Player(TestWorld.Ada), g = new Player(TestWorld.Grace))
            {
                var (host, client) = Group(a, g);
                // Group only waits for membership, so this test also waits until the session
                // connection is open in both directions before it sends anything.
                Assert.True(a.WaitUntil(h => Sessions(h).IsConnected(sGrace)));
                Assert.True(g.WaitUntil(h => Sessions(h).IsConnected(sAda)));
                // The host logs its own join before Grace's, so the expected order is creation,
                // Ada, then Grace.
                Assert.Equal(new[] { "created", "join " + sAda, "join " + sGrace }, a.Do(h => host.Log.ToArray()));
                Assert.Equal(new[] { "join " + sAda, "join " + sGrace }, g.Do(h => client.Log.ToArray()));

                // Send without a target goes to every member. Grace then sends to Ada alone by
                // naming her as the target.
                a.Do(h => host.Proxy.Send(Chat("to all")));
                g.Do(h => client.Proxy.Send(sAda, Chat("to host")));
                Assert.True(g.WaitUntil(h => client.Log.Contains("msg " + sAda + " to all")));
                Assert.True(a.WaitUntil(h => host.Log.Contains("msg " + sGrace + " to host")));

                // On the host, Kick returns true. Grace's own client then logs her leave, and both
                // member lists shrink to Ada alone.
                Assert.True(a.Do(h => host.Proxy.Kick(sGrace)));
                Assert.True(g.WaitUntil(h => client.Log.Contains("leave " + sGrace)));
                Assert.Equal(new[] { sAda }, g.Do(h => client.Proxy.MemberIDs.ToArray()));
                Assert.Equal(new[] { sAda }, a.Do(h => host.Proxy.MemberIDs.ToArray()));

                // After being kicked, Grace rejoins the group on the same lobby session; no new
                // lobby join is needed.
                g.Do(h => client.Proxy.Join());
                Assert.True(a.WaitUntil(h => host.Proxy.IsMember(sGrace)));
                // Leaving the lobby also removes Grace from the group. The host therefore counts
                // two "leave" entries for her: one from the kick and one from this leave.
                g.Do(h => h.Provider.MatchMaking.LeaveLobby(client.Session.Id).Execute());
                Assert.True(a.WaitUntil(h => host.Log.Count(e => e == "leave " + sGrace) == 2 && !host.Proxy.IsMember(sGrace)));
            }
        }

        [Fact]
        public void LegacyLobbyBetweenTwoPlayers()
        {
            TestWorld.Reset();
            using (Player a = new Player(TestWorld.Ada), g = new Player(TestWorld.Grace))
            {
                var host = a.Do(h => new Legacy(h, CreateLobby(h)));
                // GroupID serves as the Steam lobby id: it is wrapped in a CSteamID for
                // SteamMatchmaking reads and passed as a string to Grace's JoinLobby.
                ulong id = a.Do(h => host.Lobby.GroupID);
                var steamId = new CSteamID(id);
                a.Do(h => host.Lobby.CreateGroup(3));
                // Has ticks Ada's lobby until GroupEnterEvent has been dispatched. The log then
                // shows creation, Ada's own join and the enter, in that order.
                Assert.True(a.WaitUntil(h => host.Has("GroupEnterEvent")));
                Assert.Equal(new[] { "GroupCreateEvent", "join " + sAda, "GroupEnterEvent" }, a.Do(h => host.Log.ToArray()));
                // Before FinalizeLobby, the lobby is published as not joinable; after finalizing,
                // the same key reads "True".
                Assert.Equal("False", a.Do(h => SteamMatchmaking.GetLobbyData(steamId, "__sys__joinable")));

                var client = g.Do(h => new Legacy(h, JoinLobby(h, id.ToString())));
                g.Do(h => client.Lobby.JoinGroup(id, sAda));
                Assert.True(a.WaitUntil(h => host.Has("join " + sGrace)));
                // Grace waits both for her enter event and for the lobby name that the host set
                // when it created the lobby.
                Assert.True(g.WaitUntil(h => client.Has("GroupEnterEvent") && client.Lobby.LobbyName == "Group"));
                Assert.Equal(new[] { sAda, sGrace }, g.Do(h => client.Lobby.PlayerIDs.ToArray()));

                // The three changes run together on Ada's thread. Grace then sees the new name,
                // and Ada's Steam view shows the lobby as joinable with a limit of 2.
                a.Do(h => { host.Lobby.FinalizeLobby(); host.Lobby.LobbyName = "Den"; host.Lobby.SetMemberLimit(2); });
                Assert.True(g.WaitUntil(h => client.Lobby.LobbyName == "Den"));
                Assert.Equal("True", a.Do(h => SteamMatchmaking.GetLobbyData(steamId, "__sys__joinable")));
                Assert.Equal(2, a.Do(h => SteamMatchmaking.GetLobbyMemberLimit(steamId)));

                a.Do(h => host.Lobby.SendChatMessage(PlayerChatType.All, "hello"));
                Assert.True(g.WaitUntil(h => client.Has("chat " + sAda + " hello")));
                // A variance ping reaches the lobby and the listeners after it.
                a.Do(h => host.Proxy.Send(new SessionPlayerVariancePingMessage(30, id)));
                // The ping must arrive both as a lobby event and as a proxy message from Ada, so
                // the wait requires both log entries.
                Assert.True(g.WaitUntil(h => client.Has("SessionPlayerVariancePingEvent") && client.Log.Contains("msg SessionPlayerVariancePing " + sAda)));

                // Host migration: the new host resends the global metadata.
                a.Do(h => host.Lobby.SetHost(sGrace));
                // PlayerSetHost fires on Ada during the SetHost call, so this check needs no wait.
                Assert.Contains("sethost " + sGrace, a.Do(h => host.Log.ToArray()));
                Assert.True(g.WaitUntil(h => client.Lobby.IsHost));
                // Ada must receive LobbyMetaData from Grace, the new host, and must no longer
                // count herself as host.
                Assert.True(a.WaitUntil(h => host.Has("msg LobbyMetaData " + sGrace) && !host.Lobby.IsHost));

                // Kicked, the former host loses the group: one disconnect event.
                g.Do(h => client.Lobby.KickPlayer(sAda));
                // The kick event fires on Grace's side within the KickPlayer call.
                Assert.Contains("kick " + sAda, g.Do(h => client.Log.ToArray()));
                Assert.True(a.WaitUntil(h => host.Has("GroupDisconnectEvent")));
                // One extra Update runs after the wait, and the log must still hold exactly one
                // GroupDisconnectEvent, so a repeated dispatch fails the test.
                Assert.Single(a.Do(h => { host.Lobby.Update(); return host.Log.Where(e => e == "GroupDisconnectEvent").ToArray(); }));
            }
        }

        [Fact]
        public void SessionManagerConnectsSendsAndCloses()
        {
            TestWorld.Reset();
            using (Player a = new Player(TestWorld.Ada), g = new Player(TestWorld.Grace))
            {
                // Only Grace's handlers fill this list, and the test reads it inside Grace's Do
                // and WaitUntil calls.
                var log = new List<string>();
                g.Do(h =>
                {
                    // The handlers are attached before Ada opens the connection, so the open event
                    // is logged.
                    Sessions(h).OnConnectionOpened += p => log.Add("open " + p);
                    Sessions(h).OnConnectionClosed += p => log.Add("close " + p);
                    Sessions(h).OnMessageReceived += (p, m) => log.Add("msg " + p + " " + ((SessionChatMessage)m).ChatText);
                });
                // Only Ada opens the connection; Grace's side becomes connected without calling
                // OpenConnection.
                a.Do(h => Sessions(h).OpenConnection(sGrace));
                Assert.True(g.WaitUntil(h => Sessions(h).IsConnected(sAda)));
                // SendMessage returns true once the connection is open. The receive handler casts
                // every message to SessionChatMessage, so any other message type arriving here
                // would throw.
                Assert.True(a.Do(h => Sessions(h).SendMessage(sGrace, new SessionChatMessage(PlayerChatType.All, "hi", 7))));
                // Two entries are expected, the open and then the chat message, in that order.
                Assert.True(g.WaitUntil(h => log.Count == 2));
                Assert.Equal(new[] { "open " + sAda, "msg " + sAda + " hi" }, g.Do(h => log.ToArray()));

                // DisconnectFromAllPlayers on Ada also closes the connection at Grace, which adds
                // the third log entry.
                a.Do(h => Sessions(h).DisconnectFromAllPlayers());
                Assert.True(g.WaitUntil(h => !Sessions(h).IsConnected(sAda) && log.Count == 3));
                Assert.False(a.Do(h => Sessions(h).IsConnected(sGrace)));

                // This time the connection is opened from Grace's side and then closed for a
                // single peer with DisconnectFromPlayer.
                g.Do(h => Sessions(h).OpenConnection(sAda));
                Assert.True(a.WaitUntil(h => Sessions(h).IsConnected(sGrace)));
                g.Do(h => Sessions(h).DisconnectFromPlayer(sAda));
                Assert.True(a.WaitUntil(h => !Sessions(h).IsConnected(sGrace)));

                g.Do(h => Sessions(h).OpenConnection(sAda));
                Assert.True(a.WaitUntil(h => Sessions(h).IsConnected(sGrace)));
                // Shutting down Ada's whole NetworkService closes the connection at Grace too, and
                // the last entry logged is that close.
                a.Do(h => ((NetworkService)h.Provider.Networking).Shutdown());
                Assert.True(g.WaitUntil(h => !Sessions(h).IsConnected(sAda)));
                Assert.Equal("close " + sAda, g.Do(h => log.Last()));
            }
        }

        [Fact]
        public void PresenceOnlyFromHostOrNamedPlayerAndWrappedMessagesReachTheirTargetThroughLZ4()
        {
            TestWorld.Reset();
            using (Player a = new Player(TestWorld.Ada), g = new Player(TestWorld.Grace))
            {
                var (host, client) = Group(a, g);
                // The session id parses as a ulong and is passed as the group id in every presence
                // message below.
                ulong id = ulong.Parse(a.Do(h => host.Session.Id));
                // No player in the test uses this id.
                var stranger = new NetworkPlayerID(42);

                // A member can neither add someone else, nor remove the host, nor kick.
                g.Do(h => client.Proxy.Send(new Presence(stranger, Presence.PresenceStatus.Joined, id)));
                // Grace sends a Left status for the host. The member list checked below still
                // holds both players, so the host ignores both presence messages from a member.
                g.Do(h => client.Proxy.Send(new Presence(sAda, Presence.PresenceStatus.Left, id)));
                // Kick returns false when a player who is not the host calls it.
                Assert.False(g.Do(h => client.Proxy.Kick(sAda)));
                // This chat acts as a marker: once the host has logged it, the host has handled
                // Grace's earlier presence messages, and the membership check that follows is
                // meaningful.
                g.Do(h => client.Proxy.Send(Chat("after")));
                Assert.True(a.WaitUntil(h => host.Log.Contains("msg " + sGrace + " after")));
                Assert.Equal(new[] { sAda, sGrace }, a.Do(h => host.Proxy.MemberIDs.ToArray()));

                // The host can; a message for another player is skipped, one too large for a chat
                // entry once compressed is not sent, a large one that fits survives LZ4.
                string large = string.Concat(Enumerable.Repeat("lobby chat 0123456789 ", 1200));
                // The seed of 1 makes the noise the same on every run. Random printable characters
                // compress poorly, while large repeats one 22-character phrase 1200 times, giving
                // 26,400 characters.
                var random = new Random(1);
                // 8000 characters, each in the range 33 to 126.
                string noise = new string(Enumerable.Range(0, 8000).Select(i => (char)random.Next(33, 127)).ToArray());
                // A presence message from the host is accepted, so Grace logs a join for the
                // stranger.
                a.Do(h => host.Proxy.Send(new Presence(stranger, Presence.PresenceStatus.Joined, id)));
                a.Do(h => host.Proxy.Send(stranger, Chat("not for you")));
                a.Do(h => host.Proxy.Send(sGrace, Chat(noise)));
                a.Do(h => host.Proxy.Send(sGrace, Chat(large)));
                // The wait ends at the first message entry. Only the large text may appear, so the
                // message for the stranger and the noise must both be missing.
                Assert.True(g.WaitUntil(h => client.Log.Any(e => e.StartsWith("msg "))));
                // Skip(2) drops the two join entries that Group produced.
                Assert.Equal(new[] { "join " + stranger, "msg " + sAda + " " + large }, g.Do(h => client.Log.Skip(2).ToArray()));
            }
        }
    }
}
