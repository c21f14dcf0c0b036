/*
 * Marks objects the player can touch with a kind and id, and gives decorative objects a spin and a
 * vertical bob.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using BrineTix.Core;

namespace BrineTix
{
    // tagged onto anything the player can touch
    public sealed class TapTarget : MonoBehaviour { public string kind; public int id; }

    public sealed class Drift : MonoBehaviour
    {
        public Vector3 spin; Vector3 start;
        public float bob = 0.08f;
        void Start() { start = transform.localPosition; }
        /// <summary>
        /// Adding start.x to the phase means objects at different x positions do not bob in step.
        /// </summary>
        void Update() { transform.Rotate(spin * Time.deltaTime, Space.Self); transform.localPosition = start + Vector3.up * Mathf.Sin(Time.time * 1.6f + start.x) * bob; }
    }
}
