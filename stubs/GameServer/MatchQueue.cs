// Stand-in for the game's server (the real one can't be had): the match socket's queue — ranked and casual searches,
// a group's search by its id — with "queued" heartbeats, "match.found" and its accept window (MatchAccept), bots taking
// the seats the ranked rules (Ranked.json) let them take once the bot wait is over, and "cancel". An accepted match
// becomes a room (MatchRooms). Called under Store.Gate.
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;

namespace BrineTix.Server
{
    /// <summary>One queued socket.</summary>
    sealed class Seeker
    {
        public MatchConnection Connection;
        public Account Account;
        public string Uid => Account.profile.uid;
        public string Mode = "ranked", Search = "";
        public int Capacity;
        public DateTime Since = DateTime.UtcNow, BeatAt;
        public Found Found;
        public bool Accepted;
        public string Party => Search != "" ? Search : Uid;
    }

    /// <summary>A match found and waiting for its players to accept it.</summary>
    sealed class Found
    {
        public string Id = Sockets.NewId();
        public string Mode;
        public int Capacity, Map, Tier;
        public List<Seeker> Humans;
        public List<DateTime> BotAccepts = new List<DateTime>();
        public DateTime Deadline;
        public int Accepted(DateTime now) => Humans.Count(h => h.Accepted) + BotAccepts.Count(t => t <= now);
    }

    static class MatchQueue
    {
        static readonly List<Seeker> s_Seekers = new List<Seeker>();
        static readonly Random s_Random = new Random();

        static RankedDocument Rules => RankedRules.Current;
        static double BotWait => Sockets.BotWait >= 0 ? Sockets.BotWait : RankedRules.BotWait(Rules, s_Random.NextDouble());

        public static void Join(MatchConnection connection, Account account, Request r)
        {
            var seeker = new Seeker { Connection = connection, Account = account, Search = r.group ?? "", Capacity = r.capacity, Mode = r.mode };
            if (seeker.Search != "")
            {
                var group = NotifyGroups.BySearch(seeker.Search);
                if (group == null || group.Member(seeker.Uid) == null) { connection.Fail("Поиск группы уже завершён"); return; }
                seeker.Mode = group.Info.mode.kind;
                seeker.Capacity = group.Info.mode.players;
                // One socket per member: a second device's search is refused, the first keeps it.
                if (s_Seekers.Any(s => s.Uid == seeker.Uid && s.Search == seeker.Search)) { connection.Fail("Поиск уже идёт на другом устройстве"); return; }
            }
            else if ((seeker.Mode != "ranked" && seeker.Mode != "casual") || RankedRules.FormatIndex(seeker.Capacity) < 0)
            { connection.Fail("Такого режима нет"); return; }
            foreach (var old in s_Seekers.Where(s => s.Uid == seeker.Uid).ToList()) Leave(old, "replaced");
            connection.Seeker = seeker;
            s_Seekers.Add(seeker);
            Beat(seeker);
            if (seeker.Search != "" && PartyComplete(seeker.Search)) NotifyGroups.Searching(seeker.Search);
        }

        public static void Command(Seeker seeker, Request r)
        {
            switch (r.type)
            {
                case "cancel":
                    if (seeker.Found != null) { seeker.Connection.Send(new Response { type = "error", error = "Матч уже найден" }); return; }
                    var group = NotifyGroups.BySearch(seeker.Search);
                    Leave(seeker, "cancelled");
                    if (group != null) NotifyGroups.StopSearch(group, new GroupEvent { kind = "cancelled", uid = seeker.Uid, nickname = seeker.Account.profile.nickname });
                    return;
                case "match.accept":
                case "match.decline":
                    var found = seeker.Found;
                    if (found == null || found.Id != r.match) return;
                    if (r.type == "match.decline") { Refused(found, new[] { seeker }); return; }
                    seeker.Accepted = true;
                    Progress(found, DateTime.UtcNow);
                    return;
            }
        }

        /// <summary>The queued socket went away.</summary>
        public static void Lost(Seeker seeker)
        {
            if (!s_Seekers.Contains(seeker)) return;
            if (seeker.Found != null) { Refused(seeker.Found, new[] { seeker }); return; }
            s_Seekers.Remove(seeker);
            var group = NotifyGroups.BySearch(seeker.Search);
            if (group != null) NotifyGroups.StopSearch(group, new GroupEvent { kind = "lost", uid = seeker.Uid, nickname = seeker.Account.profile.nickname });
        }

