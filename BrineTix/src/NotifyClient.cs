using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BrineTix
{
/// <summary>The registration message.</summary>
[System.Serializable]
internal sealed class NotifyHello
{
    public string accessToken, activity, type = "hello";
}

/// <summary>
/// Presence channel to the server's notification hub. The game polls messages on its main thread
/// and never touches the ClientWebSocket directly.
/// </summary>
public sealed class NotifyClient : IDisposable
{
    ClientWebSocket socket;       // replaced per connection so the client can reconnect
    public readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
    readonly CancellationTokenSource cancel = new CancellationTokenSource();
    readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);
    volatile bool ended;

    public bool Connected => socket?.State == WebSocketState.Open;
    public bool Ended => ended;

    /// <summary>
    /// async void: the caller cannot await this and follows progress through Connected and Ended.
    /// </summary>
    public async void Connect(string address, string accessToken, bool battle)
    {
        // Tell the hub what this socket is for.
        string hello = JsonUtility.ToJson(new NotifyHello { accessToken = accessToken,
            activity = battle ? "battle" : "menu" });
        // Every failure, including a close from the server, ends the loop, and ended turns true on
        // all paths.
        try
        {
            ended = false;
            socket = new ClientWebSocket();
            // Keep-alive at the same period the ping timeout uses.
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(PingLostAfter);
            await socket.ConnectAsync(new Uri(address), cancel.Token);
            // The hello is sent before the receive loop starts, so it is the first message the hub
            // gets.
            await SendRaw(hello);
            var chunk = new byte[4096];
            while (Connected && !cancel.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), cancel.Token)
                        .ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        throw new IOException("Соединение закрыто");    // a graceful close ends the connection too
                    message.Write(chunk, 0, result.Count);
                    // A message over 64 KiB ends the connection.
                    if (message.Length > 64 * 1024) throw new IOException("Пакет слишком велик");
                }
                while (!result.EndOfMessage);
                var text = Encoding.UTF8.GetString(message.ToArray());
                // A pong is recognised only in this exact compact form. It is still queued for the
                // main thread.
                if (text.Contains("\"type\":\"pong\"")) TimePong();
                messages.Enqueue(text);
            }
        }
        catch (Exception) { }
        finally { ended = true; }
    }

    // A ping unanswered for this many seconds is overdue and gets replaced by a fresh one.
    const double PingLostAfter = 10;
    long pingStamp;               // 0 = no ping in flight; one outstanding ping at a time

    /// <summary>Send a ping, timing it unless one is already being timed and not yet overdue.</summary>
    public void Ping()
    {
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        long stamp = Interlocked.Read(ref pingStamp);
        // Example: with Frequency 10,000,000 a ping is overdue after 100,000,000 ticks, which is
        // 10 s.
        bool lost = stamp != 0 && now - stamp > (long)(PingLostAfter * System.Diagnostics.Stopwatch.Frequency);
        // A fresh timing only when none is in flight or the last one is overdue.
        if (stamp == 0 || lost) Interlocked.Exchange(ref pingStamp, now);
        Send("{\"type\":\"ping\"}");
    }

    /// <summary>A pong arrived on the receive loop; convert elapsed ticks exactly once.</summary>
    void TimePong()
    {
        // Resetting to 0 makes a second pong for the same ping record nothing.
        long stamp = Interlocked.Exchange(ref pingStamp, 0);
        if (stamp != 0) Interlocked.Exchange(ref roundTripTicks,
            System.Diagnostics.Stopwatch.GetTimestamp() - stamp);
    }

    long roundTripTicks = -1;     // the last measured ping → pong time, one-shot

    /// <summary>The measured round-trip since the last call, in whole milliseconds.</summary>
    public int TakeRoundTrip()
    {
        long ticks = Interlocked.Exchange(ref roundTripTicks, -1);
        // Example: 123,456 ticks at 10,000,000 per second round to 12 ms. A nonzero trip reports
        // at least 1, and -1 means nothing new was measured.
        return ticks < 0 ? -1 : (int)Math.Max(1, Math.Round(ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency));
    }

    public async void Send(string json)
    {
        try { await SendRaw(json); } catch (Exception) { }
    }

    async Task SendRaw(string text)
    {
        // Only one send runs at a time; ClientWebSocket allows a single outstanding SendAsync.
        await sendLock.WaitAsync(cancel.Token);
        try
        {
            // Sending on a dead server must fail, not silently succeed and leave the peer waiting.
            if (!Connected) throw new IOException("Нет связи с сервером");
            var data = Encoding.UTF8.GetBytes(text);
            await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text,
                endOfMessage: true, cancellationToken: cancel.Token);
        }
        finally { sendLock.Release(); }
    }

    public void Dispose()
    {
        cancel.Cancel();
        // Abort first so a pending receive does not hold Dispose.
        socket?.Abort();
        socket?.Dispose();
    }
}
}
