/*
 * These tests run the game's click script in a background Task while the test thread acts as the
 * second player over WebSockets, so both sides move at once. Player holds a guest's token, uid and
 * the map and balance versions from /api/bootstrap. Queue builds the first message for the match
 * socket from those. Socket sends a first message on connect, then collects every incoming JSON
 * message in the background. Next waits for the first unconsumed one that matches a predicate, so
 * the test can expect messages out of strict order. When play.Result is read, the game script has
 * ended and its screens are taken through Shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrineTix.Tests
{
    /// <summary>
    /// The server stand-in's sockets through the game as a player joins them: the game runs against the server started
    /// here, and a second player's client (a guest made over HTTP) meets it on the match socket and on /notify.
    /// </summary>
    public sealed class ServerSocketTests
    {
        /// <summary>
        /// The game's first-run path: language, privacy consent, guest sign-in as Annie, then both
        /// tutorial skips. The trailing "; " lets scripts be joined onto it.
        /// </summary>
        const string SignIn = "click confirmLanguage; click consentPrivacy; click consentContinue; click chooseGuest; "
            + "type guestNickname Annie; click submitGuest; click Tutorial skip; click Tutorial button Skip; ";
        /// <summary>
        /// Selects the casual category in a two-player format, then groupMain. The tests follow it
        /// with matchAccept or wait for the match offer, so it leaves the game in the queue.
        /// </summary>
        const string CasualDuel = "click playButton; click groupChangeMode; click categoryCasual; click format2; click confirmMode; click groupMain; ";

        /// <summary>Queued for a casual duel, the game meets the second player, accepts, hires a hero, sends an emote and
        /// readies; the other player sees the hero, the ready and the emote, surrenders, and the game shows its win.</summary>
        [Fact]
        public void OnlineMatchIsQueuedAcceptedAndPlayedToItsResult()
        {
            // The server is started with --match-tick 50.
            using var server = new ServerProcess("--match-tick", "50");
            // The second player queues before the game has even signed in, so the game's casual
            // search finds it waiting.
            var bob = Player.Guest(server, "Bobby");
            using var match = bob.Open("/", Queue(bob, "casual"));
            using var game = new GameProcess().PointAt(server.Url);
            // game.Play blocks until the script ends, and the script needs the second player to
            // accept, so it runs on another thread. play.Result is read only after the socket side
            // is done.
            var play = Task.Run(() => game.Play(SignIn + CasualDuel + "click matchAccept; click Guild basket; "
                + "click Tavern buy 0; click Tavern buy 1; click Tavern buy 2; click Tavern close; wait 0.5; key T; "
                + "click Battle emotion slot 0; click Ready for wave; until place 1 of 2; screen"));

            // The predicate accepts anything, so this checks that the very first reply to the
            // queue message is "queued".
            Assert.Equal("queued", Type(match.Next(m => true)));
            // Up to 60 seconds, since the game must start, sign in and skip the tutorial before it
            // joins the queue.
            var found = match.Next(m => Type(m) == "match.found", 60);
            // Two seats match the format2 duel the game chose.
            Assert.Equal(2, found.GetProperty("seats").GetInt32());
            match.Send("{\"type\":\"match.accept\",\"match\":\"" + Text(found, "match") + "\"}");
            // The game accepts through its matchAccept click; welcome with started true arrives
            // once both seats have accepted.
            var welcome = match.Next(m => Type(m) == "welcome");
            Assert.True(welcome.GetProperty("started").GetBoolean());
            // The emote must come from the other player, not from bob himself; its playerId then
            // identifies the game's seat in later state messages.
            var emote = match.Next(m => Type(m) == "emote" && Text(m, "playerId") != bob.Uid, 40);
            Assert.NotEqual("", Text(emote, "emoteId"));
            // Waits for a state where the game's player is ready and at least one of its heroes is
            // off the bench, which follows the script's hires and Ready for wave.
            match.Next(m => Type(m) == "state" && m.GetProperty("state").GetProperty("players").EnumerateArray()
                .Any(p => Text(p, "id") == Text(emote, "playerId") && p.GetProperty("ready").GetBoolean()
                    && p.GetProperty("heroes").EnumerateArray().Any(h => !h.GetProperty("bench").GetBoolean())), 20);
            // The surrender ends the duel; "left" confirms the server took this player out, which
            // lets the game's script reach place 1 of 2.
            match.Send("{\"type\":\"surrender\"}");
            match.Next(m => Type(m) == "left");

            // Last non-empty screen of the game's run, the one taken after place 1 of 2 appeared.
            var shown = Shown(play.Result).Last();
            Assert.Contains("Victory", shown);
            Assert.Contains("place 1 of 2", shown);
            // recentMatches[0] is the one match this new account played, so it must show first
            // place and some coins.
            var played = server.Call("/api/bootstrap", ServerHttpTests.TokenOf(game)).GetProperty("progress").GetProperty("recentMatches")[0];
            Assert.Equal(1, played.GetProperty("placement").GetInt32());
            Assert.True(played.GetProperty("coins").GetInt32() > 0);
        }

        /// <summary>Matched with the second player, the game declines with its own button: it leaves the queue for the
        /// home screen, and the other player is told the match is off and searches on.</summary>
        [Fact]
        public void OnlineMatchFoundIsDeclinedWithTheGamesButton()
        {
            using var server = new ServerProcess();
            var bob = Player.Guest(server, "Bobby");
            using var match = bob.Open("/", Queue(bob, "casual"));
            using var game = new GameProcess().PointAt(server.Url);
            // Two screens are taken: one with the offer shown, one after the decline button is
            // gone.
            var play = Task.Run(() => game.Play(SignIn + CasualDuel + "until #matchDecline; screen; click matchDecline; until !#matchDecline; screen"));

            // bob must see the same offer first; the decline then arrives as match.cancelled.
            match.Next(m => Type(m) == "match.found", 60);
            // "requeued" shows the player who did not decline is put back to searching rather than
            // dropped.
            Assert.Equal("requeued", Text(match.Next(m => Type(m) == "match.cancelled", 60), "reason"));
            var screens = Shown(play.Result);
            // screens[^2] is the offer and screens[^1] the home screen after declining, where
            // playButton is back.
            Assert.Contains("#matchDecline", screens[^2]);
            Assert.DoesNotContain("#matchDecline", screens[^1]);
            Assert.Contains("#playButton", screens[^1]);
        }

        /// <summary>The ranked queue as two players' clients meet it: outdated rules are refused, a cancel leaves the
        /// queue, a decline sends the decliner away and the other back to searching; the duel then played is settled
        /// by the ranked rules, the surrender's penalty included, with the progress block beside the result.</summary>
        [Fact]
        public void RankedQueueCancelsDeclinesAndSettlesTheDuel()
        {
            using var server = new ServerProcess();
            var ann = Player.Guest(server, "Annie");
            var bob = Player.Guest(server, "Bobby");
            // Replace swaps the real balance version inside the queue JSON for "old". The server
            // answers with an error of reason balance_outdated; the using block closes that
            // socket.
            using (var stale = ann.Open("/", Queue(ann, "ranked").Replace(ann.BalanceVersion, "old")))
                Assert.Equal("balance_outdated", Text(stale.Next(m => Type(m) == "error"), "reason"));
            // A cancel sent after "queued" must come back as queue_cancelled with reason
            // cancelled, leaving no search behind for the next steps.
            using (var early = ann.Open("/", Queue(ann, "ranked")))
            {
                early.Next(m => Type(m) == "queued");
                early.Send("{\"type\":\"cancel\"}");
                Assert.Equal("cancelled", Text(early.Next(m => Type(m) == "queue_cancelled"), "reason"));
            }
            // This socket stays open across the following steps: it is ann's search that meets bob
            // twice.
            using var a = ann.Open("/", Queue(ann, "ranked"));
            // bob's first search declines its offer; the decliner is sent away with
            // queue_cancelled and reason declined, and the socket closes.
            using (var declining = bob.Open("/", Queue(bob, "ranked")))
            {
                var offered = declining.Next(m => Type(m) == "match.found");
                declining.Send("{\"type\":\"match.decline\",\"match\":\"" + Text(offered, "match") + "\"}");
                Assert.Equal("declined", Text(declining.Next(m => Type(m) == "queue_cancelled"), "reason"));
            }
            // The other side of the decline: ann's socket gets match.cancelled with reason
            // requeued and keeps searching.
            Assert.Equal("requeued", Text(a.Next(m => Type(m) == "match.cancelled"), "reason"));
            // bob queues again on a new socket and meets ann's search that is still waiting.
            using var b = bob.Open("/", Queue(bob, "ranked"));
            a.Next(m => Type(m) == "match.found");
            var found = b.Next(m => Type(m) == "match.found");
            // Both accept the same match id taken from bob's offer; ann's own offer is consumed
            // only so later Next calls skip it.
            foreach (var s in new[] { a, b }) s.Send("{\"type\":\"match.accept\",\"match\":\"" + Text(found, "match") + "\"}");
            Assert.True(a.Next(m => Type(m) == "welcome").GetProperty("ranked").GetBoolean());
            b.Next(m => Type(m) == "welcome");
            // bob surrenders after welcome; "left" confirms his seat is gone.
            b.Send("{\"type\":\"surrender\"}");
            b.Next(m => Type(m) == "left");

            // Waits for a state whose result has a non-empty id, the settled result.
            var won = a.Next(m => Type(m) == "state" && Text(m.GetProperty("result"), "id") != "").GetProperty("result");
            Assert.Equal(1, won.GetProperty("placement").GetInt32());
            // Worked case: the winner gets +10 and bootstrap then shows a rating of 10, so the new
            // account started at 0.
            Assert.Equal(10, won.GetProperty("ratingDelta").GetInt32());
            Assert.True(won.GetProperty("guardianXp").GetProperty("after").GetProperty("level").GetInt32() > 0);
            Assert.Equal(10, server.Call("/api/bootstrap", ann.Token).GetProperty("profile").GetProperty("rating").GetInt32());
            var lost = server.Call("/api/bootstrap", bob.Token).GetProperty("progress").GetProperty("recentMatches")[0].GetProperty("breakdown");
            Assert.Equal("surrender", Text(lost, "reason"));
            // Worked case from zero: a penalty of 5 makes the delta -15, yet ratingAfter is 0, so
            // the settled rating does not go below zero.
            Assert.Equal(5, lost.GetProperty("penalty").GetInt32());
            Assert.Equal(-15, lost.GetProperty("delta").GetInt32());
            Assert.Equal(0, lost.GetProperty("ratingAfter").GetInt32());
        }

        /// <summary>The game quits in the middle of a match (its link drops); started again it resumes the seat the
        /// server kept, then leaves the match, which the server takes as a surrender: the loss is on the account.</summary>
        [Fact]
        public void ALostLinkIsResumedAndTheMatchSurrendered()
        {
            // The server gets --bot-wait 0, and the casual duel reaches Players 2/2 with only the
            // game queued.
            using var server = new ServerProcess("--bot-wait", "0");
            using var game = new GameProcess().PointAt(server.Url);
            // The first Play ends with the game closed mid-match; its last screen must show the
            // full match.
            var first = Shown(game.Play(SignIn + CasualDuel + "click matchAccept; until Players 2/2; screen")).Last();
            Assert.Contains("Players 2/2", first);
            var token = ServerHttpTests.TokenOf(game);
            // The pause gives the server time to mark the seat as disconnected before
            // /api/match/active is asked.
            Thread.Sleep(1000);
            // The server keeps the seat active though its connection is gone.
            var seat = server.Call("/api/match/active", token);
            Assert.True(seat.GetProperty("active").GetBoolean());
            Assert.False(seat.GetProperty("connected").GetBoolean());

            // Started again, the game resumes the same match after loginTapHint, then leaves it
            // through the match flag and returns home.
            var screens = Shown(game.Play("click loginTapHint; until Players 2/2; screen; click Match flag; click Leave; until #playButton; screen"));
            Assert.Contains("You", screens[^2]);
            Assert.Contains("Players 2/2", screens[^2]);
            Assert.Contains("playButton", screens[^1]);
            // Single requires exactly one recorded match: the resumed match was not counted twice,
            // and the leave recorded it as casual, in second place.
            var played = server.Call("/api/bootstrap", token).GetProperty("progress").GetProperty("recentMatches").EnumerateArray().Single();
            Assert.Equal("casual", Text(played, "mode"));
            Assert.Equal(2, played.GetProperty("placement").GetInt32());
            // Once left, no active seat remains for the account.
            Assert.False(server.Call("/api/match/active", token).GetProperty("active").GetBoolean());
        }

        /// <summary>Two signed-in players write to each other: the game's line reaches the friend over /notify and
        /// stands in the HTTP history; the friend's answer shows in the game's open dialog.</summary>
        [Fact]
        public void FriendsChatBetweenTwoSignedInClients()
        {
            using var server = new ServerProcess();
            var bob = Player.Guest(server, "Bobby");
            using var game = new GameProcess().PointAt(server.Url);
            // The game's script runs while bob befriends it over HTTP; it then opens a chat with
            // the friend row, sends hello Bob and waits for the answer.
            var play = Task.Run(() => game.Play(SignIn + "click mailButton; click chatCompose; click friendRow; "
                + "type chatInput hello Bob; click chatSend; until hi Ann; screen"));
            // Befriend returns the game's uid, used below as the chat peer and sender.
            var ann = bob.Befriend(server, game);
            using var notify = bob.Open("/notify", "{\"type\":\"hello\",\"accessToken\":\"" + bob.Token + "\",\"activity\":\"menu\"}");
            // The first message on /notify after hello must be "ready".
            Assert.Equal("ready", Type(notify.Next(m => true)));
            // 60 seconds covers the game's sign-in and its typing before the line arrives.
            var line = notify.Next(m => Type(m) == "chat.message", 60).GetProperty("message");
            Assert.Equal("hello Bob", Text(line, "text"));
            Assert.Equal(ann, Text(line, "from"));
            // The answer is sent over /notify with its own id; chat.ack echoes the stored message
            // back.
            notify.Send("{\"type\":\"chat.send\",\"id\":\"b1\",\"to\":\"" + ann + "\",\"text\":\"hi Ann\",\"emote\":\"\"}");
            Assert.Equal("hi Ann", Text(notify.Next(m => Type(m) == "chat.ack").GetProperty("message"), "text"));

            var shown = Shown(play.Result).Last();
            Assert.Contains("\"hello Bob\"", shown);
            Assert.Contains("\"hi Ann\"", shown);
            var history = server.Call("/api/chat/history?peer=" + ann, bob.Token).GetProperty("messages").EnumerateArray().Select(m => Text(m, "text"));
            // The history holds both lines in the order sent, one from each side.
            Assert.Equal(new[] { "hello Bob", "hi Ann" }, history);
        }

        /// <summary>
        /// A group of the game and a friend: the game invites, the friend accepts and readies, the game changes the
        /// mode, writes in the group chat, starts, and both players queue with the group's search into one match; back
        /// home the game disbands. Then the friend leads: the game accepts the friend's invitation and is kicked; last
        /// the game makes a group that the friend joins by its code.
        /// </summary>
        [Fact]
        public void GroupMadeByTwoClientsGoesIntoAMatchPromotesAndKicks()
        {
            // The server gets --bot-wait 0 and --match-tick 50; the 4-seat match below then has
            // two players and two bots.
            using var server = new ServerProcess("--bot-wait", "0", "--match-tick", "50");
            var bob = Player.Guest(server, "Bobby");
            using var game = new GameProcess().PointAt(server.Url);
            // The script's four `screen` steps, in order, are the group chat, the match, the
            // removal notice and the group with Bobby's card; the last step waits for Bobby's
            // removal without a screen.
            var play = Task.Run(() => game.Play(SignIn + "click mailButton; click chatCompose; click friendRow; "
                + "click chatPeerInvite; until joined the group; click playButton; "
                + "click groupChangeMode; click groupCatCasual; click groupFormat4; click groupModeConfirm; "
                + "type groupChatInput hello group; click groupChatSend; until hi from Bob; screen; "
                + "click groupMain; click matchAccept; until Players 3/4; screen; click Match flag; click Leave; "
                + "click groupSide; click messageAction; click inviteAccept; until You were removed; screen; click messageAction; "
                + "click playButton; click groupChangeMode; click categoryCasual; click format4; click confirmMode; "
                + "click groupInvite; until #cardName \"Bobby; screen; "
                + "click cardMore; click groupMenuPromote; click messageAction; until You are now the group leader; "
                + "click cardMore; click groupMenuKick; click messageAction; until Bobby was removed"));
            var ann = bob.Befriend(server, game);
            using var notify = bob.Open("/notify", "{\"type\":\"hello\",\"accessToken\":\"" + bob.Token + "\",\"activity\":\"menu\"}");

            // The game's invite arrives on bob's /notify with the game's uid as sender.
            var invite = notify.Next(m => Type(m) == "group.invite", 60).GetProperty("invite");
            Assert.Equal(ann, Text(invite.GetProperty("from"), "uid"));
            notify.Send("{\"type\":\"group.accept\",\"id\":\"a1\",\"group\":\"" + Text(invite, "group") + "\"}");
            // Each notify request carries an id, and its group.ack is matched by that id.
            Assert.Equal("group.ack", Type(notify.Next(m => Text(m, "id") == "a1")));
            notify.Send("{\"type\":\"group.ready\",\"id\":\"r1\",\"value\":true}");
            // The mode change is seen by waiting for a group.state whose event kind is "mode"; it
            // carries the casual four-player mode the game chose.
            var mode = notify.Next(m => Type(m) == "group.state" && Text(m.GetProperty("event"), "kind") == "mode", 20).GetProperty("group").GetProperty("mode");
            Assert.Equal("casual", Text(mode, "kind"));
            Assert.Equal(4, mode.GetProperty("players").GetInt32());
            Assert.Equal("hello group", Text(notify.Next(m => Type(m) == "group.chat", 20).GetProperty("message"), "text"));
            // The game's script waits for hi from Bob before it starts the group search, so this
            // line releases it.
            notify.Send("{\"type\":\"group.chat\",\"id\":\"c1\",\"text\":\"hi from Bob\",\"emote\":\"\"}");

            // When the group enters its joining phase, its searchId lets bob join the match socket
            // as part of the same search.
            var joining = notify.Next(m => Type(m) == "group.state" && Text(m.GetProperty("group"), "phase") == "joining", 30).GetProperty("group");
            // The mode is empty and the group is the searchId, so bob queues under the group's
            // search rather than a mode of his own.
            using (var match = bob.Open("/", Queue(bob, "", Text(joining, "searchId"))))
            {
                var found = match.Next(m => Type(m) == "match.found", 30);
                // Four seats come from the group's four-player mode, though Queue always writes a
                // capacity of 2.
                Assert.Equal(4, found.GetProperty("seats").GetInt32());
                match.Send("{\"type\":\"match.accept\",\"match\":\"" + Text(found, "match") + "\"}");
                var players = match.Next(m => Type(m) == "welcome", 30).GetProperty("state").GetProperty("players").EnumerateArray().ToList();
                // Sorted, the bot flags read two humans then two bots: the group's two players
                // plus two filled seats.
                Assert.Equal(new[] { false, false, true, true }, players.Select(p => p.GetProperty("bot").GetBoolean()).OrderBy(b => b));
                Assert.Contains(players, p => Text(p, "id") == ann);
                match.Send("{\"type\":\"surrender\"}");
                match.Next(m => Type(m) == "left");
            }
            // The group ends with reason disbanded after the game leaves the match and returns
            // home.
            notify.Next(m => Type(m) == "group.state" && !m.GetProperty("inGroup").GetBoolean() && Text(m, "reason") == "disbanded", 40);

            // Now bob leads: he invites the game with a casual four-player mode, and the game's
            // inviteAccept makes it join.
            notify.Send("{\"type\":\"group.invite\",\"id\":\"i1\",\"to\":\"" + ann + "\",\"mode\":{\"kind\":\"casual\",\"players\":4,\"map\":0,\"bot\":1}}");
            Assert.Equal("group.ack", Type(notify.Next(m => Text(m, "id") == "i1")));
            notify.Next(m => Type(m) == "group.state" && Text(m.GetProperty("event"), "kind") == "joined" && Text(m.GetProperty("event"), "uid") == ann, 20);
            // The kick is what the game shows as "You were removed from the group".
            notify.Send("{\"type\":\"group.kick\",\"id\":\"k1\",\"uid\":\"" + ann + "\"}");
            Assert.Equal("group.ack", Type(notify.Next(m => Text(m, "id") == "k1")));
            // bob disbands his now empty group; no ack is awaited.
            notify.Send("{\"type\":\"group.disband\",\"id\":\"d1\"}");

            // A second /notify connection signed in with the game's token, as the same account on
            // another device, used only to read the group's code.
            using (var annElsewhere = bob.OpenAs(game, "/notify"))
            {
                // The game's new group shows as inGroup true on this connection, and its code is
                // read from the group state.
                var code = Text(annElsewhere.Next(m => Type(m) == "group.state" && m.GetProperty("inGroup").GetBoolean(), 40).GetProperty("group"), "code");
                notify.Send("{\"type\":\"group.joinCode\",\"id\":\"j1\",\"code\":\"" + code + "\"}");
                Assert.Equal("group.ack", Type(notify.Next(m => Text(m, "id") == "j1")));
                // The game, leading, makes Bob leader through its member menu; Bob hands it back, and the game removes him.
                notify.Next(m => Type(m) == "group.state" && m.GetProperty("event").TryGetProperty("kind", out var k) && k.GetString() == "leader"
                    && Text(m.GetProperty("event"), "uid") == bob.Uid, 40);
                // bob promotes the game back, so the game is leader again and can kick him.
                notify.Send("{\"type\":\"group.promote\",\"id\":\"p1\",\"uid\":\"" + ann + "\"}");
                Assert.Equal("group.ack", Type(notify.Next(m => Text(m, "id") == "p1")));
                // The kick reaches bob as not in group with reason kicked.
                notify.Next(m => Type(m) == "group.state" && !m.GetProperty("inGroup").GetBoolean() && Text(m, "reason") == "kicked", 40);
            }

            // Reading play.Result waits for the script to end, then the last four screens are
            // checked in the script's order.
            var screens = Shown(play.Result);
            Assert.Contains("\"hi from Bob\"", screens[^4]);
            Assert.Contains("Players 3/4", screens[^3]);
            Assert.Contains("\"You were removed from the group\"", screens[^2]);
            Assert.Contains("\"Bobby\"", screens[^1]);
        }

        /// <summary>
        /// Every queue message asks for capacity 2 and sends the player's own token and versions;
        /// group is empty for a solo search.
        /// </summary>
        internal static string Queue(Player p, string mode, string group = "") =>
            "{\"type\":\"queue\",\"capacity\":2,\"mode\":\"" + mode + "\",\"group\":\"" + group + "\",\"mapVersion\":\"" + p.MapVersion
            + "\",\"balanceVersion\":\"" + p.BalanceVersion + "\",\"accessToken\":\"" + p.Token + "\"}";

        /// <summary>
        /// Blank screens are dropped so that indexing from the end ([^1], [^2]) lands on screens
        /// with content.
        /// </summary>
        static string[] Shown(string output) => GameProcess.Screens(output).Where(s => s.Trim() != "").ToArray();
        internal static string Type(JsonElement m) => Text(m, "type");
        /// <summary>
        /// Returns "" for a missing or non-string property, so predicates can compare fields that
        /// some messages lack without throwing.
        /// </summary>
        static string Text(JsonElement m, string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        /// <summary>A second player's client: a guest made over HTTP, and the sockets it opens.</summary>
        internal sealed class Player
        {
            /// <summary>
            /// Url is the server's http address; the versions come from bootstrap, so the queue
            /// message matches what the server expects.
            /// </summary>
            public string Token, Uid, MapVersion, BalanceVersion, Url;

            /// <summary>
            /// A guest made over HTTP, wrapped with the data its bootstrap returns.
            /// </summary>
            public static Player Guest(ServerProcess server, string nickname) => Of(server, server.Guest(nickname));

            /// <summary>The player whose account holds this token.</summary>
            public static Player Of(ServerProcess server, string token)
            {
                // One bootstrap call gives the uid and both versions; a missing field becomes ""
                // through Text.
                var boot = server.Call("/api/bootstrap", token);
                return new Player { Token = token, Url = server.Url, Uid = Text(boot.GetProperty("profile"), "uid"), MapVersion = Text(boot, "mapVersion"), BalanceVersion = Text(boot, "balanceVersion") };
            }

            /// <summary>This player and the game's account become friends (a request and its acceptance over HTTP); the
            /// game's uid.</summary>
            public string Befriend(ServerProcess server, GameProcess game)
            {
                // The game's token is read from the running game, then its uid from bootstrap.
                var token = ServerHttpTests.TokenOf(game);
                var uid = Text(server.Call("/api/bootstrap", token).GetProperty("profile"), "uid");
                // The request goes from this player to the game, and the game's token accepts it,
                // so no click in the game is needed.
                server.Call("/api/friends/request", Token, new { uid });
                server.Call("/api/friends/accept", token, new { uid = Uid });
                return uid;
            }

            public Socket Open(string path, string first) => new Socket(Url.Replace("http", "ws") + path, first);

            /// <summary>The game's own account on another device.</summary>
            public Socket OpenAs(GameProcess game, string path) =>
                new Socket(Url.Replace("http", "ws") + path, "{\"type\":\"hello\",\"accessToken\":\"" + ServerHttpTests.TokenOf(game) + "\",\"activity\":\"menu\"}");
        }

        /// <summary>A socket whose messages are kept in order; Next takes the first one not taken yet that matches.</summary>
        internal sealed class Socket : IDisposable
        {
            /// <summary>
            /// The ClientWebSocket is opened in the constructor and read only by Receive.
            /// </summary>
            readonly ClientWebSocket socket = new ClientWebSocket();
            /// <summary>
            /// Every parsed message in arrival order; it doubles as the lock and the monitor that
            /// Next waits on.
            /// </summary>
            readonly List<JsonElement> messages = new List<JsonElement>();
            /// <summary>
            /// Indexes into messages already returned by Next, so each message is handed out once
            /// while earlier unmatched ones stay findable.
            /// </summary>
            readonly HashSet<int> taken = new HashSet<int>();

            /// <summary>
            /// Connects and sends the first message synchronously before the receive loop starts,
            /// so no reply can come before the first message is sent.
            /// </summary>
            public Socket(string url, string first)
            {
                socket.ConnectAsync(new Uri(url), CancellationToken.None).Wait();
                Send(first);
                // The receive loop runs in the background for the socket's lifetime.
                Task.Run(Receive);
            }

            /// <summary>
            /// Reads whole messages until the socket leaves the Open state or a close frame
            /// arrives; a WebSocketException ends the loop without being passed on.
            /// </summary>
            async Task Receive()
            {
                var buffer = new byte[1 << 16];
                try
                {
                    while (socket.State == WebSocketState.Open)
                    {
                        using var message = new MemoryStream();
                        WebSocketReceiveResult r;
                        // A message may span several frames; they are appended until EndOfMessage,
                        // so messages larger than the 64 KiB buffer still parse whole.
                        do { r = await socket.ReceiveAsync(buffer, CancellationToken.None); message.Write(buffer, 0, r.Count); } while (!r.EndOfMessage);
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        // Clone lets the element outlive the JsonDocument, which is not kept.
                        var parsed = JsonDocument.Parse(message.ToArray()).RootElement.Clone();
                        // PulseAll wakes any Next waiting for a new message.
                        lock (messages) { messages.Add(parsed); Monitor.PulseAll(messages); }
                    }
                }
                catch (WebSocketException) { }
            }

            public void Send(string json) =>
                socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

            /// <summary>
            /// The default wait is 10 seconds; callers pass longer waits where the game must first
            /// act.
            /// </summary>
            public JsonElement Next(Func<JsonElement, bool> match, int seconds = 10)
            {
                var until = DateTime.UtcNow.AddSeconds(seconds);
                lock (messages)
                    while (true)
                    {
                        // Each pass scans from the start, so a message that arrived early but did
                        // not match an earlier predicate can still be taken later.
                        for (var i = 0; i < messages.Count; i++)
                            if (!taken.Contains(i) && match(messages[i])) { taken.Add(i); return messages[i]; }
                        var left = until - DateTime.UtcNow;
                        // On timeout, the exception lists every received message, cut to 200
                        // characters each.
                        if (left <= TimeSpan.Zero) throw new TimeoutException("no such message among: " + string.Join("\n", messages.Select(m => m.ToString().Substring(0, Math.Min(200, m.ToString().Length)))));
                        // Wait releases the lock until Receive pulses or the time left runs out,
                        // then the scan repeats.
                        Monitor.Wait(messages, left);
                    }
            }

            /// <summary>
            /// Closing the client socket ends the background read.
            /// </summary>
            public void Dispose() => socket.Dispose();
        }
    }
}
