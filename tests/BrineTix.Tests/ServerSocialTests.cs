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
        [Fact]
        public void ProfileRename()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Firstname") + "; click navProfile; wait 1; click renameProfile; wait 1; type newNickname Secondname; wait 1; "
                + "click confirmRename; wait 3; screen");
            Assert.Contains("#profileName \"Secondname\"", screens[0]);
            Assert.Equal("Secondname", server.Call("/api/bootstrap", TokenOf(game)).GetProperty("profile").GetProperty("nickname").GetString());
        }

        [Fact]
        public void CollectionChoosesABoughtLook()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Collector") + "; click coinsShop; wait 1; click confirmExchange; wait 2; screen; click navShop; wait 1; "
                + "click shopTab_skin; wait 1; click Autumn Leaves; wait 1; click shopBuy; wait 1; click messageAction; wait 2; click navCollection; wait 2; "
                + "click collectionItem_lira_autumn; wait 1; click collectionApply; wait 2; screen");
            Assert.Contains("#coinBalance \"2,000\"", screens[0]);
            Assert.Contains("#crystalBalance \"40\"", screens[0]);
            Assert.Contains("#coinBalance \"500\"", screens[1]);
            Assert.Contains("#collectionApply \"Remove\"", screens[1]);
            var skins = server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress").GetProperty("heroSkins");
            Assert.Contains(skins.EnumerateArray(), c => c.GetProperty("skin").GetString() == "lira_autumn");
        }

        [Fact]
        public void FriendsAcceptARequestSendOneAndRemoveOne()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Friendly"));
            string me = UidOf(server, TokenOf(game)), asker = server.Guest("Asker"), found = server.Guest("Foundone");
            string askerUid = UidOf(server, asker), foundUid = UidOf(server, found);
            server.Call("/api/friends/request", asker, new { uid = me });
            var screens = Play(game, Resume + "; click friendsButton; wait 2; click friendsTabRequests; wait 1; click friendAccept_" + askerUid + "; wait 2; "
                + "click friendsTabAdd; wait 1; type addFriendUid " + foundUid + "; click findFriend; wait 2; click foundFriendAction; wait 2; click friendsTabList; wait 1; screen; "
                + "click friendRow_" + askerUid + "; wait 1; click friendMenuRemove; wait 1; click friendRemoveYes; wait 2; screen");
            Assert.Contains("#friendName \"Asker\"", screens[0]);
            Assert.True(Lists(server.Call("/api/friends", found), "incoming", me));
            Assert.DoesNotContain("#friendName \"Asker\"", screens[1]);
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

        [Fact]
        public void ChatShowsHistoryAndBlocks()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Reader"));
            string mine = TokenOf(game), me = UidOf(server, mine), friend = server.Guest("Writer");
            string friendUid = UidOf(server, friend);
            server.Call("/api/friends/request", friend, new { uid = me });
            server.Call("/api/friends/accept", mine, new { uid = friendUid });
            SendChat(server, friend, me, "Hello from the fort");
            var screens = Play(game, Resume + "; click mailButton; wait 2; click Writer; wait 2; screen; click chatPeerMore; wait 1; click chatBlockItem; wait 1; "
                + "click chatBlockYes; wait 2");
            Assert.Contains("#chatBubbleText \"Hello from the fort\"", screens[0]);
            Assert.Contains(server.Call("/api/chat/blocks", mine).GetProperty("blocked").EnumerateArray(), b => b.GetProperty("uid").GetString() == friendUid);
        }
    }
}
