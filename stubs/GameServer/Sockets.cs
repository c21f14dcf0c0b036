// Stand-in for the game's server (the real one can't be had): the match socket "/" and the notify socket "/notify".
// Every socket's state (queue, rooms, notify sessions, groups) is read and changed under Store.Gate, the same lock the
// accounts use; replies are queued on the socket and written in order by its own writer, never under the lock.
// Settings: --match-tick MS (real time of one simulation tick, default 100: the game's 0.1 s step),
//           --bot-wait SECONDS (a search waits this long before bots take the empty seats; default: Ranked.json's
//           queueBotWaitSeconds).
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEngine;

namespace BrineTix.Server
{
    static partial class Sockets
    {
        /// <summary>Real time of one simulation tick.</summary>
        public static int TickMilliseconds = 100;
        /// <summary>Seconds a search waits before bots fill it; negative: the ranked rules' queueBotWaitSeconds.</summary>
        public static double BotWait = -1;

        public static void Map(WebApplication app)
        {
            if (int.TryParse(app.Configuration["match-tick"], out var tick) && tick > 0) TickMilliseconds = tick;
            if (double.TryParse(app.Configuration["bot-wait"], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var wait)) BotWait = wait;
            app.Map("/notify", context => Serve(context, link => new NotifySession(link)));
            Http.Notify = (account, json) =>
            {
                lock (Store.Gate) foreach (var s in NotifyHub.Of(account.profile.uid)) s.Link.Send(json);
            };
            app.Map("/", context => Serve(context, link => new MatchConnection(link)));
            _ = Task.Run(Clock);
        }

        static async Task Serve(HttpContext context, Func<Link, ISocketSession> open)
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var link = new Link(socket);
            var session = open(link);
            await link.Run(text =>
            {
                lock (Store.Gate) session.Receive(text);
            });
            lock (Store.Gate) session.Closed();
        }

        /// <summary>One tick of every room, and the queue and groups once a second.</summary>
        static async Task Clock()
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(TickMilliseconds));
            var second = DateTime.UtcNow;
            while (await timer.WaitForNextTickAsync())
            {
                try
                {
                    lock (Store.Gate)
                    {
                        MatchRooms.Tick();
                        if ((DateTime.UtcNow - second).TotalSeconds < 1) continue;
                        second = DateTime.UtcNow;
                        MatchQueue.Tick();
                        NotifyGroups.Tick();
                    }
                }
                catch (Exception e) { Console.Error.WriteLine("sockets: " + e); }
            }
        }

        public static string NewId() => Guid.NewGuid().ToString("N");
    }

    /// <summary>What a socket does with the messages it receives (called under Store.Gate).</summary>
    interface ISocketSession
    {
        void Receive(string text);
        void Closed();
    }

    /// <summary>A WebSocket whose whole text messages are handed on and whose replies are written in the order sent.</summary>
    sealed class Link
    {
        readonly WebSocket socket;
        readonly Channel<string> outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

        public Link(WebSocket socket) { this.socket = socket; }

        public void Send(string json) => outbox.Writer.TryWrite(json);
        public void Send(object message) => Send(JsonUtility.ToJson(message));
        /// <summary>Closes the socket once what was sent before has been written.</summary>
        public void Close() => outbox.Writer.TryComplete();

        public async Task Run(Action<string> receive)
        {
            var writer = Task.Run(Write);
            try
            {
                var buffer = new byte[16 * 1024];
                while (socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        message.Write(buffer, 0, result.Count);
                        if (message.Length > 64 * 1024) return;
                    } while (!result.EndOfMessage);
                    try { receive(Encoding.UTF8.GetString(message.ToArray())); }
                    catch (Exception e) { Console.Error.WriteLine("sockets: " + e); }
                }
            }
            catch (WebSocketException) { }
            catch (OperationCanceledException) { }
            finally
            {
                outbox.Writer.TryComplete();
                try { await writer; } catch (Exception) { }
            }
        }

        async Task Write()
        {
            await foreach (var text in outbox.Reader.ReadAllAsync())
            {
                if (socket.State != WebSocketState.Open) continue;
                try { await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception) { }
            }
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (Exception) { }
        }
    }
}
