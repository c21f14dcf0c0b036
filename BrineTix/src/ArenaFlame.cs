using UnityEngine;

namespace BrineTix
{
    // Язык пламени: карточка, повёрнутая к камере и слегка пульсирующая.
    // Высота — в мировых метрах; ширина сжимается, когда высота растёт.
    public sealed class ArenaFlame : MonoBehaviour
    {
        public Transform artwork;
        public float width = 0.46f, height = 0.74f, phase;
        Camera view;

        void LateUpdate()
        {
            if (!artwork) return;
            if (!view) view = Camera.main;
            if (!view) return;
            // Breath stays within 1 ± 0.08. Dividing the width by it keeps the card area nearly
            // steady as the height grows.
            float breath = 1 + Mathf.Sin(Time.time * 5.2f + phase) * 0.055f
                         + Mathf.Sin(Time.time * 9.7f + phase) * 0.025f;
            // A half-height shift along camera up keeps the card's base at this transform.
            artwork.SetPositionAndRotation(transform.position + view.transform.up * (height * 0.5f),
                                           view.transform.rotation);
            artwork.localScale = new Vector3(width / breath, height * breath, 1);
        }
    }
}
