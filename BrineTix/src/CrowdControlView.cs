using UnityEngine;

namespace BrineTix
{
    // Crowd control drawn on the body itself: a frost ring and crystals for a slow or freeze, stars for a stun, vines for a root
    // and drops for corrosion. Without these a held unit is indistinguishable from one standing still.
    public sealed class CrowdControlView : MonoBehaviour
    {
        public const int Stars = 4;      // a stun — spinning above the head
        public const int Crystals = 6;   // a freeze — ice caught on the body
        public const int Vines = 5;      // a ground root — vines rising around the unit
        public const int VineSegments = 4;       // segments per vine
        public const int Drops = 3;      // corrosion — poison leaking out of the body
        const int RingPairs = 41;

        public bool Poisoned => poisoned;
        public float PoisonLevel => poisonLevel;

        // Body multiply while corroded, and the colour of its drops.
        public static readonly Color PoisonMultiply = new Color(0.66f, 0.95f, 0.58f, 1f);
        public static readonly Color PoisonDrop = new Color(0.3f, 0.85f, 0.18f, 1f);

        MobTint tint;
        GameObject root;
        FxMesh ring, crystals, stars, vines, drops;
        bool poisoned;
        float poisonLevel;
        float slowPower;
        float frostSheen;
        float slowLevel, stunLevel, rootLevel;
        float rootGrow;                  // forward clock of the rise: it runs while the root holds and STOPS when it lets go
        float clock;
        float seed;
        float footprint;                 // the body's half-footprint — the ring and the vines grow out of the body they hold
        bool stopped, rooted;
        ActorView actor;
        Color poisonColor = UltFx.Soul;
        Color frostColor = UltFx.Ice;
        Color starColor = Color.white;

        public float SlowLevel => slowLevel;
        public float StunLevel => stunLevel;
        public float RootLevel => rootLevel;
        public float Clock => clock;
        public bool Stopped => stopped;
        public bool Rooted => rooted;

        public float SlowPower => slowPower;

        public Color StarColor => starColor;
        public Color FrostColor => frostColor;

        // Called by the wiring every tick with the current state; caches it on the actor's view.
        public static CrowdControlView Sample(ActorView actor, float slow, Color frost,
            float frostSheen, bool stop, Color stars, bool roots, bool poison = false, Color poisonGlow = default)
        {
            if (!actor || !actor.body) return null;
            var view = actor.GetComponent<CrowdControlView>();
            if (!view)
            {
                // An idle unit gets no view. Once created, the view stays and is sampled with
                // zeros when the effects end.
                if (slow <= 0f && !stop && !poison) return null;
                view = actor.gameObject.AddComponent<CrowdControlView>();
                view.Init(actor);
            }
            view.slowPower = Mathf.Max(0f, slow);
            // Frost colour and sheen change only while slowed; at zero slow the last values are
            // kept.
            if (slow > 0f) { view.frostColor = frost; view.frostSheen = frostSheen; }
            // A freeze begins a fresh rise; one that merely refreshes a held one keeps climbing where it was.
            if (stop && !view.stopped) view.rootGrow = 0f;
            view.stopped = stop;
            // Star colour and root flag change only while stopped, so they keep their last values
            // after release.
            if (stop) { view.starColor = stars; view.rooted = roots; }
            view.poisoned = poison;
            // A default glow has alpha 0 and keeps the previous poison colour, which starts as
            // UltFx.Soul.
            if (poison && poisonGlow.a > 0f) view.poisonColor = poisonGlow;
            return view;
        }

        void Init(ActorView a)
        {
            actor = a;
            tint = MobTint.Of(a);
            // A random phase of up to about one full turn in radians.
            seed = Random.value * 6.28f;
            // The body bounds' half-extent, so the rings grow out of the unit's own size.
            var e = actor.visualBounds.extents;
            // Example: extents x 0.5, z 0.3 give 0.425. Very small bodies clamp to 0.22 and very
            // large ones to 0.75.
            footprint = Mathf.Clamp(Mathf.Max(e.x, e.z) * 0.85f, 0.22f, 0.75f);
            root = UltFx.Object("Crowd control", a.transform);
            ring = FxMesh.Strip(UltFx.Object("Frost ring", root.transform), RingPairs, 0f).Over();
            crystals = FxMesh.Quads(UltFx.Object("Frost crystals", root.transform), Crystals, 9f).Over();
            stars = FxMesh.Quads(UltFx.Object("Dizzy stars", root.transform), 8, 5f);
            // One quad per segment plus one more per vine: 5 × (4 + 1) = 25.
            vines = FxMesh.Quads(UltFx.Object("Roots", root.transform), Vines * (VineSegments + 1), 0f).Over();
            drops = FxMesh.Quads(UltFx.Object("Poison drops", root.transform), Drops * 2, 1f).Over();
        }

        void OnDestroy()
        {
            // The MobTint outlives this view on the actor, so frost and corrosion are cleared
            // here, or the body would stay tinted.
            if (tint)
            {
                tint.SetFrost(0f, Color.white);
                tint.SetPoison(0f, Color.white);
            }
            ring?.Release();
            crystals?.Release();
            stars?.Release();
            vines?.Release();
            drops?.Release();
            if (root) Destroy(root);
        }
    }
}
