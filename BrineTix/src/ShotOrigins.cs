using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Пул выключенных объектов выстрела: хранит не больше <see cref="Keep"/> свободных, лишние уничтожает.
    /// </summary>
    internal static class ShotPool<T> where T : Component
    {
        /// <summary>
        /// Each T has its own static stack, holding at most 24 idle objects.
        /// </summary>
        const int Keep = 24;
        static readonly System.Collections.Generic.Stack<T> free = new();

        public static int Free => free.Count;

        public static T Take()
        {
            // Objects destroyed while pooled are skipped. An empty pool returns null, and the
            // caller must create one.
            while (free.Count > 0)
            {
                var v = free.Pop();
                if (v) { v.gameObject.SetActive(true); return v; }
            }
            return null;
        }

        public static void Give(T v)
        {
            if (!v) return;
            if (free.Count >= Keep) { Object.Destroy(v.gameObject); return; }
            v.gameObject.SetActive(false);
            free.Push(v);
        }
    }

    /// <summary>
    /// Точки, откуда герой ведёт огонь; кости рук и рендеры жезла кешируются у героя.
    /// </summary>
    public sealed class ShotOrigins : MonoBehaviour
    {
        /// <summary>
        /// null means the hero has not been searched yet. An empty array means nothing was found,
        /// and CastHand returns its fallback point.
        /// </summary>
        Transform[] tips;

        public static ShotOrigins Of(ActorView a)
        {
            var so = a.GetComponent<ShotOrigins>();
            if (!so) so = a.gameObject.AddComponent<ShotOrigins>();
            return so;
        }

        public Vector3 CastHand(ActorView hero, Vector3 target)
        {
            if (tips == null)
            {
                // Концы кистей ищутся по имени; если их нет — сами кисти.
                var found = new System.Collections.Generic.List<Transform>();
                // End bones are preferred; the hand bones are used only when no end bone exists.
                foreach (var t in hero.body.GetComponentsInChildren<Transform>())
                    if (t.name == "LeftHand_End" || t.name == "RightHand_End") found.Add(t);
                if (found.Count == 0)
                    foreach (var t in hero.body.GetComponentsInChildren<Transform>())
                        if (t.name == "LeftHand" || t.name == "RightHand") found.Add(t);
                tips = found.ToArray();
            }
            // Выбирается рука, дальше вынесенная к цели и выше поднятая.
            var heroPos = hero.transform.position;
            // Height is ignored. A target straight above or below uses the hero's facing.
            var forward = target - heroPos; forward.y = 0f;
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : hero.transform.forward;
            // The fallback is 70 % of visual height, 0.2 m toward the target.
            Vector3 best = heroPos + Vector3.up * hero.visualHeight * 0.7f + forward * 0.2f; // запасная точка
            float bestScore = float.MinValue;
            foreach (var t in tips)
            {
                if (!t) continue;
                // A hand 0.3 m ahead at the same height scores 0.3. One 0.1 m ahead but 0.6 m
                // higher scores 0.4.
                float score = Vector3.Dot(t.position - heroPos, forward) + 0.5f * (t.position.y - heroPos.y);
                if (score > bestScore) { bestScore = score; best = t.position; }
            }
            return best;
        }

        // Верхушка жезла: верхняя часть общих границ включённых рендеров.
        public Vector3 StaffTip(Transform staffRoot, Vector3 fallback)
        {
            if (!staffRoot) return fallback;
            if (staff == null) staff = staffRoot.GetComponentsInChildren<Renderer>();
            // The box starts as a point at staffRoot, so the root is always inside. With no
            // enabled renderer the root position is returned.
            var bounds = new Bounds(staffRoot.position, Vector3.zero);
            foreach (var r in staff)
                if (r && r.enabled) bounds.Encapsulate(r.bounds);
            // The tip is 85 % of the half-height above the centre: centre y 1.0 with extent 0.5
            // gives 1.425.
            return bounds.center + Vector3.up * bounds.extents.y * 0.85f;
        }

        Renderer[] staff;
    }

    /// <summary>
    /// Вспомогательные функции отрисовки выстрелов.
    /// </summary>
    internal static class ShotDraw
    {
        /// <summary>
        /// Сдвинуть точку на <paramref name="d"/> к боевой камере; без камеры точка не меняется.
        /// </summary>
        public static Vector3 Front(Vector3 p, float d)
        {
            var cam = UltFx.View;
            // Subtracting the camera's forward moves the point toward the camera.
            return cam ? p - cam.transform.forward * d : p;
        }

        /// <summary>
        /// Охладить цвет: приглушить красный и зелёный, альфа — 1.
        /// </summary>
        public static Color Cool(Color c)
            => new(c.r * 0.62f, c.g * 0.82f, c.b, 1f);
    }
}
