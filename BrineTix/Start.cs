// The game's start. In Unity the scene holds one object carrying GameApp; here Main creates it and hands over to
// the engine stand-in's player, which then runs GameApp's OnEnable, Start, Update and LateUpdate.
using UnityEngine;

namespace BrineTix
{
    static class GameStart
    {
        static int Main() => UnityEngine.StandIn.Player.Run(() => new GameObject("GameApp").AddComponent<GameApp>());
    }
}