        /// <summary>A group's search ended: its members still queued leave the queue.</summary>
        public static void DropSearch(string search)
        {
            if (string.IsNullOrEmpty(search)) return;
            foreach (var s in s_Seekers.Where(s => s.Search == search).ToList())
            {
                if (s.Found != null) { Refused(s.Found, new[] { s }); continue; }
                Leave(s, "group");
            }
        }

        static void Leave(Seeker seeker, string reason)
        {
            s_Seekers.Remove(seeker);
            seeker.Connection.Seeker = null;
            seeker.Connection.Send(new Response { type = "queue_cancelled", reason = reason });
        }

        static void Beat(Seeker s)
        {
            s.BeatAt = DateTime.UtcNow;
            s.Connection.Send(new Response { type = "queued", waited = (int)(DateTime.UtcNow - s.Since).TotalSeconds });
        }

        static bool PartyComplete(string search)
        {
            var group = NotifyGroups.BySearch(search);
            return group != null && group.Info.members.All(m => s_Seekers.Any(s => s.Search == search && s.Uid == m.uid));
        }

        public static void Tick()
        {
            var now = DateTime.UtcNow;
            foreach (var s in s_Seekers.Where(s => s.Found == null && (now - s.BeatAt).TotalSeconds >= Rules.queueHeartbeatSeconds).ToList()) Beat(s);
            foreach (var s in s_Seekers.Where(s => s.Found == null && s.Capacity == 2 && Rules.queueDuelTimeoutSeconds > 0
                && (now - s.Since).TotalSeconds > Rules.queueDuelTimeoutSeconds).ToList()) Leave(s, "search_timeout");
            foreach (var found in s_Seekers.Select(s => s.Found).Where(f => f != null).Distinct().ToList())
            {
                Progress(found, now);
                if (now >= found.Deadline && found.Accepted(now) < found.Capacity) Refused(found, found.Humans.Where(h => !h.Accepted).ToArray());
            }
            foreach (var pool in s_Seekers.Where(s => s.Found == null).GroupBy(s => (s.Mode, s.Capacity)).ToList()) Match(pool.ToList(), now);
        }

        /// <summary>Forms what matches the waiting seekers of one mode and format allow.</summary>
        static void Match(List<Seeker> pool, DateTime now)
        {
            var parties = pool.GroupBy(s => s.Party).Where(p => p.First().Search == "" || PartyComplete(p.Key))
                .OrderBy(p => p.Min(s => s.Since)).Select(p => p.ToList()).ToList();
            while (parties.Count > 0)
            {
                var first = parties[0];
                string mode = first[0].Mode;
                int capacity = first[0].Capacity;
                if (mode == "private") { parties.RemoveAt(0); Start(first, mode, capacity, now); continue; }
                double waited = (now - first.Min(s => s.Since)).TotalSeconds;
                int window = Math.Min(Rules.queueWindowMax, Rules.queueWindowStart + Rules.queueWindowStep * (int)(waited / Math.Max(1, Rules.queueWindowInterval)));
                int rating = (int)first.Average(s => s.Account.profile.rating);
                var taken = new List<List<Seeker>> { first };
                foreach (var party in parties.Skip(1))
                    if (taken.Sum(p => p.Count) + party.Count <= capacity && (mode != "ranked" || Math.Abs(party.Average(s => s.Account.profile.rating) - rating) <= window))
                        taken.Add(party);
                int humans = taken.Sum(p => p.Count);
                int format = RankedRules.FormatIndex(capacity);
                int need = mode == "ranked" ? Math.Clamp(Math.Max(Rules.queueMinHumans[format], capacity - Math.Clamp(Rules.queueMaxBots[format], 0, capacity - 1)), 1, capacity) : 1;
                if (humans < capacity && (waited < BotWait || humans < need)) { parties.RemoveAt(0); continue; }
                foreach (var p in taken) parties.Remove(p);
                Start(taken.SelectMany(p => p).ToList(), mode, capacity, now);
            }
        }

