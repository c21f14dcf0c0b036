using UnityEngine;

namespace BrineTix
{
    // The unit's own render colour, multiplied by transient state tints. One component writes the body's colour through one
    // MaterialPropertyBlock, so the Abyss dim, frost, corrosion and a flash compose instead of overwriting each other.
    //
    // Composition: the colour dims toward the Abyss tint, cold multiplies it, corrosion multiplies over that, and a flash
    // OVERRIDES all three.
    public sealed class MobTint : MonoBehaviour
    {
        // Colour while a flash is up: over-bright, so it reads as a beat of white.
        public static readonly Color FlashColor = new Color(2.6f, 2.6f, 2.4f, 1f);
        // The URP colour property; a material without it is left alone.
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        Renderer[] renderers;
        Color[][] baseColors;
        // Per renderer, per material: does the material carry the colour property at all? One that does not is never written.
        bool[][] tinted;
        MaterialPropertyBlock block;
        Color frostTint = Color.white, poisonTint = Color.white;
        float abyss, frost, poison;
        bool flash;

        public float Abyss => abyss;
        public float Frost => frost;
        public float Poison => poison;
        public bool Flashing => flash;

        // True while a tint is held on the renderers.
        public bool Written { get; private set; }

        /// <summary>
        /// Returns null without an actor or body. Init runs only when this call adds the component,
        /// so every tint reached through here has its renderers captured once, at first use.
        /// </summary>
        public static MobTint Of(ActorView actor)
        {
            if (!actor || !actor.body) return null;
            var tint = actor.GetComponent<MobTint>();
            if (!tint)
            {
                tint = actor.gameObject.AddComponent<MobTint>();
                tint.Init(actor);
            }
            return tint;
        }

        void Init(ActorView actor)
        {
            block = new MaterialPropertyBlock();
            renderers = actor.body.GetComponentsInChildren<Renderer>(true);
            baseColors = new Color[renderers.Length][];
            tinted = new bool[renderers.Length][];
            for (int r = 0; r < renderers.Length; r++)
            {
                var mats = renderers[r].sharedMaterials;      // shared handles: read only, never mutated
                baseColors[r] = new Color[mats.Length];
                tinted[r] = new bool[mats.Length];
                for (int m = 0; m < mats.Length; m++)
                {
                    tinted[r][m] = mats[m] && mats[m].HasProperty(BaseColorId);
                    baseColors[r][m] = tinted[r][m] ? mats[m].GetColor(BaseColorId) : Color.white;
                }
            }
        }

        public void SetAbyss(float amount)
        {
            amount = Mathf.Clamp01(amount);
            // Unchanged values return early, so a caller that sets the same amount every tick does
            // not rewrite every property block.
            if (Mathf.Approximately(amount, abyss)) return;
            abyss = amount;
            Write();
        }

        public void SetFrost(float amount, Color multiply)
        {
            amount = Mathf.Clamp01(amount);
            if (Mathf.Approximately(amount, frost) && multiply == frostTint) return;
            frost = amount;
            frostTint = multiply;
            Write();
        }

        // Corrosion — the same one-writer composition as frost, in its own colour.
        public void SetPoison(float amount, Color multiply)
        {
            amount = Mathf.Clamp01(amount);
            if (Mathf.Approximately(amount, poison) && multiply == poisonTint) return;
            poison = amount;
            poisonTint = multiply;
            Write();
        }

        public void SetFlash(bool on)
        {
            if (flash == on) return;
            flash = on;
            Write();
        }

        // What the body's own colour becomes this frame — the same function Write() pushes into the material.
        public Color Compose(Color source)
        {
            if (flash) return FlashColor;
            var c = source;
            if (abyss > 0f) c = Color.Lerp(c, c * AbyssHeldView.Tint, abyss);
            if (frost > 0f)
            {
                var f = c * frostTint;
                // Alpha stays the body's, so a multiply colour with alpha below 1 never fades the
                // unit. Example: red 1.0, tint red 0.5, frost 0.5 gives 1.0 → 0.75.
                f.a = c.a;
                c = Color.Lerp(c, f, frost);
            }
            if (poison > 0f)
            {
                var p = c * poisonTint;
                p.a = c.a;
                c = Color.Lerp(c, p, poison);
            }
            return c;
        }

        void Write()
        {
            if (renderers == null) return;
            bool any = flash || abyss > 0f || frost > 0f || poison > 0f;
            for (int r = 0; r < renderers.Length; r++)
            {
                if (!renderers[r]) continue;
                // Materials are counted from Init; any material added to a renderer later is never
                // tinted.
                for (int m = 0; m < baseColors[r].Length; m++)
                {
                    if (!tinted[r][m]) continue;
                    // With nothing active the block is cleared, not written with the base colour,
                    // so the material shows its own colour again.
                    if (!any) { renderers[r].SetPropertyBlock(null, m); continue; }
                    // The existing block is read first, so other properties already set on this
                    // material survive and only the colour is replaced.
                    renderers[r].GetPropertyBlock(block, m);
                    block.SetColor(BaseColorId, Compose(baseColors[r][m]));
                    renderers[r].SetPropertyBlock(block, m);
                }
            }
            Written = any;
        }

        // A renderer that outlives this component must not keep a tint.
        void OnDestroy()
        {
            // Every state is zeroed before the last Write, so any === block is cleared rather than
            // left on.
            flash = false;
            abyss = frost = poison = 0f;
            Write();
        }
    }
}
