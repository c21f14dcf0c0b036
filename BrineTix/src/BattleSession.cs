using System;
using System.Text;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Persisted battle-room session, so an interrupted match can be resumed
    /// after a relaunch or a reconnect.
    ///
    ///  - The record holds the room code, token, server endpoint, mode and the
    ///    deadline for reconnecting.
    ///  - Expired tokens are deleted instead of shown, so a stale resume prompt
    ///    cannot appear on next launch.
    ///  - A malformed record is treated as corruption: clear it, never guess.
    /// </summary>
    public static class BattleSession
    {
        const string Key = "battle.session";
        public const string ActiveMatchRefusal = "У вас идёт бой — вернитесь в него";

        public static string ReplacedRoom = "";

        // Countdown left shortened by this much, so a late frame cannot race the
        // server's own expiry.
        public static readonly TimeSpan SafetyMargin = TimeSpan.FromSeconds(5);
        // How long a saved match stays resumable when no deadline is given.
        public static readonly TimeSpan ResumeWindow = TimeSpan.FromSeconds(120);

        [Serializable]
        sealed class Stored
        {
            public string roomCode = "", token = "", server = "", mode = "";
            /// <summary>
            /// Unix seconds, UTC. Fractions of a second are dropped.
            /// </summary>
            public long expiresAt;
        }

        public static event System.Action Changed;

        public static void Save(string roomCode, string token, string serverEndpoint,
                                string mode, DateTimeOffset expiresAtUtc)
        {
            // Without a room code or token nothing is written, and any earlier record stays.
            if (string.IsNullOrEmpty(roomCode) || string.IsNullOrEmpty(token)) return;
            var s = new Stored
            {
                roomCode = roomCode, token = token,
                server = serverEndpoint ?? "", mode = mode ?? "",
                expiresAt = expiresAtUtc.ToUnixTimeSeconds()
            };
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(s));
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>Remembers a match under the client's own window, used when
        /// the server did not send a deadline.</summary>
        public static void Save(string roomCode, string token, string serverEndpoint, string mode)
        {
            Save(roomCode, token, serverEndpoint, mode, DateTimeOffset.UtcNow + ResumeWindow);
        }

        /// <summary>Extends a still-running match after a reconnect, rebasing the
        /// deadline onto this client's clock.</summary>
        public static void Touch()
        {
            // Does nothing when there is no valid record. Room, token, server and mode are kept as
            // they are.
            if (Read() is Stored s)
                Save(s.roomCode, s.token, s.server, s.mode, DateTimeOffset.UtcNow + ResumeWindow);
        }

        /// <summary>The surviving match, or null after deleting an expired or
        /// corrupted record.</summary>
        public static Active Load()
        {
            if (Read() is not Stored s) return null;
            // With a 5 s margin and a 120 s window, a record survives only if it expires more than
            // 5 s and at most 180 s from now. A server deadline further out is deleted.
            var expires = DateTimeOffset.FromUnixTimeSeconds(s.expiresAt);
            var now = DateTimeOffset.UtcNow;
            // Expired (with margin to spare) or implausibly far in the future =
            // clock tampering or a corrupted value: delete it, never guess.
            if (expires - SafetyMargin <= now || expires > now + ResumeWindow + TimeSpan.FromMinutes(1))
            {
                Clear();
                return null;
            }
            return new Active
            {
                RoomCode = s.roomCode, Token = s.token, ServerEndpoint = s.server,
                Mode = s.mode, ExpiresAtUtc = expires
            };
        }

        /// <summary>
        /// Calls Load, so merely reading this can delete the record and raise Changed.
        /// </summary>
        public static bool HasActive => Load() != null;

        public static void Clear()
        {
            // Without a stored key nothing happens and no event fires, so repeated calls are
            // cheap.
            if (!PlayerPrefs.HasKey(Key)) return;
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>Handler that opens the saved match when a resume is requested.</summary>
        public static System.Action<Active> ResumeRequested;

        public static bool RequestResume()
        {
            var active = Load();
            // Copied to a local so the handler cannot become null between the check and the call.
            var requested = ResumeRequested;
            if (active == null || requested == null) return false;
            // The record is not cleared here; it stays until Clear is called.
            requested(active);
            return true;
        }

        static Stored Read()
        {
            if (!PlayerPrefs.HasKey(Key)) return null;
            try
            {
                // JsonUtility throws ArgumentException on malformed JSON, which is caught below.
                // Missing fields keep their defaults, so an empty room code or token also counts
                // as corruption.
                var s = JsonUtility.FromJson<Stored>(PlayerPrefs.GetString(Key, ""));
                if (s == null || string.IsNullOrEmpty(s.roomCode) || string.IsNullOrEmpty(s.token))
                {
                    Clear();
                    return null;
                }
                return s;
            }
            catch (ArgumentException)
            {
                Clear();
                return null;
            }
        }

        public sealed class Active
        {
            public string RoomCode, Token, ServerEndpoint, Mode;
            public DateTimeOffset ExpiresAtUtc;
            /// <summary>Time left to reconnect, already shortened by the safety
            /// margin.</summary>
            public TimeSpan Left => ExpiresAtUtc - BattleSession.SafetyMargin - DateTimeOffset.UtcNow;
        }
    }
}
