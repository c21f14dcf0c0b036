using UnityEngine;

namespace BrineTix
{
    // The hammer head as the thing that hits: a point in the space of the bone that carries the head, measured once from the
    // hammer's own skinned mesh. Everything struck while the animation is playing comes from here, so the cue and the sweep
    // cannot answer two different questions ("where is it" vs. "can it reach the enemy") and disagree.
    public sealed class HammerHead : MonoBehaviour
    {
        Transform bone;      // weight-dominant bone, so every weighted drag is measured in one space
        Transform hand;
        Transform shoulder;
        Vector3 local;
        bool ready;

        public static HammerHead Of(ActorView a)
        {
            var h = a.GetComponent<HammerHead>();
            // Init runs only on the first call; if measuring fails, ready stays false and Head
            // falls back.
            if (!h) { h = a.gameObject.AddComponent<HammerHead>(); h.Init(a); }
            return h;
        }

        void Init(ActorView a)
        {
            foreach (var t in a.body.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "RightHand") hand = t;
                else if (t.name == "RightUpperArm") shoulder = t;
            }

            // The hammer's own skinned mesh.
            SkinnedMeshRenderer head = null;
            foreach (var r in a.body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name.Contains("Hammer")) { head = r; break; }
            var mesh = head ? head.sharedMesh : null;
            // The weights and vertices must be readable from the CPU, or the measurement cannot
            // run.
            if (!mesh || !mesh.isReadable || head.bones == null || head.bones.Length == 0) return;

            var weights = mesh.boneWeights;
            var verts = mesh.vertices;
            var binds = mesh.bindposes;
            var pool = head.bones;
            // If the arrays are out of step, indexing would be unreliable, so measurement stops
            // and the fallbacks apply.
            if (weights.Length != verts.Length || binds.Length != pool.Length) return;

            // Weight per bone; the dominant one carries the head.
            var drag = new float[pool.Length];
            // Only the first two influences per vertex are summed.
            foreach (var w in weights) { drag[w.boneIndex0] += w.weight0; drag[w.boneIndex1] += w.weight1; }
            int idx = 0;
            for (int i = 1; i < drag.Length; i++) if (drag[i] > drag[idx]) idx = i;
            if (!pool[idx]) return;
            bone = pool[idx];

            // Positions in the dominant bone's space, from the bind pose the skin itself multiplies by.
            var world = new Vector3[verts.Length];
            // The bind pose maps mesh space into that bone's space, so the stored point follows
            // the bone as it animates.
            for (int v = 0; v < verts.Length; v++) world[v] = binds[idx].MultiplyPoint3x4(verts[v]);

            // Without a hand, the grip is taken as the bone's origin.
            var wrist = hand ? bone.InverseTransformPoint(hand.position) : Vector3.zero;

            // The head is the far end from the grip: the vertex farthest from the wrist sets the axis, and the centre of everything
            // in the outer part of the reach along it is the point that strikes.
            var tip = wrist;
            var farthest = -1f;
            foreach (var v in world)
            {
                var off = (v - wrist).sqrMagnitude;
                if (off > farthest) { farthest = off; tip = v; }
            }
            var axis = (tip - wrist).normalized;
            var reach = Vector3.Dot(tip - wrist, axis);
            var sum = Vector3.zero;
            int count = 0;
            foreach (var v in world)
            {
                // Example: with a reach of 1.0, every vertex more than 0.72 along the axis is
                // averaged.
                if (Vector3.Dot(v - wrist, axis) > reach * 0.72f) { sum += v; count++; }
            }
            // No vertex qualifies only when the reach is zero, and then the tip itself is used.
            local = count > 0 ? sum / count : tip;
            ready = true;
        }

        public Vector3 Pivot(ActorView a) =>
            shoulder ? shoulder.position : a.transform.position + Vector3.up * a.visualHeight * 0.75f;

        /// <summary>
        /// When not measured, the hand is used, or else a point at 60% of the body's height.
        /// </summary>
        public Vector3 Head(ActorView a) =>
            !ready || !bone ? (hand ? hand.position : a.transform.position + Vector3.up * a.visualHeight * 0.6f)
                            : bone.TransformPoint(local);
    }
}
