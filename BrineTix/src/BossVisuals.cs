using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    /// <summary>Shows the boss mark as an inline icon inside boss text, in place of a
    /// placeholder glyph.</summary>
    public sealed class BossInlineIcons : BaseMeshEffect
    {
        /// <summary>
        /// Must exist in the label's font. Otherwise no quad matches and the icons stay hidden.
        /// </summary>
        const char Placeholder = '■';
        const float MarkHeight = 1f; // relative to the font size
        const float MarkWidth = 0.85f;
        const float MarkGap = 0.08f; // relative to the font size
        readonly System.Collections.Generic.List<Image> icons = new System.Collections.Generic.List<Image>();
        /// <summary>
        /// Parallel to icons by index: the i-th placeholder in mesh order goes with the i-th icon.
        /// </summary>
        readonly System.Collections.Generic.List<Rect> positions = new System.Collections.Generic.List<Rect>();
        /// <summary>
        /// Index of each matched quad's first vertex in the mesh.
        /// </summary>
        readonly System.Collections.Generic.List<int> starts = new System.Collections.Generic.List<int>();
        readonly System.Collections.Generic.List<RectMask2D> clippers = new System.Collections.Generic.List<RectMask2D>();
        Text label;
        float markSize;
        /// <summary>
        /// Set by every mesh pass, so Apply repositions the icons once after each rebuild.
        /// </summary>
        bool pending;

        /// <summary>Puts the boss token in front of every word starting with "босс" in free
        /// text, unless the text already holds a token.</summary>
        public static string MarkBossReferences(string text)
        {
            // Text that already holds a token is returned unchanged, so marking twice adds
            // nothing. Matching ignores case, so "Победите босса" becomes "Победите [boss] босса".
            if (string.IsNullOrEmpty(text) || text.Contains(BossVisuals.Token)) return text;
            return System.Text.RegularExpressions.Regex.Replace(text, @"\b(босс[а-яё]*)\b", BossVisuals.Token + " $1",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>Replaces the [boss] token with a placeholder glyph and overlays an image on it.</summary>
        public static void Attach(Text text)
        {
            if (text == null || !text.text.Contains(BossVisuals.Token)) return;
            if (!BossVisuals.InlineMark) // icon unavailable: keep the plain READABLE text
            { text.text = text.text.Replace(BossVisuals.Token, Localization.RiftText.Get("battle.boss.noun")); return; }
            // A second Attach on the same label returns early, because no token is left after the
            // replacement below.
            var effect = text.gameObject.AddComponent<BossInlineIcons>();
            effect.label = text;
            int count = 0;
            // Counts ordinal, non-overlapping occurrences, one image for each.
            for (int i = 0; (i = text.text.IndexOf(BossVisuals.Token, i, System.StringComparison.Ordinal)) >= 0; i += BossVisuals.Token.Length) count++;
            for (int i = 0; i < count; i++)
            {
                // One image per token, parented under the label.
                var child = new GameObject("Inline boss mask", typeof(RectTransform), typeof(Image));
                child.transform.SetParent(text.transform, false);
                // Equal anchors make sizeDelta the icon's exact size.
                child.GetComponent<RectTransform>().anchorMin = child.GetComponent<RectTransform>().anchorMax = text.rectTransform.pivot;
                var image = child.GetComponent<Image>();
                image.sprite = BossVisuals.InlineMark;
                image.preserveAspect = true;
                image.raycastTarget = false;
                // Stays hidden until Apply has a position for it, so it never flashes at the
                // origin.
                image.enabled = false;
                effect.icons.Add(image);
            }
            // Replaced only after counting, so the image count matches the placeholder count.
            text.text = text.text.Replace(BossVisuals.Token, Placeholder.ToString());
            text.SetVerticesDirty();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // willRenderCanvases fires before rendering, so positions from this frame's mesh pass
            // are applied in the same frame.
            Canvas.willRenderCanvases += Apply;
        }

        protected override void OnDisable()
        {
            Canvas.willRenderCanvases -= Apply;
            base.OnDisable();
        }

        public override void ModifyMesh(VertexHelper helper)
        {
            positions.Clear();
            starts.Clear();
            // Set before the early return, so Apply hides every icon when no positions are found.
            pending = true;
            if (!IsActive() || label == null || !label.font) return;
            int size = label.resizeTextForBestFit ? label.cachedTextGenerator.fontSizeUsedForBestFit : label.fontSize;
            markSize = size * MarkHeight;
            // The placeholder glyph may sit in the font texture at any of these sizes and
            // styles; a quad is a placeholder when all its UVs match one of them.
            var cases = new System.Collections.Generic.List<CharacterInfo>();
            // Glyphs are rasterised at size times pixelsPerUnit. For size 14 at 1.25 the
            // candidates are 14, 18, 18 and 17.
            int[] candidateSizes =
            {
                size,
                Mathf.RoundToInt(size * label.pixelsPerUnit),
                Mathf.CeilToInt(size * label.pixelsPerUnit),
                Mathf.FloorToInt(size * label.pixelsPerUnit)
            };
            foreach (int candidatePx in candidateSizes)
            foreach (var fontStyle in new[] { FontStyle.Normal, FontStyle.Bold, FontStyle.Italic, FontStyle.BoldAndItalic })
                if (label.font.GetCharacterInfo(Placeholder, out var info, candidatePx, fontStyle)) cases.Add(info);
            var quad = default(UIVertex);
            // Assumes four vertices per glyph. Matching stops once every icon has a quad, so any
            // extra placeholders stay visible.
            for (int v = 0; v + 3 < helper.currentVertCount && positions.Count < icons.Count; v += 4)
            {
                bool match = false;
                foreach (var info in cases)
                {
                    match = true;
                    for (int i = 0; i < 4 && match; i++)
                    {
                        helper.PopulateUIVertex(ref quad, v + i);
                        // Each corner may match any corner of the candidate, so a different vertex
                        // order still matches.
                        match = SameUV(quad.uv0, info.uvTopLeft) || SameUV(quad.uv0, info.uvTopRight)
                            || SameUV(quad.uv0, info.uvBottomLeft) || SameUV(quad.uv0, info.uvBottomRight);
                    }
                    if (match) break;
                }
                if (!match) continue;
                // Fully transparent: the icon overlay shows the boss mark in place. The quad
                // stays in the mesh so the text keeps its spacing.
                for (int i = 0; i < 4; i++)
                {
                    helper.PopulateUIVertex(ref quad, v + i);
                    quad.color.a = 0;
                    helper.SetUIVertex(quad, v + i);
                }
                // Unwidened rect; it is recomputed after widening below.
                positions.Add(QuadRect(helper, v, ref quad));
                starts.Add(v);
            }
            // Widen each placeholder to the mark's width plus gap by shifting the glyphs after
            // it on the same line, without pushing them past the right edge of the label.
            float width = size * (MarkWidth + MarkGap);
            var canvas = label.canvas;
            // Pixels per local unit, corrected for the label's scale relative to its canvas.
            float ppu = label.pixelsPerUnit * (canvas && canvas.transform.lossyScale.x != 0
                ? label.transform.lossyScale.x / canvas.transform.lossyScale.x : 1);
            float textRight = label.rectTransform.rect.xMax + size * 0.4f; // glyph overhang slack
            for (int i = 0; i < starts.Count; i++)
            {
                Rect quadRect = QuadRect(helper, starts[i], ref quad);
                float next = quadRect.xMax;
                // next becomes the right edge of the last glyph on the same line, meaning centres
                // within 0.6 font sizes.
                for (int v = 0; v + 3 < helper.currentVertCount; v += 4)
                    if (Mathf.Abs(QuadRect(helper, v, ref quad).center.y - quadRect.center.y) <= size * 0.6f)
                        next = Mathf.Max(next, QuadRect(helper, v, ref quad).xMax);
                // The need is capped by the room left. At size 20 the target is 18.6; a 12-wide
                // placeholder needs 6.6, but with only 4 left before textRight, extra is 4.
                float extra = Mathf.Min(width - quadRect.width, textRight - next);
                // Round to whole device pixels, so the shifted glyphs are not rasterized blurry.
                if (ppu > 0) extra = Mathf.Floor(extra * ppu) / ppu;
                if (extra > 0)
                {
                    for (int v = 0; v + 3 < helper.currentVertCount; v += 4)
                        if (v != starts[i])
                        {
                            Rect r = QuadRect(helper, v, ref quad);
                            // Only glyphs right of the placeholder on its line move. Later
                            // placeholders are measured again from the mesh, so earlier shifts
                            // carry over.
                            if (r.center.x <= quadRect.center.x || Mathf.Abs(r.center.y - quadRect.center.y) > size * 0.6f) continue;
                            for (int k = 0; k < 4; k++)
                            {
                                helper.PopulateUIVertex(ref quad, v + k);
                                quad.position.x += extra;
                                helper.SetUIVertex(quad, v + k);
                            }
                        }
                    // Widening the rect centres the icon in the enlarged slot.
                    quadRect.width += extra;
                }
                positions[i] = quadRect;
            }
        }

        static Rect QuadRect(VertexHelper helper, int start, ref UIVertex v)
        {
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = -min;
            for (int i = 0; i < 4; i++)
            {
                helper.PopulateUIVertex(ref v, start + i);
                min = Vector2.Min(min, v.position);
                max = Vector2.Max(max, v.position);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Matches when the distance is below 1e-5.
        /// </summary>
        static bool SameUV(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;

        void Apply()
        {
            if (!pending) return;
            pending = false;
            for (int i = 0; i < icons.Count; i++)
            {
                var image = icons[i];
                if (!image) continue;
                // Icons without a matched quad, or with a zero-width slot, are hidden.
                if (i >= positions.Count || positions[i].width <= 0)
                {
                    if (image.enabled) image.enabled = false;
                    continue;
                }
                var r = positions[i];
                var rt = image.rectTransform;
                rt.localPosition = new Vector3(r.center.x, r.center.y, 0);
                // A square of one font size. preserveAspect fits the sprite inside it.
                rt.sizeDelta = new Vector2(markSize, markSize);
                image.enabled = true;
                // Clip the icon with the rect masks above it, as the label itself is clipped.
                var clipper = UnityEngine.UI.MaskUtilities.GetRectMaskForClippable(image);
                if (clipper)
                {
                    clippers.Clear();
                    UnityEngine.UI.MaskUtilities.GetRectMasksForClip(clipper, clippers);
                    var clip = UnityEngine.UI.Clipping.FindCullAndClipWorldRect(clippers, out bool validRect);
                    image.SetClipRect(clip, validRect);
                    image.Cull(clip, validRect);
                }
                image.Rebuild(UnityEngine.UI.CanvasUpdate.PreRender);
            }
        }

        /// <summary>
        /// The pending flag makes this a no-op unless a mesh pass ran since the last Apply.
        /// </summary>
        void LateUpdate() => Apply();
    }

    public static class BossVisuals
    {
        public const string Token = "[boss]";
        static Sprite mask;
        /// <summary>
        /// Cached. Unity's null check reloads the sprite after its texture is destroyed. The value
        /// is null if the texture is missing.
        /// </summary>
        public static Sprite Mask => mask ? mask : (mask = Load("boss-mask"));

        /// <summary>The icon shown inline in boss texts; falls back to the mask sprite.</summary>
        static Sprite inlineMark;
        public static Sprite InlineMark =>
            inlineMark ? inlineMark : (inlineMark = Load("boss-mark") ?? Mask);

        static Sprite Load(string name)
        {
            var texture = Resources.Load<Texture2D>("UI/Battle/" + name);
            // Covers the whole texture, with a centre pivot and 100 pixels per unit.
            return texture ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect) : null;
        }
    }
}
