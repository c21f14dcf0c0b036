/*
 * Waits one frame after start, then starts the environment preview on the GameApp on the same
 * object.
 */
using System.Collections;
using UnityEngine;

namespace BrineTix
{
    [RequireComponent(typeof(GameApp))]
    public sealed class Arena01Preview : MonoBehaviour
    {
        private IEnumerator Start()
        {
            yield return null;
            GetComponent<GameApp>().StartEnvironmentPreview();
        }
    }
}
