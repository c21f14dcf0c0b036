using System.Collections;
using UnityEngine;

namespace BrineTix
{
    /// <summary>Starts the game's environment preview one frame after startup.</summary>
    public sealed class ArenaBlockoutPreview : MonoBehaviour
    {
        IEnumerator Start()
        {
            // Waits one frame so every Start that runs on the first frame finishes before the
            // preview begins.
            yield return null;
            var game = GetComponent<GameApp>();
            if (game != null) game.StartEnvironmentPreview();
        }
    }
}