        /// <summary>A match for these seekers: a private group's room starts at once, a shared one waits for accepts.</summary>
        static void Start(List<Seeker> humans, string mode, int capacity, DateTime now)
        {
            int rating = (int)humans.Average(s => s.Account.profile.rating);
            int tier = RankedRules.Tier(Rules, rating);
            int roll = s_Random.Next();
            var found = new Found { Mode = mode, Capacity = capacity, Humans = humans, Tier = tier, Deadline = now.AddSeconds(MatchAccept.Seconds) };
            if (mode == "private")
            {
                var group = NotifyGroups.BySearch(humans[0].Search);
                found.Map = Math.Clamp(group.Info.mode.map, 0, Catalog.Maps.Length - 1);
                Begin(found, (BotDifficulty)group.Info.mode.bot);
                return;
            }
            found.Map = mode == "ranked" ? ArenaAccess.RankedMap(Rules, tier, Catalog.Maps.Length, roll)
                : ArenaAccess.CommonMap(Rules, Catalog.Maps.Length, humans.Select(h => ArenaAccess.BestRating(h.Account.progress)), roll);
            for (int i = humans.Count; i < capacity; i++)
                found.BotAccepts.Add(now.AddSeconds(MatchAccept.BotDelay(s_Random.Next(), MatchAccept.Seconds)));
            foreach (var h in humans)
            {
                h.Found = found;
                h.Accepted = false;
                h.Connection.Send(new Response { type = "match.found", match = found.Id, seats = capacity, accepted = 0, deadline = MatchAccept.Seconds, mode = mode });
            }
        }

        static readonly Dictionary<string, int> s_Told = new Dictionary<string, int>();

        /// <summary>Tells the players how many have accepted, when that changes and as the queue's heartbeat while they
        /// choose; when all have accepted, the room begins.</summary>
        static void Progress(Found found, DateTime now)
        {
            int accepted = found.Accepted(now);
            if (!s_Told.TryGetValue(found.Id, out var told) || told != accepted || found.Humans.Any(h => (now - h.BeatAt).TotalSeconds >= Rules.queueHeartbeatSeconds))
            {
                s_Told[found.Id] = accepted;
                foreach (var h in found.Humans)
                {
                    h.BeatAt = now;
                    h.Connection.Send(new Response { type = "match.progress", match = found.Id, accepted = accepted });
                }
            }
            if (accepted < found.Capacity) return;
            s_Told.Remove(found.Id);
            Begin(found, RankedRules.BotDifficulty(Rules, found.Tier, found.Map));
        }

        static void Begin(Found found, BotDifficulty difficulty)
        {
            foreach (var h in found.Humans) { s_Seekers.Remove(h); h.Connection.Seeker = null; }
            foreach (var search in found.Humans.Select(h => h.Search).Where(s => s != "").Distinct()) NotifyGroups.SearchServed(search);
            MatchRooms.Open(found, difficulty);
        }

        /// <summary>The match will not start: those who refused (or let the window pass) leave the queue with their
        /// group; the others search on.</summary>
        static void Refused(Found found, Seeker[] refusers)
        {
            s_Told.Remove(found.Id);
            var parties = refusers.Select(r => r.Party).ToHashSet();
            foreach (var h in found.Humans)
            {
                h.Found = null;
                h.Accepted = false;
                var by = refusers.FirstOrDefault(r => r.Party == h.Party && r.Search != "");
                if (refusers.Contains(h)) Leave(h, "declined");
                else if (parties.Contains(h.Party)) { s_Seekers.Remove(h); h.Connection.Seeker = null; h.Connection.Send(new Response { type = "match.cancelled", match = found.Id, reason = "group", by = by?.Account.profile.nickname ?? "" }); }
                else h.Connection.Send(new Response { type = "match.cancelled", match = found.Id, reason = "requeued" });
            }
            foreach (var r in refusers.Where(r => r.Search != ""))
            {
                var group = NotifyGroups.BySearch(r.Search);
                if (group != null) NotifyGroups.StopSearch(group, new GroupEvent { kind = "declined", uid = r.Uid, nickname = r.Account.profile.nickname });
            }
        }
    }
}
