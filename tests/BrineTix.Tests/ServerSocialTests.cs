/*
 * Each test starts its own server and game, then drives the game with a click script through Play.
 * Scripts that reach several views take a `screen` at each stop, so screens[0], screens[1] and so
 * on follow the order of `screen` steps. Accounts other than the game's are guests made with
 * server.Guest. They are set up over HTTP, or over /notify through SendChat, before the game
 * resumes with Resume, so the game finds them already there. Each test ends by reading the
 * server's own record through server.Call, so the result is checked from the server's side as well
 * as on screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;
using static BrineTix.Tests.ServerHttpTests;

namespace BrineTix.Tests
{
    /// <summary>
    /// The profile, collection, friends and chat jobs that rest on the server stand-in's HTTP paths, run through the
    /// game as ServerHttpTests runs them.
    /// </summary>
    public sealed class ServerSocialTests
    {
        /// <summary>A rename, an avatar and an emote bought in the shop then equipped, and the season's view.</summary>
        [Fact]
        public void ProfileRenamesEquipsBoughtLooksAndShowsTheSeason()
        {
            // A fresh server per test keeps accounts, purchases and friendships from leaking
            // between tests; both are disposed when the method ends.
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            // The avatar and the emote are bought before they are equipped, because the profile's
            // pickers are reached only after each purchase shows "In your collection". `until 2 /
            // 4` holds the first screen until the emote save is shown.
            var screens = Play(game, FirstStart("Firstname") + "; click navShop; click shopTab_avatar; click NOX; click shopBuy; until In your collection; "
                + "click shopTab_emotion; click GARR · RAGE; click shopBuy; until In your collection; click navProfile; click renameProfile; "
                + "type newNickname Secondname; click confirmRename; until \"Secondname\"; click chooseAvatar; click Nox; click applyCosmetic; "
                + "click closeDialog; click chooseEmotes; click emoteSlot_1; click chooseEmote_garr_angry; click saveEmotes; until 2 / 4; screen; "
                + "click Season 1; until #seasonDetail; screen");
            Assert.Contains("#profileName \"Secondname\"", screens[0]);
            Assert.Contains("#profileEmoteCount \"2 / 4\"", screens[0]);
            Assert.Contains("#dialogTitle \"Season 1\"", screens[1]);
            Assert.Contains("#seasonDetail", screens[1]);
            // The server's bootstrap record confirms the rename and the equipped avatar, whatever
            // the screens showed.
            var bootstrap = server.Call("/api/bootstrap", TokenOf(game));
            Assert.Equal("Secondname", bootstrap.GetProperty("profile").GetProperty("nickname").GetString());
            Assert.Equal("avatar_3", bootstrap.GetProperty("progress").GetProperty("appearance").GetProperty("avatar").GetString());
            // Only emoteSlot_1, the second of the four slots, was set to garr_angry. Slot 0 keeps
            // morr_like, which the script never chose, so it comes with the new account, and the
            // last two slots stay empty strings.
            Assert.Equal(new[] { "morr_like", "garr_angry", "", "" }, bootstrap.GetProperty("progress").GetProperty("emotes").EnumerateArray().Select(e => e.GetString()));
        }

        /// <summary>Crystals exchanged for coins, a chest bought twice over, and the chests' odds.</summary>
        [Fact]
        public void ShopExchangesCrystalsBuysChestsAndShowsTheOdds()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            // The exchange must finish (crystals shown as "40") before the shop opens. shopPlus
            // raises the quantity to two before shopBuy, so one purchase buys both chests.
            var screens = Play(game, FirstStart("Shopper") + "; click coinsShop; click confirmExchange; until \"40\"; click navShop; "
                + "click shopOddsLink; until #shopOddsTable; screen; click closeDialog; click shopTab_chests; click shopPlus; click shopBuy; until 1,700; screen");
            Assert.Contains("#shopOddsTable", screens[0]);
            Assert.Contains("\"100%\"", screens[0]);
            Assert.Contains("#coinBalance \"1,700\"", screens[1]);
            Assert.Contains("#crystalBalance \"40\"", screens[1]);
            // Bought chests stay as resources until opened; the quantity of 2 shows one purchase
            // of two, not two separate lines.
            var progress = server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress");
            Assert.Contains(progress.GetProperty("resources").EnumerateArray(), c => c.GetProperty("id").GetString() == "chest_common" && c.GetProperty("quantity").GetInt64() == 2);
        }

        /// <summary>A look bought and chosen, previewed, the looks filtered by hero, and a track set for the menu.</summary>
        [Fact]
        public void CollectionChoosesABoughtLook()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            // The crystal exchange comes first and the script waits for coins of "500" after the
            // skin purchase, so the collection opens only once the skin is owned. The hero filter
            // is set to morr, which is why lira_autumn must vanish from the third screen.
            var screens = Play(game, FirstStart("Collector") + "; click coinsShop; click confirmExchange; until \"40\"; click navShop; "
                + "click shopTab_skin; click Autumn Leaves; click shopBuy; click messageAction; until \"500\"; click navCollection; "
                + "click collectionItem_lira_autumn; click collectionApply; until Remove; screen; click collectionPreview; click skinPreviewAttack; until #skinPreviewPanel; screen; "
                + "click closeDialog; click collectionHeroFilter; click collectionHero_morr; until collectionItem_morr_ember; screen; click collectionMusic; "
                + "click musicSlot_menu_battle_main; until Frontline; screen");
            Assert.Contains("#coinBalance \"500\"", screens[0]);
            Assert.Contains("#collectionApply \"Remove\"", screens[0]);
            Assert.Contains("#skinPreviewPanel", screens[1]);
            Assert.Contains("#dialogTitle \"Autumn Leaves\"", screens[1]);
            Assert.Contains("#collectionItem_morr_ember", screens[2]);
            Assert.DoesNotContain("#collectionItem_lira_autumn", screens[2]);
            Assert.Contains("#musicMenuSlot \"Frontline\"", screens[3]);
            // heroSkins holds the skins chosen per hero, so lira_autumn there shows
            // collectionApply was stored, not only shown.
            var skins = server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress").GetProperty("heroSkins");
            Assert.Contains(skins.EnumerateArray(), c => c.GetProperty("skin").GetString() == "lira_autumn");
        }

        /// <summary>Fragments from chests opened in the game pay for a look crafted there. Six legendary chests give at
        /// least 30 rare shards, three whole fragments, whatever else they roll.</summary>
        [Fact]
        public void CollectionCraftsALookFromChestFragments()
        {
            // The server gets --dev-tools true so that the /api/dev/grant-chest calls below are
            // served.
            using var server = new ServerProcess("--dev-tools", "true");
            using var game = new GameProcess().PointAt(server.Url);
            // The first Play only creates the account; its token is needed before chests can be
            // granted to it.
            Play(game, FirstStart("Crafter"));
            // Six legendary chests for arena 1 are granted straight to the account's resources
            // over HTTP, before the game reopens and reads them.
            for (var i = 0; i < 6; i++) server.Call("/api/dev/grant-chest", TokenOf(game), new { quality = "legendary", arena = 1 });
            // The chest is opened from the collection's resources screen, not the shop, and the
            // fragments it yields pay for morr_ember under collectionRecolors. messageAction
            // confirms the craft.
            var screens = Play(game, Resume + "; click navCollection; click collectionResources; click collectionItem_chest_legendary; "
                + "click collectionApply; click chestSkipAll; click chestCollect; click collectionRecolors; "
                + "click collectionItem_morr_ember; click collectionApply; click messageAction; until Crafted; screen");
            Assert.Contains("#collectionDetailCount \"Crafted\"", screens[0]);
            Assert.Contains("#coinBalance \"500\"", screens[0]);
            // The crafted skin must appear in progress.skins on the server, not only as "Crafted"
            // in the detail view.
            Assert.Contains(server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress").GetProperty("skins").EnumerateArray(), s => s.GetString() == "morr_ember");
        }

        /// <summary>Requests accepted, declined, sent from a lookup and cancelled; a friend's profile and back; a friend
        /// removed through the menu.</summary>
        [Fact]
        public void FriendsAcceptDeclineRequestCancelViewAndRemove()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Friendly"));
            // Three guests play separate roles: one request is accepted, one declined, and one
            // account is found by uid and sent a request that is then cancelled.
            string me = UidOf(server, TokenOf(game)), asker = server.Guest("Asker"), pest = server.Guest("Pesterer"), found = server.Guest("Foundone");
            string askerUid = UidOf(server, asker), pestUid = UidOf(server, pest), foundUid = UidOf(server, found);
            // Both incoming requests exist before the game resumes, so the requests tab lists them
            // on first open.
            server.Call("/api/friends/request", asker, new { uid = me });
            server.Call("/api/friends/request", pest, new { uid = me });
            // The cancel of the outgoing request is checked on screen (screens[0]) before it is
            // clicked. The last screen waits until Asker's name is gone, so it is taken only after
            // the removal is applied.
            var screens = Play(game, Resume + "; click friendsButton; click friendsTabRequests; click friendAccept_" + askerUid + "; "
                + "click friendDecline_" + pestUid + "; click friendsTabAdd; type addFriendUid " + foundUid + "; click findFriend; "
                + "click foundFriendAction; click friendsTabRequests; until friendCancel_" + foundUid + "; screen; click friendCancel_" + foundUid + "; click friendsTabList; until \"Asker\"; screen; "
                + "click friendRow_" + askerUid + "; click friendMenuProfile; until #playerDisplayName; screen; click profileBackToFriends; "
                + "click friendRow_" + askerUid + "; click friendMenuRemove; click friendRemoveYes; until !#friendName \"Asker\"; screen");
            Assert.Contains("#friendCancel_" + foundUid, screens[0]);
            Assert.DoesNotContain("#friendRow_" + pestUid, screens[0]);
            // The decline and the cancel are checked from the other accounts' side through their
            // own /api/friends views.
            Assert.False(Lists(server.Call("/api/friends", pest), "outgoing", me));
            Assert.False(Lists(server.Call("/api/friends", found), "incoming", me));
            Assert.Contains("#friendName \"Asker\"", screens[1]);
            Assert.Contains("#playerDisplayName \"Asker\"", screens[2]);
            Assert.Contains("#profileBackToFriends", screens[2]);
            // The friend's profile must not offer renameProfile, which shows the game opened
            // another player's profile and not its own.
            Assert.DoesNotContain("#renameProfile", screens[2]);
            Assert.DoesNotContain("#friendName \"Asker\"", screens[3]);
            // Removal is checked on Asker's side as well: the game is no longer in Asker's friends
            // list.
            Assert.False(Lists(server.Call("/api/friends", asker), "friends", me));
        }

        /// <summary>A friend's line over the notify socket, as that friend's client sends it.</summary>
        static void SendChat(ServerProcess server, string token, string to, string text)
        {
            // A separate client socket per call, disposed on return, so each chat line opens and
            // closes its own /notify connection.
            using var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri("ws" + server.Url.Substring(4) + "/notify"), CancellationToken.None).Wait();
            string Receive(string type)
            {
                // Each read is handled as one whole message in a 64 KiB buffer; reads whose text
                // lacks the wanted type are skipped and the loop reads again.
                var buffer = new byte[65536];
                while (true)
                {
                    // Each read is cancelled after 10 seconds, so an awaited reply that never
                    // comes ends the test with an exception instead of hanging.
                    var got = socket.ReceiveAsync(buffer, new CancellationTokenSource(10000).Token).Result;
                    var message = Encoding.UTF8.GetString(buffer, 0, got.Count);
                    // The match is a substring test on the raw JSON, so it depends on the server
                    // writing "type":"..." with no space after the colon.
                    if (message.Contains("\"type\":\"" + type + "\"")) return message;
                }
            }
            void Send(string json) => socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            // The hello carries the friend's access token; waiting for "ready" makes sure the
            // connection is signed in before chat.send is used.
            Send("{\"accessToken\":\"" + token + "\",\"activity\":\"menu\",\"type\":\"hello\"}");
            Receive("ready");
            Send("{\"type\":\"chat.send\",\"id\":\"1\",\"to\":\"" + to + "\",\"text\":\"" + text + "\",\"emote\":\"\"}");
            // Waiting for chat.ack makes sure the server has stored the line before the socket
            // closes and the game reads its dialogs.
            Receive("chat.ack");
        }

        /// <summary>A friend's lines read all from the dialogs, the history, a line sent back, a line reported, the friend
        /// blocked from the dialog and unblocked from the friends' list.</summary>
        [Fact]
        public void ChatReadsSendsReportsBlocksAndUnblocks()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Reader"));
            // mine is the game's token and me its uid; friend is the writer's guest token.
            string mine = TokenOf(game), me = UidOf(server, mine), friend = server.Guest("Writer");
            string friendUid = UidOf(server, friend);
            server.Call("/api/friends/request", friend, new { uid = me });
            // The friendship must exist before SendChat, as chat goes between friends.
            server.Call("/api/friends/accept", mine, new { uid = friendUid });
            // The line is sent while the game is not running, so it is waiting as unread when the
            // game resumes.
            SendChat(server, friend, me, "Hello from the fort");
            // The dialog's own Hello from the fort bubble is clicked to open the report menu. The
            // script waits for friendUnblock_ to show under the requests tab before unblocking,
            // and ends only once it is gone.
            var screens = Play(game, Resume + "; click mailButton; until #chatRowUnread; screen; click chatReadAll; until !#chatRowUnread; screen; click Writer; "
                + "type chatInput Hello from the gate; click chatSend; click Hello from the fort; click chatReportItem; click chatReasonSpam; until #chatReportDone; screen; "
                + "click chatReportSkip; click chatPeerMore; click chatBlockItem; click chatBlockYes; click chatClose; "
                + "click friendsButton; click friendsTabRequests; until friendUnblock_; screen; click friendUnblock_" + friendUid + "; until !friendUnblock_");
            Assert.Contains("#chatRowUnread \"1\"", screens[0]);
            Assert.DoesNotContain("#chatRowUnread", screens[1]);
            Assert.Contains("#chatBubbleText \"Hello from the fort\"", screens[2]);
            Assert.Contains("#chatReportDone", screens[2]);
            Assert.Contains("#friendUnblock_" + friendUid, screens[3]);
            // After chatReadAll the server's unread count is 0, not just the badge.
            Assert.Equal(0, server.Call("/api/chat", mine).GetProperty("unread").GetInt32());
            // The history is read from the friend's side, with the game as peer, to show the
            // game's reply reached the server under the game's uid.
            var history = server.Call("/api/chat/history?peer=" + me, friend).GetProperty("messages");
            Assert.Contains(history.EnumerateArray(), m => m.GetProperty("from").GetString() == me && m.GetProperty("text").GetString() == "Hello from the gate");
            // An empty blocked list shows the unblock from the friends' list undid the block made
            // in the dialog.
            Assert.Empty(server.Call("/api/chat/blocks", mine).GetProperty("blocked").EnumerateArray());
        }
    }
}
