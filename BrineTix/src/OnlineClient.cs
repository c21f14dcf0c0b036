/*
 * Opens a WebSocket to a match server and sends a handshake that is the caller's request JSON with
 * its stream field set to 4. It then loops receiving messages: it joins each message's fragments,
 * turns binary frames into text with StateStreamDecoder, and queues every JSON text on messages
 * for another part of the program to drain. A message containing "type":"left" completes the left
 * task instead of being queued. Failures become "LOCAL_ERROR:" entries unless cancellation has
 * started. Sends go through one semaphore, frame gaps are timed with Interlocked fields, and
 * LeaveMatch or Dispose cancel the shared token and then abort the socket.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    public sealed class OnlineClient : IDisposable
    {
        /// <summary>
        /// Created only in Connect, so Connected stays false until Connect has run.
        /// </summary>
        private System.Net.WebSockets.ClientWebSocket socket;
        /// <summary>
        /// Holds received JSON texts and "LOCAL_ERROR:"-prefixed strings from the receive loop and
        /// from failed sends, in arrival order.
        /// </summary>
        public readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        private readonly TaskCompletionSource<bool> left = new TaskCompletionSource<bool>();
        /// <summary>
        /// One token covers connect, receive, send and the send-lock wait. Once it is cancelled,
        /// failures are no longer queued as errors.
        /// </summary>
        private CancellationTokenSource cancel = new CancellationTokenSource();
        private SemaphoreSlim sendLock = new SemaphoreSlim(1);
        /// <summary>A gap longer than this between frames is counted as a stall.</summary>
        public const double StallSeconds = 0.2;
        /// <summary>
        /// Stopwatch timestamp of the last complete message, or 0 before the first. It is touched
        /// only through Interlocked because the loop can resume on a pool thread after
        /// ConfigureAwait(false).
        /// </summary>
        private long lastFrameTicks;
        private int stalls;
        public bool Connected => socket != null && socket.State == System.Net.WebSockets.WebSocketState.Open;

        /// <summary>
        /// As async void it returns to the caller at the first await, and its failures reach the
        /// caller only through messages.
        /// </summary>
        public async void Connect(string address, string request)
        {
            try
            {
                socket = new System.Net.WebSockets.ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                await socket.ConnectAsync(new Uri(address), cancel.Token);
                await SendRaw(Handshake(request));
                var frames = new StateStreamDecoder();
                var buffer = new byte[64 * 1024];
                while (Connected && !cancel.IsCancellationRequested)
                {
                    using var stream = new MemoryStream();
                    System.Net.WebSockets.WebSocketReceiveResult result;
                    // A message can arrive in several fragments, and each one is appended until
                    // EndOfMessage.
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).ConfigureAwait(false);
                        if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                            throw new IOException("Соединение закрыто");
                        stream.Write(buffer, 0, result.Count);
                        // Checked after each 64 KB chunk, so a message over 2 MiB ends the
                        // connection through the catch below.
                        if (stream.Length > 2 * 1024 * 1024) throw new IOException("Пакет слишком велик");
                    } while (!result.EndOfMessage);
                    // Timed once per whole message, not per fragment.
                    NoteFrame(System.Diagnostics.Stopwatch.GetTimestamp());
                    var json = result.MessageType == System.Net.WebSockets.WebSocketMessageType.Binary
                        ? frames.Decode(stream.ToArray())
                        : System.Text.Encoding.UTF8.GetString(stream.ToArray());
                    // A plain substring test on the raw text, so it matches only this exact
                    // spelling with no spaces around the colon.
                    if (json.Contains("\"type\":\"left\""))
                        left.TrySetResult(true);
                    else
                        messages.Enqueue(json);
                }
                // The loop also ends when the socket leaves the Open state without cancellation,
                // and that is reported as an error too.
                if (!cancel.IsCancellationRequested)
                    messages.Enqueue("LOCAL_ERROR:Соединение закрыто");
            }
            catch (Exception err)
            {
                if (!cancel.IsCancellationRequested) messages.Enqueue("LOCAL_ERROR:" + err.Message);
            }
        }

        private void NoteFrame(long now)
        {
            // Exchange stores the new time and returns the old one in one step. For example, with
            // Frequency at 10,000,000 the threshold is 2,000,000 ticks, so a gap of 2,500,000 adds
            // one stall.
            var previous = System.Threading.Interlocked.Exchange(ref lastFrameTicks, now);
            if (previous != 0 && now - previous > (long)(StallSeconds * System.Diagnostics.Stopwatch.Frequency))
                System.Threading.Interlocked.Increment(ref stalls);
        }

        /// <summary>Seconds since the last frame arrived, or negative before the first one.</summary>
        public double SinceLastFrame
        {
            get
            {
                // Interlocked.Read keeps the 64-bit read whole on 32-bit runtimes.
                var last = System.Threading.Interlocked.Read(ref lastFrameTicks);
                return last == 0
                    ? -1
                    : (System.Diagnostics.Stopwatch.GetTimestamp() - last) / (double)System.Diagnostics.Stopwatch.Frequency;
            }
        }

        /// <summary>How many stretches outran StallSeconds, counted once and reset.</summary>
        public int TakeStalls() => System.Threading.Interlocked.Exchange(ref stalls, 0);

        /// <summary>
        /// Changes the caller's request object and does not wait for the send. Errors are queued.
        /// </summary>
        public void Send(Request request)
        {
            request.stream = 4;
            SendMessage(JsonUtility.ToJson(request));
        }

        /// <summary>
        /// Round-trips through Request, so only the fields Request declares reach the server.
        /// </summary>
        private static string Handshake(string json)
        {
            var request = JsonUtility.FromJson<Request>(json);
            request.stream = 4;
            return JsonUtility.ToJson(request);
        }

        private async void SendMessage(string text)
        {
            try { await SendRaw(text); }
            catch (Exception err) { messages.Enqueue("LOCAL_ERROR:" + err.Message); }
        }

        /// <summary>
        /// Concurrent sends on one socket are not allowed; the lock serialises them.
        /// </summary>
        private async Task SendRaw(string text)
        {
            // After Dispose the cancelled token makes this wait throw, so late sends fail instead
            // of touching the aborted socket.
            await sendLock.WaitAsync(cancel.Token);
            try
            {
                if (!Connected) throw new IOException("Нет связи с сервером");
                var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                await socket.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, cancel.Token);
            }
            finally { sendLock.Release(); }
        }

        /// <summary>Полный выход из матча: сдаться и дождаться ответа сервера (не дольше трёх секунд),
        /// затем закрыть соединение.</summary>
        public async Task LeaveMatch()
        {
            try
            {
                // Bounds the whole leave to three seconds. It also ends the pending receive, which
                // then exits quietly because cancellation is requested.
                cancel.CancelAfter(3000);
                await SendRaw(JsonUtility.ToJson(new Request { type = "surrender" }));
                // WhenAny does not throw, so the leave finishes whether the left message, the
                // delay or the cancellation comes first.
                await Task.WhenAny(left.Task, Task.Delay(3000, cancel.Token));
            }
            catch (Exception) { }
            finally { Dispose(); }
        }

        /// <summary>
        /// Cancelling first lets the receive loop's catch see the cancellation and skip queueing an
        /// error for the abort.
        /// </summary>
        public void Dispose()
        {
            cancel.Cancel();
            socket?.Abort();
            socket?.Dispose();
        }
    }

    /// <summary>
    /// Reads the binary frames of one match connection. A binary frame carries the same JSON
    /// message as a text frame, as its UTF-8 bytes.
    /// </summary>
    public sealed class StateStreamDecoder
    {
        /// <summary>
        /// No framing: the whole frame is the UTF-8 text of one message.
        /// </summary>
        public string Decode(byte[] frame) => System.Text.Encoding.UTF8.GetString(frame);
    }
}
