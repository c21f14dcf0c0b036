using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix
{
    /// <summary>Renderer-level detail reduction: hides matched renderers below their minimum
    /// level through forceRenderingOff, and disables the depth pass of matched materials below
    /// theirs.</summary>
    public sealed class ArenaDetailTrim : MonoBehaviour
    {
        const string DepthPass = "SRPDefaultUnlit";
        readonly List<(Renderer renderer, int level)> trimmed = new List<(Renderer, int)>();
        readonly List<(Material material, int level)> depthPasses = new List<(Material, int)>();
        readonly List<(Renderer renderer, int level, ArenaDetailTrimEntry rule)> viewed =
            new List<(Renderer, int, ArenaDetailTrimEntry)>();
        /// <summary>
        /// -1 means not yet done, which forces a scan and a full apply on the next LateUpdate.
        /// </summary>
        int applied = -1, scanned = -1;
        float rescan;

        /// <summary>Renderers hidden this frame because of the viewer direction.</summary>
        public int ViewHidden { get; private set; }

        public ArenaDetailTrimEntry[] entries;
        ArenaEnvironment environment;

        /// <summary>Assigns the trim rules and the environment that owns the quality level.</summary>
        public void Setup(ArenaDetailTrimEntry[] trims, ArenaEnvironment arena)
        {
            entries = trims;
            environment = arena;
            // New rules invalidate both the scan and the last applied level.
            scanned = -1; applied = -1;
        }

        void Scan()
        {
            trimmed.Clear();
            depthPasses.Clear();
            viewed.Clear();
            // Inactive children are included, so renderers switched off by SetActive still get
            // their rules.
            var renderers = GetComponentsInChildren<Renderer>(true);
            scanned = renderers.Length;
            foreach (var renderer in renderers)
            {
                // The path is relative to this object, and matching is a plain substring test. A
                // rule naming a parent therefore covers all of its descendants.
                string path = Path(renderer.transform);
                int rank = -1, depthRank = -1;
                int occupantRank = -1, depthMatch = -1;
                ArenaDetailTrimEntry rule = null;
                // Most specific path match wins: an exact parent ("…/Stepping") beats a
                // broad one ("…/Trees"), not whichever entry happens to come first.
                foreach (var entry in entries)
                {
                    if (entry == null || string.IsNullOrEmpty(entry.match) || !path.Contains(entry.match)) continue;
                    if (entry.depthPassOnly)
                    {
                        // Depth-only entries compete on their own, so one renderer can take both
                        // an occupant rule and a depth rule.
                        if (entry.match.Length > depthMatch)
                        {
                            depthMatch = entry.match.Length;
                            depthRank = entry.minimumLevel;
                        }
                    }
                    else if (entry.match.Length > occupantRank)
                    {
                        occupantRank = entry.match.Length;
                        rank = entry.minimumLevel;
                        rule = entry;
                    }
                }
                // View-gated relief keeps its own visibility handling rather than also taking
                // the blanket by-level trim (one mechanism per renderer, not a per-frame fight).
                if (rule != null && (rule.hideInclined || rule.hideTop))
                {
                    viewed.Add((renderer, rank, rule));
                }
                else if (rank > 0)
                {
                    // Renderers with no match or a minimum level of 0 are never hidden, so only
                    // positive ranks are tracked.
                    trimmed.Add((renderer, rank));
                }
                var material = renderer.sharedMaterial;
                // Each shared material is stored once, with the depth rank of the first renderer
                // that matched. Toggling its pass affects every renderer using that material.
                if (depthRank > 0 && material && material.IsKeywordEnabled("_PILE_DEPTH") && !depthPasses.Exists(d => d.material == material))
                    depthPasses.Add((material, depthRank));
            }
        }

        string Path(Transform transform)
        {
            var parts = new List<string>();
            while (transform && transform != this.transform)
            {
                parts.Add(transform.name);
                transform = transform.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        void ApplyViewed(int level)
        {
            var viewer = Camera.main;
            // True only when the camera looks nearly straight down (forward.y below -0.97, within
            // about 14 degrees of vertical). With no main camera this is false.
            bool inclined = viewer && viewer.transform.forward.y < -0.97f;
            int hidden = 0;
            foreach (var entry in viewed)
            {
                var rend = entry.renderer;
                if (!rend) continue;
                // hideInclined entries show only while inclined, and hideTop entries only while
                // not inclined. Both are also hidden below their level.
                bool off = level < entry.level || (entry.rule.hideInclined && !inclined) || (entry.rule.hideTop && inclined);
                // The renderer is written only when the value changes.
                if (rend.forceRenderingOff != off) rend.forceRenderingOff = off;
                if (off) hidden++;
            }
            ViewHidden = hidden;
        }

        void OnDestroy()
        {
            // Restore the shared materials' depth passes for the frontend and any scene reload.
            foreach (var entry in depthPasses)
                if (entry.material) entry.material.SetShaderPassEnabled(DepthPass, true);
        }

        void LateUpdate()
        {
            if (entries == null || entries.Length == 0) return;
            // Re-scan on a timer rather than a permanent flag, so renderers that spawn late
            // are still caught.
            if (scanned < 0 || Time.unscaledTime > rescan)
            {
                rescan = Time.unscaledTime + 1f;
                // A rescan happens only when the child renderer count differs. Resetting applied
                // pushes levels to the rebuilt lists.
                if (GetComponentsInChildren<Renderer>(true).Length != scanned) { Scan(); applied = -1; }
            }
            // The owning environment is authoritative; without one, fall back to the player
            // preference through GraphicsQuality.
            int level = environment ? environment.quality : GraphicsQuality.Level;
            // View-gated entries are checked every frame because the camera can turn. The lists
            // below change only when the level does.
            if (viewed.Count > 0) ApplyViewed(level);
            if (level == applied) return;
            applied = level;
            foreach (var entry in trimmed)
            {
                var renderer = entry.renderer;
                if (renderer) renderer.forceRenderingOff = level < entry.level;
            }
            foreach (var entry in depthPasses)
            {
                var material = entry.material;
                if (material) material.SetShaderPassEnabled(DepthPass, level >= entry.level);
            }
        }
    }
}
