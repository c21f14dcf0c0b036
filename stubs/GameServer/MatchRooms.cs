// Stand-in for the game's server (the real one can't be had): the match socket "/" and the rooms it leads to. A room
// runs the game's own Simulation one tick every --match-tick ms, with bots in the seats no human took (difficulty from
// the ranked rules or the private group's choice, relics through AssignBotRelic), and sends each player a "state"
// snapshot every tick; "command" goes through Simulation.Act for that player, "emote" is relayed, "surrender" is
// answered by "left", a lost link keeps the seat for the ranked rules' reconnectSeconds and "resume" takes it back.
// A player's result (MatchResults) rides on the snapshots once their place is final. Called under Store.Gate.
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix.Server
{
    /// <summary>One match socket: its first message queues or resumes.</summary>
    sealed class MatchConnection : ISocketSession
    {
        public readonly Link Link;
        public Account Account;
        public Seeker Seeker;
        public Seat Seat;
        bool greeted;

        public MatchConnection(Link link) { Link = link; }

        public void Send(object message) => Link.Send(message);
        public void Fail(string error) => Send(new Response { type = "error", error = error });

        public void Receive(string text)
        {
            var r = JsonUtility.FromJson<Request>(text);
            if (!greeted)
            {
                greeted = true;
                Account = Store.ByToken(r.accessToken);
                if (Account == null) { Fail("Войдите в аккаунт"); Link.Close(); return; }
                if (r.balanceVersion != Balance.Version || r.mapVersion != MapCatalog.Version)
                {
                    Send(new Response { type = "error", reason = "balance_outdated", error = "Версия правил устарела", balanceVersion = Balance.Version });
                    Link.Close();
                    return;
                }
                if (r.type == "resume") MatchRooms.Resume(this, r);
                else if (r.type != "queue") Fail("Неизвестная команда");
                else if (MatchRooms.Playing(Account) != null) Fail(BattleSession.ActiveMatchRefusal);
                else MatchQueue.Join(this, Account, r);
                return;
            }
            if (Seat != null) MatchRooms.Command(Seat, r);
            else if (Seeker != null) MatchQueue.Command(Seeker, r);
            else if (r.type == "cancel") Fail("Вы не в очереди");
        }

        public void Closed()
        {
            if (Seeker != null) MatchQueue.Lost(Seeker);
            if (Seat != null) MatchRooms.Lost(Seat);
        }
    }

    sealed class Seat
    {
        public Room Room;
        public Account Account;
        public string PlayerId, Token = Sockets.NewId();
        public MatchConnection Connection;
        public int Rating, Streak;
        public string[] Emotes;
        public int EmoteWave = -1, EmotesSent;
        public DateTime EmoteAt;
        /// <summary>The player's result with its progress block, once their place is final.</summary>
        public string Result;
        public Player Player => Room.Sim.State.players.Find(p => p.id == PlayerId);
    }

    sealed class Room
    {
        public string Id = Sockets.NewId(), Code, Mode;
        public int Capacity, Tier;
        public Simulation Sim;
        public readonly List<Seat> Seats = new List<Seat>();
        public DateTime EndedAt = DateTime.MaxValue;
        public bool Ranked => Mode == "ranked";
    }

    static class MatchRooms
    {
        static readonly List<Room> s_Rooms = new List<Room>();
        static readonly System.Random s_Random = new System.Random();
        static readonly string NoResult = JsonUtility.ToJson(new ProfileMatch());

        /// <summary>The room and seat this account plays in, while its match runs and it is still in it.</summary>
        public static Seat Playing(Account account) => s_Rooms.Where(r => r.Sim.State.phase != "ended").SelectMany(r => r.Seats)
            .FirstOrDefault(s => s.Account == account && s.Result == null && s.Player.hp > 0);

        public static void Open(Found found, BotDifficulty difficulty)
        {
            var rules = RankedRules.Current;
            var room = new Room { Mode = found.Mode, Capacity = found.Capacity, Tier = found.Tier, Sim = new Simulation((uint)s_Random.Next(), found.Map) };
            do room.Code = s_Random.Next(100000, 1000000).ToString(); while (s_Rooms.Any(r => r.Code == room.Code));
            room.Sim.SetReconnectSeconds(rules.reconnectSeconds);
            Http.Treasurer(room.Sim);
            foreach (var seeker in found.Humans)
            {
                var a = seeker.Account;
                var p = room.Sim.AddPlayer(a.profile.uid, a.profile.nickname);
                p.avatar = a.progress.appearance.avatar;
                p.frame = a.progress.appearance.frame;
                p.skins = SkinCatalog.MatchChoices(a.progress);
                room.Sim.SetRelic(p, a.relic);
                var seat = new Seat { Room = room, Account = a, PlayerId = p.id, Connection = seeker.Connection, Rating = a.profile.rating, Streak = a.progress.Streak(found.Capacity), Emotes = ProfileCatalog.EquippedEmotes(a.progress) };
                seeker.Connection.Seat = seat;
                room.Seats.Add(seat);
                a.seat = new AccountClient.ActiveMatchSeat { active = true, connected = true, code = room.Code, token = seat.Token, mode = room.Mode };
            }
            for (int seat = room.Seats.Count + 1; seat <= found.Capacity; seat++)
                room.Sim.AssignBotRelic(room.Sim.AddPlayer("bot-" + seat, null, true, difficulty));
            BotNames.AvoidHumanNames(room.Sim.State);
            s_Rooms.Add(room);
            foreach (var seat in room.Seats) Welcome(seat);
        }

        static void Welcome(Seat seat)
        {
            var room = seat.Room;
            seat.Connection.Link.Send(Snapshot(seat, new Response
            {
                type = "welcome", playerId = seat.PlayerId, token = seat.Token, code = room.Code, mode = room.Mode, ranked = room.Ranked,
                capacity = room.Capacity, emoteSlots = seat.Emotes, balanceVersion = Balance.Version, state = room.Sim.State, started = true,
            }));
        }

        /// <summary>The message as text, with the seat's result (ProfileMatch and progress block) in place of the
        /// empty one.</summary>
        static string Snapshot(Seat seat, Response r)
        {
            var json = JsonUtility.ToJson(r);
            return seat.Result == null ? json : json.Replace("\"result\":" + NoResult, "\"result\":" + seat.Result);
        }

        public static void Command(Seat seat, Request r)
        {
            var room = seat.Room;
            var state = room.Sim.State;
            switch (r.type)
            {
                case "command":
                    if (r.command == null) return;
                    var refused = room.Sim.Act(seat.PlayerId, r.command);
                    if (refused != "") seat.Connection.Fail(refused);
                    Settle(room);
                    return;
                case "emote":
                {
                    var now = DateTime.UtcNow;
                    if (seat.EmoteWave != state.wave) { seat.EmoteWave = state.wave; seat.EmotesSent = 0; }
                    var id = BattleEmotes.Resolve(seat.Emotes, r.emoteSlot);
                    string error = id == "" ? "Эмоция недоступна" : seat.EmotesSent >= BattleEmotes.PerWave ? BattleEmotes.LimitError
                        : (now - seat.EmoteAt).TotalSeconds < BattleEmotes.CooldownSeconds ? "Слишком часто" : null;
                    if (error != null) { seat.Connection.Send(new Response { type = "emote_error", error = error }); return; }
                    seat.EmotesSent++;
                    seat.EmoteAt = now;
                    foreach (var s in room.Seats.Where(s => s.Connection != null))
                        s.Connection.Send(new Response { type = "emote", playerId = seat.PlayerId, emoteId = id });
                    return;
                }
                case "surrender":
                {
                    if (seat.Player.hp > 0 && state.phase != "ended") room.Sim.Act(seat.PlayerId, new Command { type = "surrender" });
                    Settle(room);
                    if (seat.Account.seat?.token == seat.Token) seat.Account.seat = null;
                    var connection = seat.Connection;
                    seat.Connection = null;
                    connection.Seat = null;
                    connection.Link.Send("{\"type\":\"left\"}");
                    connection.Link.Close();
                    return;
                }
            }
        }

        /// <summary>The player's socket went away: the seat waits for a resume.</summary>
        public static void Lost(Seat seat)
        {
            seat.Connection = null;
            var p = seat.Player;
            if (p.hp > 0 && seat.Room.Sim.State.phase != "ended") { p.connected = false; p.disconnectedAt = seat.Room.Sim.State.clock; }
            if (seat.Account.seat?.token == seat.Token) { seat.Account.seat.connected = false; seat.Account.seat.secondsLeft = seat.Room.Sim.ReconnectSeconds; }
        }

        public static void Resume(MatchConnection connection, Request r)
        {
            var room = s_Rooms.FirstOrDefault(x => x.Code == r.code);
            if (room == null) { connection.Fail("Комната не найдена"); return; }
            var seat = room.Seats.FirstOrDefault(s => s.Token == r.token && s.Account == connection.Account);
            if (seat == null) { connection.Fail("Сеанс истёк"); return; }
            if (seat.Connection != null)
            {
                var old = seat.Connection;
                old.Seat = null;
                old.Send(new Response { type = "aborted", reason = "replaced", error = "Бой продолжен на другом устройстве" });
                old.Link.Close();
            }
            seat.Connection = connection;
            connection.Seat = seat;
            var p = seat.Player;
            if (p.hp > 0) { p.connected = true; p.disconnectedAt = -1; }
            if (seat.Account.seat?.token == seat.Token) { seat.Account.seat.connected = true; seat.Account.seat.secondsLeft = 0; }
            Welcome(seat);
        }

        /// <summary>Every room steps one tick and sends its snapshot; a finished room is kept a while for late resumes.</summary>
        public static void Tick()
        {
            var now = DateTime.UtcNow;
            foreach (var room in s_Rooms.ToList())
            {
                var state = room.Sim.State;
                if (room.EndedAt != DateTime.MaxValue)
                {
                    if ((now - room.EndedAt).TotalMinutes > 5 || room.Seats.All(s => s.Connection == null) && (now - room.EndedAt).TotalSeconds > 30)
                        s_Rooms.Remove(room);
                    continue;
                }
                if (state.phase != "ended") room.Sim.Tick();
                Settle(room);
                // The last snapshot goes out once the match has ended (in this tick or by a command); once every human
                // has their result and none is watching any more, the bots' match is not played out.
                if (state.phase == "ended" || room.Seats.All(s => s.Result != null && s.Connection == null)) room.EndedAt = now;
                var message = new Response { type = "state", state = state, started = true, mode = room.Mode, balanceVersion = Balance.Version };
                string plain = null;
                foreach (var seat in room.Seats.Where(s => s.Connection != null))
                    seat.Connection.Link.Send(seat.Result == null ? plain ??= JsonUtility.ToJson(message) : Snapshot(seat, message));
            }
        }

        /// <summary>Each human whose place has become final gets their result, recorded on their account.</summary>
        static void Settle(Room room)
        {
            var state = room.Sim.State;
            var places = RankedPlacements.Compute(state);
            foreach (var seat in room.Seats.Where(s => s.Result == null))
            {
                var place = places.Find(x => x.id == seat.PlayerId);
                if (place == null || !place.final || (seat.Player.hp > 0 && state.phase != "ended")) continue;
                seat.Result = MatchResults.Record(room, seat, place);
                if (seat.Account.seat?.token == seat.Token) seat.Account.seat = null;
            }
        }
    }
}
