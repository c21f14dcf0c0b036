using UnityEngine;

namespace BrineTix
{
    /// <summary>A deliberately small cosmetic arrow that crosses the authored shoot interval and terminates. It never owns
    /// damage, cover, or animation state.</summary>
    public sealed class TaireArrowFlight : MonoBehaviour
    {
        private Vector3 from, to;
        private float age;
        /// <summary>The authored interpolation interval.</summary>
        public const float Seconds = 0.18f;

        /// <summary>Launch origin in world space.</summary>
        public Vector3 Origin => from;
        /// <summary>Launch destination in world space.</summary>
        public Vector3 Destination => to;
        /// <summary>Seconds since release. Reaches <see cref="Seconds"/> immediately before destruction.</summary>
        public float Age => age;

        public void Launch(Vector3 origin, Vector3 destination, Vector3 localForward)
        {
            from = origin;
            to = destination;
            var direction = to - from;
            // Shorter than 0.01 m, the flight has no usable direction, so the rotation is left as
            // is.
            if (direction.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.FromToRotation(transform.TransformDirection(localForward), direction.normalized)
                    * transform.rotation;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Lerp clamps t to 1, so the last frame lands exactly on the destination. At 0.18 s
            // the object is destroyed.
            transform.position = Vector3.Lerp(from, to, age / Seconds);
            if (age >= Seconds)
                Object.Destroy(gameObject);
        }
    }
}
