/*
 * Keeps the most recent 200 Unity log lines in a fixed ring. Register subscribes Receive to the
 * threaded log callback at subsystem registration. Receive formats each message with a UTC time
 * and a one-letter level, clips it, adds up to four stack lines for errors, exceptions and
 * asserts, and scrubs emails, bearer tokens and long hex runs before storing it under a lock.
 * Snapshot copies the lines newest first, keeps as many as fit a byte budget, and returns them
 * oldest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BrineTix.Diagnostics
{
    public static class RuntimeLogBuffer
    {
        public const int Capacity = 200;
        private const int LineLimit = 400;
        private const int StackLines = 4;
        private static readonly object gate = new object();
        private static readonly string[] lines = new string[Capacity];
        private static int next;
        private static int count;
        private static long total;
        private static bool registered;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // The ring is cleared on every registration, but total is not. The static flag stops
            // Receive being subscribed twice while static state persists.
            lock (gate) { next = 0; count = 0; Array.Clear(lines, 0, lines.Length); }
            if (registered) return;
            registered = true;
            Application.logMessageReceivedThreaded += Receive;
        }

        /// <summary>
        /// May run on any thread, hence the lock around the ring; exceptions are swallowed so
        /// logging cannot throw back into the log callback.
        /// </summary>
        private static void Receive(string message, string stackTrace, LogType type)
        {
            try
            {
                StringBuilder line = new StringBuilder(64);
                line.Append(DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(' ');
                line.Append(Tag(type)).Append(' ');
                line.Append(Clip(message ?? "", LineLimit));
                if ((type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
                    && !string.IsNullOrEmpty(stackTrace))
                {
                    string[] parts = stackTrace.Split('\n');
                    for (int i = 0, r = Math.Min(StackLines, parts.Length); i < r; i++)
                        if (parts[i].Trim().Length > 0) line.Append("\n    ").Append(Clip(parts[i].Trim(), 200));
                }
                string value = Scrub(line.ToString());
                lock (gate)
                {
                    // next is the slot to write; once the ring is full, the oldest line is
                    // overwritten. total counts every line ever stored.
                    lines[next] = value;
                    next = (next + 1) % Capacity;
                    if (count < Capacity) count++;
                    total++;
                }
            }
            catch (Exception) { }
        }

        private static string Tag(LogType type)
        {
            switch (type) { case LogType.Error: return "E"; case LogType.Assert: return "A"; case LogType.Warning: return "W"; case LogType.Exception: return "X"; default: return "I"; }
        }

        private static string Clip(string value, int limit)
        {
            // Keeps limit characters and adds an ellipsis, so a 450-character message becomes 400
            // characters plus "…".
            return value.Length > limit ? value.Substring(0, limit) + "…" : value;
        }

        private static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex Bearer = new Regex(@"Bearer\s+[A-Za-z0-9._\-]+", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Runs of 32 or more hex digits between word boundaries.
        /// </summary>
        private static readonly Regex LongHex = new Regex(@"\b[A-Fa-f0-9]{32,}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static string Scrub(string value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? "";
            // Emails are replaced first, then bearer tokens, then long hex runs.
            value = Email.Replace(value, "<email>");
            value = Bearer.Replace(value, "Bearer <token>");
            value = LongHex.Replace(value, "<hex>");
            return value;
        }

        /// <summary>The newest whole lines that fit the byte budget, oldest first.</summary>
        public static string Snapshot(int maxBytes)
        {
            List<string> copy = new List<string>(Capacity);
            lock (gate)
            {
                for (int i = 0; i < count; i++)
                    copy.Add(lines[(next - 1 - i + Capacity) % Capacity]);
            }
            int used = 0; int keep = 0;
            for (; keep < copy.Count; keep++)
            {
                // Counts UTF-8 bytes plus one for the newline and stops at the first line that
                // does not fit, so older lines are dropped even if they would fit. With a budget
                // of 100 and newest lines of 60 and 50 bytes, only the newest is kept.
                int size = Encoding.UTF8.GetByteCount(copy[keep]) + 1;
                if (used + size > maxBytes) break;
                used += size;
            }
            StringBuilder builder = new StringBuilder(used);
            // Appends in reverse, so the output runs oldest first.
            for (int i = keep - 1; i >= 0; i--) builder.Append(copy[i]).Append('\n');
            return builder.ToString();
        }

        public static int Count { get { lock (gate) return count; } }
        public static long Total { get { lock (gate) return total; } }
    }
}
