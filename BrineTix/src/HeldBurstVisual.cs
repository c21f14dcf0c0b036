using UnityEngine;

namespace BrineTix
{
    // A frost burst held on a struck body: it plays wherever the body is each frame, so it rides a
    // moving target, over a glow in the caster's accent colour. An echo's glow is smaller. The
    // visuals are pooled.
    [DefaultExecutionOrder(120)]
    public sealed class HeldBurstVisual : MonoBehaviour
    {
        private const int QGlow = 0;             // the accent glow behind the burst
        private const int QHit = 1;              // the frost burst (FrostHit.Quads slots)
        private const int Count = QHit + FrostHit.Quads;

        private static int serials;

        private FxMesh fx;
        private ActorView target;
        private Vector3 last;
        private Color tint, accent;
        private float age, glow;

        public int Serial { get; private set; }
        public float Age => age;
        public ActorView Target => target;
        public float LifeSeconds => FrostHit.Life + 0.02f;

        /// <summary>A clear accent falls back to the tint. Without a target nothing is drawn.</summary>
        public static HeldBurstVisual Begin(ActorView target, Color tint, bool echo, Color accent)
        {
            var visual = ShotPool<HeldBurstVisual>.Take();
            if (!visual)
            {
                visual = UltFx.Object("Held burst").AddComponent<HeldBurstVisual>();
                visual.fx = FxMesh.Quads(UltFx.Object("Held frost", visual.transform), Count);
                FrostHit.Shapes(visual.fx, QHit);
            }
            visual.Serial = ++serials;
            visual.target = target;
            visual.tint = tint;
            visual.accent = accent.a > 0f ? accent : tint;
            visual.glow = echo ? 0.6f : 1f;
            visual.age = 0f;
            visual.last = target ? target.transform.position : Vector3.zero;
            for (var q = 0; q < Count; q++) visual.fx.Hide(q);
            visual.fx.Apply();
            if (!target) visual.Finish();
            return visual;
        }

        private void LateUpdate()
        {
            if (Time.timeScale == 0f) return;
            age += Time.deltaTime;
            // The burst sits on the body while it lives, and stays where it was once it is gone.
            var at = UltDraw.Body(target, ref last, 0.5f);
            var k = age / FrostHit.Life;
            if (k < 1f)
            {
                // The glow opens from 0.3 to 0.5 of its size and fades as (1 - k).
                UltDraw.Bill(fx, QGlow, ShotDraw.Front(at, 0.3f), (0.3f + 0.2f * UltDraw.EaseOut(k)) * glow,
                    UltFx.A(accent, 0.55f * (1f - k)));
            }
            else fx.Hide(QGlow);
            FrostHit.Draw(fx, QHit, at, age, tint, Serial * 0.9f);
            fx.Apply();
            if (age >= LifeSeconds) Finish();
        }

        private void Finish()
        {
            target = null;
            for (var q = 0; q < Count; q++) fx.Hide(q);
            fx.Apply();
            ShotPool<HeldBurstVisual>.Give(this);
        }

        private void OnDestroy()
        {
            fx?.Release();
        }
    }
}
