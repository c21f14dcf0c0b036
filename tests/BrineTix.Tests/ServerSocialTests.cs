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
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Firstname") + "; click navShop; wait 1; click shopTab_avatar; wait 1; click NOX; wait 1; click shopBuy; wait 2; "
                + "click shopTab_emotion; wait 1; click GARR · RAGE; wait 1; click shopBuy; wait 2; click navProfile; wait 1; click renameProfile; wait 1; "
                + "type newNickname Secondname; wait 1; click confirmRename; wait 3; click chooseAvatar; wait 1; click Nox; wait 1; click applyCosmetic; wait 2; "
                + "click closeDialog; wait 1; click chooseEmotes; wait 1; click emoteSlot_1; click chooseEmote_garr_angry; click saveEmotes; wait 2; screen; "
                + "click Season 1; wait 1; screen");
            Assert.Contains("#profileName \"Secondname\"", screens[0]);
            Assert.Contains("#profileEmoteCount \"2 / 4\"", screens[0]);
            Assert.Contains("#dialogTitle \"Season 1\"", screens[1]);
            Assert.Contains("#seasonDetail", screens[1]);
            var bootstrap = server.Call("/api/bootstrap", TokenOf(game));
            Assert.Equal("Secondname", bootstrap.GetProperty("profile").GetProperty("nickname").GetString());
            Assert.Equal("avatar_3", bootstrap.GetProperty("progress").GetProperty("appearance").GetProperty("avatar").GetString());
            Assert.Equal(new[] { "morr_like", "garr_angry", "", "" }, bootstrap.GetProperty("progress").GetProperty("emotes").EnumerateArray().Select(e => e.GetString()));
        }

        /// <summary>Crystals exchanged for coins, a chest bought twice over, and the chests' odds.</summary>
        [Fact]
        public void ShopExchangesCrystalsBuysChestsAndShowsTheOdds()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Shopper") + "; click coinsShop; wait 1; click confirmExchange; wait 2; click navShop; wait 1; "
                + "click shopOddsLink; wait 1; screen; click closeDialog; click shopTab_chests; wait 1; click shopPlus; click shopBuy; wait 2; screen");
            Assert.Contains("#shopOddsTable", screens[0]);
            Assert.Contains("\"100%\"", screens[0]);
            Assert.Contains("#coinBalance \"1,700\"", screens[1]);
            Assert.Contains("#crystalBalance \"40\"", screens[1]);
            var progress = server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress");
            Assert.Contains(progress.GetProperty("resources").EnumerateArray(), c => c.GetProperty("id").GetString() == "chest_common" && c.GetProperty("quantity").GetInt64() == 2);
        }

        /// <summary>A look bought and chosen, previewed, the looks filtered by hero, and a track set for the menu.</summary>
        [Fact]
        public void CollectionChoosesABoughtLook()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Collector") + "; click coinsShop; wait 1; click confirmExchange; wait 2; click navShop; wait 1; "
                + "click shopTab_skin; wait 1; click Autumn Leaves; wait 1; click shopBuy; wait 1; click messageAction; wait 2; click navCollection; wait 2; "
                + "click collectionItem_lira_autumn; wait 1; click collectionApply; wait 2; screen; click collectionPreview; wait 1; click skinPreviewAttack; wait 1; screen; "
                + "click closeDialog; click collectionHeroFilter; wait 1; click collectionHero_morr; wait 1; screen; click collectionMusic; wait 1; "
                + "click musicSlot_menu_battle_main; wait 1; screen");
            Assert.Contains("#coinBalance \"500\"", screens[0]);
            Assert.Contains("#collectionApply \"Remove\"", screens[0]);
            Assert.Contains("#skinPreviewPanel", screens[1]);
            Assert.Contains("#dialogTitle \"Autumn Leaves\"", screens[1]);
            Assert.Contains("#collectionItem_morr_ember", screens[2]);
            Assert.DoesNotContain("#collectionItem_lira_autumn", screens[2]);
            Assert.Contains("#musicMenuSlot \"Frontline\"", screens[3]);
            var skins = server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress").GetProperty("heroSkins");
            Assert.Contains(skins.EnumerateArray(), c => c.GetProperty("skin").GetString() == "lira_autumn");
        }

        /// <summary>Fragments from chests opened in the game pay for a look crafted there. Six legendary chests give at
        /// least 30 rare shards, three whole fragments, whatever else they roll.</summary>
        [Fact]
        public void CollectionCraftsALookFromChestFragments()
        {
            using var server = new ServerProcess("--dev-tools", "true");
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Crafter"));
            for (var i = 0; i < 6; i++) server.Call("/api/dev/grant-chest", TokenOf(game), new { quality = "legendary", arena = 1 });
            var screens = Play(game, Resume + "; click navCollection; wait 2; click collectionResources; wait 1; click collectionItem_chest_legendary; "
                + "click collectionApply; wait 1; click chestSkipAll; wait 3; click chestCollect; wait 1; click collectionRecolors; wait 1; "
                + "click collectionItem_morr_ember; wait 1; click collectionApply; wait 1; click messageAction; wait 2; screen");
            Assert.Contains("#collectionDetailCount \"Crafted\"", screens[0]);
            Assert.Contains("#coinBalance \"500\"", screens[0]);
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
            string me = UidOf(server, TokenOf(game)), asker = server.Guest("Asker"), pest = server.Guest("Pesterer"), found = server.Guest("Foundone");
            string askerUid = UidOf(server, asker), pestUid = UidOf(server, pest), foundUid = UidOf(server, found);
            server.Call("/api/friends/request", asker, new { uid = me });
            server.Call("/api/friends/request", pest, new { uid = me });
            var screens = Play(game, Resume + "; click friendsButton; wait 2; click friendsTabRequests; wait 1; click friendAccept_" + askerUid + "; wait 2; "
                + "click friendDecline_" + pestUid + "; wait 2; click friendsTabAdd; wait 1; type addFriendUid " + foundUid + "; click findFriend; wait 2; "
                + "click foundFriendAction; wait 2; click friendsTabRequests; wait 1; screen; click friendCancel_" + foundUid + "; wait 2; click friendsTabList; wait 1; screen; "
                + "click friendRow_" + askerUid + "; wait 1; click friendMenuProfile; wait 2; screen; click profileBackToFriends; wait 1; "
                + "click friendRow_" + askerUid + "; wait 1; click friendMenuRemove; wait 1; click friendRemoveYes; wait 2; screen");
            Assert.Contains("#friendCancel_" + foundUid, screens[0]);
            Assert.DoesNotContain("#friendRow_" + pestUid, screens[0]);
            Assert.False(Lists(server.Call("/api/friends", pest), "outgoing", me));
            Assert.False(Lists(server.Call("/api/friends", found), "incoming", me));
            Assert.Contains("#friendName \"Asker\"", screens[1]);
            Assert.Contains("#playerDisplayName \"Asker\"", screens[2]);
            Assert.Contains("#profileBackToFriends", screens[2]);
            Assert.DoesNotContain("#renameProfile", screens[2]);
            Assert.DoesNotContain("#friendName \"Asker\"", screens[3]);
            Assert.False(Lists(server.Call("/api/friends", asker), "friends", me));
        }

        /// <summary>A friend's line over the notify socket, as that friend's client sends it.</summary>
        static void SendChat(ServerProcess server, string token, string to, string text)
        {
            using var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri("ws" + server.Url.Substring(4) + "/notify"), CancellationToken.None).Wait();
            string Receive(string type)
            {
                var buffer = new byte[65536];
                while (true)
                {
                    var got = socket.ReceiveAsync(buffer, new CancellationTokenSource(10000).Token).Result;
                    var message = Encoding.UTF8.GetString(buffer, 0, got.Count);
                    if (message.Contains("\"type\":\"" + type + "\"")) return message;
                }
            }
            void Send(string json) => socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            Send("{\"accessToken\":\"" + token + "\",\"activity\":\"menu\",\"type\":\"hello\"}");
            Receive("ready");
            Send("{\"type\":\"chat.send\",\"id\":\"1\",\"to\":\"" + to + "\",\"text\":\"" + text + "\",\"emote\":\"\"}");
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
            string mine = TokenOf(game), me = UidOf(server, mine), friend = server.Guest("Writer");
            string friendUid = UidOf(server, friend);
            server.Call("/api/friends/request", friend, new { uid = me });
            server.Call("/api/friends/accept", mine, new { uid = friendUid });
            SendChat(server, friend, me, "Hello from the fort");
            var screens = Play(game, Resume + "; click mailButton; wait 2; screen; click chatReadAll; wait 2; screen; click Writer; wait 2; "
                + "type chatInput Hello from the gate; click chatSend; wait 2; click Hello from the fort; wait 1; click chatReportItem; wait 1; click chatReasonSpam; wait 2; screen; "
                + "click chatReportSkip; wait 1; click chatPeerMore; wait 1; click chatBlockItem; wait 1; click chatBlockYes; wait 2; click chatClose; wait 1; "
                + "click friendsButton; wait 2; click friendsTabRequests; wait 1; screen; click friendUnblock_" + friendUid + "; wait 2");
            Assert.Contains("#chatRowUnread \"1\"", screens[0]);
            Assert.DoesNotContain("#chatRowUnread", screens[1]);
            Assert.Contains("#chatBubbleText \"Hello from the fort\"", screens[2]);
            Assert.Contains("#chatReportDone", screens[2]);
            Assert.Contains("#friendUnblock_" + friendUid, screens[3]);
            Assert.Equal(0, server.Call("/api/chat", mine).GetProperty("unread").GetInt32());
            var history = server.Call("/api/chat/history?peer=" + me, friend).GetProperty("messages");
            Assert.Contains(history.EnumerateArray(), m => m.GetProperty("from").GetString() == me && m.GetProperty("text").GetString() == "Hello from the gate");
            Assert.Empty(server.Call("/api/chat/blocks", mine).GetProperty("blocked").EnumerateArray());
        }
    }
}
