using System;
using System.Collections.Generic;

namespace BrineTix.Core
{
    /// <summary>
    /// Запись тренировочного матча: настройки, по которым он построен, и принятые команды игрока с их
    /// тиками. Тот же матч строит CreateSimulation, поэтому повтор команд по тикам воспроизводит его.
    /// </summary>
    [Serializable]
    public sealed class TrainingReplay
    {
        /// <summary>The human's id in the match; the client records only this player's commands.</summary>
        public const string PlayerId = "you";
        public string id = "", balanceVersion = "", mapVersion = "";
        public int map;
        public bool withAi;
        /// <summary>Seats with the human, 2, 4 or 8; bots fill the others when withAi is set.</summary>
        public int playerCount = 2;
        public BotDifficulty difficulty;
        public int preparation = 20;
        public bool treasurer;
        public TreasurerSack sack;
        public string relic = "";
        public List<TrainingAction> actions = new List<TrainingAction>();
        /// <summary>Steps the match ran when it was saved.</summary>
        public int ticks;

        /// <summary>
        /// The match these settings describe, before its first step. The seed is an FNV-1a hash of
        /// the id, so the same replay always builds the same match; bots are "bot-1" … in seat
        /// order and take a relic from the seed.
        /// </summary>
        public Simulation CreateSimulation()
        {
            uint seed = 2166136261;
            foreach (var c in id ?? "") { seed ^= c; seed *= 16777619; }
            var simulation = new Simulation(seed, map, training: true);
            // An unknown relic is refused by SetRelic, and the match runs without one.
            simulation.SetRelic(simulation.AddPlayer(PlayerId, null), relic);
            for (int seat = 1; withAi && seat < Math.Max(2, Math.Min(8, playerCount)); seat++)
                simulation.AssignBotRelic(simulation.AddPlayer("bot-" + seat, null, true, difficulty));
            simulation.SetTreasurer(treasurer, treasurer ? sack : null);
            simulation.SetPreparationSeconds(preparation);
            return simulation;
        }
    }

    /// <summary>
    /// One recorded step of the player: an accepted command, or a new preparation length when
    /// preparation is above 0. tick is State.tick when it happened: after that many steps.
    /// </summary>
    [Serializable]
    public sealed class TrainingAction
    {
        public int tick;
        public Command command;
        public int preparation;
    }
}

namespace BrineTix
{
    /// <summary>Keeps a started training confirmed on the server (AccountClient's heartbeat).</summary>
    [Serializable]
    public sealed class TrainingHeartbeat
    {
        public string id = "";
    }
}
