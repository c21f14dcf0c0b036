using System;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrineTix
{
    /// <summary>
    /// The hand-drawn tutorial primitives, on a layer kept above the rest of the canvas.
    /// </summary>
    public sealed partial class GameApp
    {
        /// <summary>
        /// The layer spans the whole Canvas. It is guaranteed to be the last sibling, so every
        /// highlight is above the battle HUD.
        /// </summary>
        private void EnsureTutorialLayer()
        {
            if (tutorialRoot)
            {
                // Re-asserted on every call, so HUD elements added after the layer was built stay
                // underneath it.
                tutorialRoot.SetAsLastSibling();
                FitTutorialLayer();
                return;
            }
            tutorialRoot = new GameObject("Tutorial layer", typeof(RectTransform)).GetComponent<RectTransform>();
            tutorialRoot.SetParent(canvas.transform, false);
            tutorialRoot.anchorMin = Vector2.zero;
            tutorialRoot.anchorMax = Vector2.one;
            // A bottom-left pivot makes layer-local (0,0) the layer's bottom-left corner. Every
            // rect computed in layer space uses that origin.
            tutorialRoot.pivot = Vector2.zero;
            tutorialRoot.offsetMin = tutorialRoot.offsetMax = Vector2.zero;

            tutorialShade = new GameObject("Tutorial shade", typeof(RectTransform),
                typeof(CanvasRenderer)).GetComponent<RectTransform>()
                .gameObject.AddComponent<TutorialShade>();
            tutorialShade.rectTransform.SetParent(tutorialRoot, false);
            tutorialShade.rectTransform.anchorMin = Vector2.zero;
            tutorialShade.rectTransform.anchorMax = Vector2.one;
            tutorialShade.rectTransform.pivot = Vector2.zero;
            tutorialShade.rectTransform.offsetMin = tutorialShade.rectTransform.offsetMax = Vector2.zero;
            tutorialShade.color = WorldArt.Hex("02070c");
            tutorialShade.clicked = OnTutorialShadeTap;

            tutorialArrow = new GameObject("Tutorial arrow", typeof(RectTransform),
                typeof(CanvasRenderer)).AddComponent<TutorialArrow>();
            tutorialArrow.rectTransform.SetParent(tutorialRoot, false);
            // The arrow, the finger and its dot never take raycasts, so taps reach the shade and
            // its holes underneath.
            tutorialArrow.raycastTarget = false;
            tutorialArrow.rectTransform.anchorMin = tutorialArrow.rectTransform.anchorMax = Vector2.zero;
            tutorialArrow.rectTransform.sizeDelta = new Vector2(46f, 58f);
            // The pivot is at the arrow's bottom centre. The 180° turn then swings it to hang
            // below the same point.
            tutorialArrow.rectTransform.pivot = new Vector2(0.5f, 0f);

            tutorialFinger = new GameObject("Tutorial finger", typeof(RectTransform),
                typeof(CanvasRenderer)).GetComponent<RectTransform>();
            tutorialFinger.SetParent(tutorialRoot, false);
            tutorialFinger.anchorMin = tutorialFinger.anchorMax = Vector2.zero;
            tutorialFinger.sizeDelta = new Vector2(64f, 64f);
            var ring = tutorialFinger.gameObject.AddComponent<TutorialGlow>();
            ring.circle = true;
            ring.stroke = 4f;
            ring.glow = 14f;
            ring.color = WorldArt.Hex("ffe39a");
            ring.raycastTarget = false;
            var cg = tutorialFinger.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;
            var dot = CardRect("Tutorial finger dot", tutorialFinger, 20f, 20f, 24f, 24f);
            var dotGlow = dot.gameObject.AddComponent<TutorialGlow>();
            dotGlow.circle = true;
            dotGlow.stroke = 22f;
            dotGlow.glow = 6f;
            dotGlow.color = WorldArt.Hex("fff1c8");
            dotGlow.raycastTarget = false;

            BuildTutorialPlate();
            BuildTutorialSkip();
            FitTutorialLayer();
        }

        /// <summary>
        /// Keeps the layer over the actual Canvas rect (and therefore the safe rect driven by the
        /// canvas). On a notched display the shade is expanded from the safe arbitrary rect to
        /// the enclosing rectangle, so no uncovered band remains.
        /// </summary>
        private void FitTutorialLayer()
        {
            if (!tutorialRoot || !ui || !canvas)
                return;
            // The layer copies the ui rect's anchors. Offsets are zeroed only when those anchors
            // change, so repeated calls leave them alone.
            if (tutorialRoot.anchorMin != ui.anchorMin || tutorialRoot.anchorMax != ui.anchorMax)
            {
                tutorialRoot.anchorMin = ui.anchorMin;
                tutorialRoot.anchorMax = ui.anchorMax;
                tutorialRoot.offsetMax = tutorialRoot.offsetMin = Vector2.zero;
            }
            if (!tutorialShade)
                return;
            var ext = TutorialCanvasExtent();
            var extent = ext.max - ext.min;
            // A zero-sized canvas would divide by zero in the pivot below.
            if (extent.x <= 0f || extent.y <= 0f)
                return;
            var rect = tutorialShade.rectTransform;
            // The shade's anchors and position are both zero, so its pivot sits at the layer
            // origin. Setting the pivot to -min/extent stretches the rect from min to max around
            // that origin. For example, min (-40,-20) with extent (1000,600) gives pivot (0.04,
            // 0.0333), so the left edge lands at -40 and the bottom edge at -20.
            var pivot = new Vector2(-ext.min.x / extent.x, -ext.min.y / extent.y);
            // Skip the work when nothing moved, so the mesh isn't rebuilt on every call. The size
            // tolerance is about 0.1 units and the pivot tolerance is about 0.0001. The anchorMax
            // check catches the stretched anchors the shade is created with.
            if ((rect.sizeDelta - extent).sqrMagnitude < 0.01f &&
                (rect.pivot - pivot).sqrMagnitude < 0.00000001f &&
                rect.anchorMax == Vector2.zero)
            {
                return;
            }
            rect.anchorMax = rect.anchorMin = Vector2.zero;
            rect.pivot = pivot;
            rect.sizeDelta = extent;
            rect.anchoredPosition = Vector2.zero;
            tutorialShade.SetVerticesDirty();
        }

        private (Vector2 min, Vector2 max) TutorialCanvasExtent()
        {
            var corners = new Vector3[4];
            ((RectTransform)canvas.transform).GetWorldCorners(corners);
            // Only the bottom-left and top-right corners are needed. Min and Max keep the result
            // ordered even if the mapping flips an axis.
            var a = (Vector2)tutorialRoot.InverseTransformPoint(corners[0]);
            var c = (Vector2)tutorialRoot.InverseTransformPoint(corners[2]);
            return (Vector2.Min(a, c), Vector2.Max(a, c));
        }

        /// <summary>
        /// The dialogue plate: a gold-framed panel holding the guide's portrait with its rim, the
        /// guide's title, a progress count, a rule, the serif body text, an italic footer and a
        /// close button.
        /// </summary>
        private void BuildTutorialPlate()
        {
            tutorialPlate = SkinPanel("Tutorial plate", tutorialRoot, 0f, 0f, 660f,
                168f, "frame-gold");
            // The plate takes no raycasts. Only its close button is meant to react.
            tutorialPlate.GetComponent<Image>().raycastTarget = false;
            var portraitFrame = HudBox("Tutorial portrait frame", tutorialPlate,
                20f, 22f, 124f, 124f, WorldArt.Hex("071219"));
            portraitFrame.GetComponent<Image>().raycastTarget = false;
            var portrait = CardRect("Tutorial portrait", portraitFrame, 4f, 4f, 116f, 116f)
                .gameObject.AddComponent<RawImage>();
            portrait.raycastTarget = false;
            var bran = Catalog.Hero("bran");
            // The portrait is left empty when the catalog has no such hero.
            if (bran != null)
                portrait.texture = SkinPortrait(bran, "");
            var rim = CardRect("Tutorial portrait rim", portraitFrame, 0f, 0f,
                124f, 124f).gameObject.AddComponent<TutorialGlow>();
            rim.radius = 8f;
            rim.stroke = 2.5f;
            rim.glow = 7f;
            rim.color = Gold;
            rim.raycastTarget = false;
            // Guide name and progress count share the top row of the text column, right of the
            // portrait; the body sits below the rule.
            tutorialPlateName = HudText(tutorialPlate, RiftText.Get("tutorial.bran_title"),
                166f, 16f, 300f, 26f,
                17, Gold, TextAnchor.MiddleLeft);
            tutorialPlateName.font = TutorialSerif;
            tutorialPlateCount = HudText(tutorialPlate, "", 400f, 16f,
                200f, 26f, 15, Muted, TextAnchor.MiddleRight);
            tutorialPlateCount.font = TutorialSerif;
            // The count may run past its 200-unit box instead of wrapping.
            tutorialPlateCount.horizontalOverflow = HorizontalWrapMode.Overflow;
            HudBox("Tutorial plate rule", tutorialPlate, 166f, 45f,
                434f, 1f, new Color(0.86f, 0.72f, 0.43f, 0.45f)).GetComponent<Image>().raycastTarget = false;
            tutorialPlateText = HudText(tutorialPlate, "", 166f, 52f,
                472f, 80f, TutorialPlateTextSize, TutorialCream, TextAnchor.MiddleLeft);
            tutorialPlateText.font = TutorialSerif;
            tutorialPlateText.verticalOverflow = VerticalWrapMode.Overflow;
            tutorialPlateText.alignment = TextAnchor.UpperLeft;
            tutorialPlateText.lineSpacing = 1.05f;
            tutorialPlateFooter = HudText(tutorialPlate, "", 166f, 132f,
                300f, 26f, 16, Muted, TextAnchor.MiddleLeft);
            tutorialPlateFooter.font = TutorialSerif;
            tutorialPlateFooter.fontStyle = FontStyle.Italic;
            var close = BattleClose("Tutorial hint close", tutorialPlate, 608f,
                10f, 40f, () => CloseLaterHint());
            tutorialPlateClose = (RectTransform)close.transform;
        }

        /// <summary>
        /// The skip button with its serif caption; pressing it asks before skipping the tutorial.
        /// </summary>
        private void BuildTutorialSkip()
        {
            var button = ModernButton("Tutorial skip", tutorialRoot, 112f,
                76f, 176f, 42f,
                AskSkipTutorial, null, 21f, true);
            var caption = HudText(button.transform, RiftText.Get("tutorial.skip.caption"),
                8f, 0f, 160f, 42f,
                20, Cream, TextAnchor.MiddleCenter);
            caption.font = TutorialSerif;
            tutorialSkip = (RectTransform)button.transform;
        }

        /// <summary>
        /// Shrinks the body text step by step until it fits the plate, refitting only when the
        /// text or its font changes.
        /// </summary>
        private void FitTutorialPlateText()
        {
            var t = tutorialPlateText;
            // The cache key is the text and the font. Changing only the font size elsewhere does
            // not trigger a refit.
            if (t.text == tutorialPlateFitText && (UnityEngine.Object)t.font == (UnityEngine.Object)tutorialPlateFitFont)
                return;
            tutorialPlateFitText = t.text;
            tutorialPlateFitFont = t.font;
            var size = TutorialPlateTextSize;
            // Reset to full size first, so shorter text can grow back after a long one shrank it.
            t.fontSize = size;
            // Shrinks one point at a time until the text fits the 80-unit body box or reaches the
            // minimum size. At the minimum, text that still doesn't fit spills past the box,
            // because vertical overflow is on.
            while (size > TutorialPlateTextMinSize && t.preferredHeight > 80f)
                t.fontSize = --size;
        }

        // --- Target measurement --------------------------------------------------

        /// <summary>A named UI rect found under the HUD and mapped into tutorial-layer local
        /// space through its world corners, so a rotated rect keeps its true bounds.</summary>
        private Rect? TutorialUiRect(string name)
        {
            if (!tutorialRoot)
                return null;
            // Only the HUD under ui is searched. No match, or a match without a RectTransform,
            // gives null.
            var transform = FindDeep(ui, name, false) as RectTransform;
            return transform ? LayerRect(transform) : (Rect?)null;
        }

        /// <summary>Like <see cref="TutorialUiRect"/>, by name prefix.</summary>
        private Rect? TutorialUiPrefix(string prefix)
        {
            if (!tutorialRoot)
                return null;
            var transform = FindDeep(ui, prefix, true) as RectTransform;
            return transform ? LayerRect(transform) : (Rect?)null;
        }

        private static Transform FindDeep(Transform parent, string name, bool prefix = false)
        {
            if (!parent)
                return null;
            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                // Inactive children and their whole subtrees are skipped. The search is
                // depth-first, so the first match in child order wins.
                if (!child.gameObject.activeInHierarchy)
                    continue;
                if (prefix
                        ? child.name.StartsWith(name, StringComparison.Ordinal)
                        : child.name == name)
                    return child;
                var found = FindDeep(child, name, prefix);
                if (found)
                    return found;
            }
            return null;
        }

        private Rect LayerRect(RectTransform t)
        {
            var corners = new Vector3[4];
            t.GetWorldCorners(corners);
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in corners)
            {
                // Passing null as the camera in both calls treats world positions as screen
                // pixels. This matches a Screen Space - Overlay canvas.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    tutorialRoot, RectTransformUtility.WorldToScreenPoint(null, corner), null, out var point);
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>A world bound mapped through the battle camera into layer space; null
        /// without the layer or a camera, or when a corner of the bound is behind it.</summary>
        private Rect? TutorialWorldRect(Bounds bounds)
        {
            if (!tutorialRoot || !camera3d)
                return null;
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            for (var c = 0; c < 8; c++)
            {
                // Each bit of c picks a sign on one axis, so c = 0..7 visits all eight corners.
                // For example, c = 5 (binary 101) gives (+x, -y, +z).
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                var screen = camera3d.WorldToScreenPoint(corner);
                // A corner behind the camera would project mirrored, so the whole rect is dropped
                // rather than returned partial.
                if (screen.z < 0f)
                    return null;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    tutorialRoot, screen, null, out var point);
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>A formation cell's rect: the map's own slot bounds, projected.</summary>
        private Rect? TutorialSlotRect(int slot)
        {
            var bounds = PlacementBounds(slot);
            if (bounds == null)
                return null;
            var cell = TutorialWorldRect(bounds.Value);
            // The projected cell is padded 4 units on each side.
            return cell == null ? (Rect?)null : Grow(cell.Value, 4f);
        }

        /// <summary>A hero actor's body rect: the union of its renderers' bounds, projected and
        /// padded, with extra room above.</summary>
        private Rect? TutorialHeroRect(int uid, float above = 0.35f)
        {
            if (!actors.TryGetValue(uid, out var actor) || !actor)
                return null;
            var renderers = actor.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
                return null;
            // Start from a real renderer's bounds. A default Bounds would drag the union toward
            // the world origin.
            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers)
                bounds.Encapsulate(renderer.bounds);
            var projected = TutorialWorldRect(bounds);
            if (projected == null)
                return null;
            var r = projected.Value;
            // The padding is 10 units each side, 6 below, and a fraction of the height above. For
            // example, a 200-unit-tall body with above = 0.35 gets 70 extra units on top.
            return Rect.MinMaxRect(r.xMin - 10f, r.yMin - 6f, r.xMax + 10f, r.yMax + r.height * above);
        }

        /// <summary>The drag grip point: slightly above the actor's world position, projected
        /// into layer space.</summary>
        private Vector2? TutorialHeroGrip(int uid)
        {
            if (!tutorialRoot || !camera3d
                || !actors.TryGetValue(uid, out var actor) || !actor)
                return null;
            // The grip is 0.30 world units above the actor's pivot. A point behind the camera
            // gives null.
            var screen = camera3d.WorldToScreenPoint(actor.transform.position + Vector3.up * 0.30f);
            if (screen.z < 0f)
                return null;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                tutorialRoot, screen, null, out var point);
            return point;
        }

        /// <summary>The allowed-drop area: a square of the hero's movement range around his
        /// current slot, projected.</summary>
        private Rect? TutorialRangeRect(Hero hero)
        {
            if (hero == null || hero.bench)
                return null;
            // Bench heroes have no map slot. For the rest, the box is a flat square 2 × reach wide
            // centred on the slot, so reach 2 gives 4 × 4 world units.
            var here = Catalog.Maps[mapIndex].slots[hero.slot];
            var reach = HeroMetrics.Range(hero);
            var origin = new Vector3(here.x, HeroStandY + 0.05f, here.z);
            return TutorialWorldRect(new Bounds(origin, new Vector3(reach * 2f, 0.05f, reach * 2f)));
        }

        private static Rect Grow(Rect r, float by)
        {
            return Rect.MinMaxRect(r.xMin - by, r.yMin - by, r.xMax + by, r.yMax + by);
        }

        private static Rect Union(Rect a, Rect b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        // --- Layer -------------------------------------------------------------

        /// <summary>Lights (or dims) exactly the frame's on-screen holes, shows or hides the
        /// affordances the frame asked for, and paints the inline plate.</summary>
        private void PaintTutorial(TutorialFrame frame)
        {
            EnsureTutorialLayer();
            var skipLabel = tutorialSkip.GetComponentInChildren<Text>();
            if (skipLabel)
                skipLabel.text = RiftText.Get("tutorial.skip.caption");
            tutorialRoot.gameObject.SetActive(true);
            // pulse stays in 0..1 with a period of about 1.5s (2π/4.2). The rings grow by 8 to 11
            // units and their glow ranges from 12 to 20.
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4.2f);
            // The shade stays off unless the frame blocks input or dims, and that also turns off
            // its tap handling.
            tutorialShade.gameObject.SetActive(frame.block || frame.dim > 0f);
            tutorialShade.blocking = frame.block;
            tutorialShade.passThrough = frame.passThrough;
            if (!Mathf.Approximately(tutorialShade.dim, frame.dim))
            {
                tutorialShade.dim = frame.dim;
                tutorialShade.SetVerticesDirty();
            }
            // Holes are padded 6 units past the target. The shade is rebuilt only when the padded
            // list changes.
            var holes = frame.holes.Select(h => Grow(h, 6f)).ToList();
            if (!holes.SequenceEqual(tutorialShade.holes))
                tutorialShade.SetHoles(holes);

            // Rings: one pooled TutorialGlow per glow rect, aligned one-for-one.
            while (tutorialGlows.Count < frame.glows.Count)
            {
                var glow = new GameObject("Tutorial highlight", typeof(RectTransform),
                    typeof(CanvasRenderer)).AddComponent<TutorialGlow>();
                glow.rectTransform.SetParent(tutorialRoot, false);
                glow.rectTransform.anchorMin = glow.rectTransform.anchorMax = Vector2.zero;
                glow.rectTransform.pivot = Vector2.zero;
                glow.raycastTarget = false;
                glow.color = WorldArt.Hex("ffd98a");
                tutorialGlows.Add(glow);
            }
            for (var i = 0; i < tutorialGlows.Count; i++)
            {
                var glow = tutorialGlows[i];
                var on = i < frame.glows.Count;
                glow.gameObject.SetActive(on);
                if (!on) continue;
                var r = Grow(frame.glows[i], 8f + 3f * pulse);
                glow.rectTransform.anchoredPosition = r.min;
                glow.rectTransform.sizeDelta = r.size;
                glow.glow = 12f + 8f * pulse;
                glow.color = new Color(1f, 0.86f, 0.52f, 0.75f + 0.25f * pulse);
                glow.SetVerticesDirty();
                // The shade is the layer's first child, at index 0. Index 1+i keeps the rings just
                // above it, in glow order, and below the arrow, finger, plate and skip button.
                glow.transform.SetSiblingIndex(1 + i);
            }

            // Arrow: bobs just above the target, and flips 180° to sit just below it when there
            // is no room above.
            tutorialArrow.gameObject.SetActive(frame.arrow.HasValue);
            if (frame.arrow is Rect cell)
            {
                // The bob offset swings between 12 and 22 units from the target edge. Its period
                // is π/3.4 ≈ 0.92s.
                var bob = 12f + 10f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3.4f));
                // The arrow flips when the target's top is within 200 units of the layer's top: 80
                // for the arrow plus a 120 margin.
                var flip = cell.yMax + 80f > TutorialHeight - 120f;
                tutorialArrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, flip ? 180f : 0f);
                tutorialArrow.rectTransform.anchoredPosition = flip
                    ? new Vector2(cell.center.x, cell.yMin - bob)
                    : new Vector2(cell.center.x, cell.yMax + bob);
            }

            // Finger: cycles press → drag → lift over 2.1s, easing in and out.
            tutorialFinger.gameObject.SetActive(frame.finger);
            if (frame.finger)
            {
                // t runs from 0 to 2.1/1.6 ≈ 1.31. Travel starts at t = 0.15 (≈0.24s) and ends at
                // t = 1 (1.6s). Alpha reaches 1 by t ≈ 0.17 and falls by 3 per unit of t after 1.
                var t = Mathf.Repeat(Time.unscaledTime, 2.1f) / 1.6f;   // 0..1.3; past 1 it fades out
                var travel = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.15f) / 0.85f));
                tutorialFinger.anchoredPosition = Vector2.Lerp(frame.fingerFrom, frame.fingerTo,
                    travel) - tutorialFinger.sizeDelta * 0.5f;
                tutorialFinger.GetComponent<CanvasGroup>().alpha =
                    t > 1f ? Mathf.Clamp01(1f - (t - 1f) * 3f) : Mathf.Clamp01(t * 6f);
                // The finger is raised above the rings every frame it shows.
                tutorialFinger.SetAsLastSibling();
            }

            PaintTutorialPlate(frame);
            tutorialSkip.gameObject.SetActive(frame.skip);
            // The skip button is raised above the rings and finger each frame, and an open window
            // above that.
            tutorialSkip.SetAsLastSibling();
            if (tutorialDialog)
                tutorialDialog.SetAsLastSibling();
        }

        /// <summary>
        /// Fills the plate from the frame and places it: at the frame's own place when it names
        /// one, else centred above the dock, or along the top when the frame prefers it or a hole
        /// lies under the lower spot. A frame with no text hides the plate.
        /// </summary>
        private void PaintTutorialPlate(TutorialFrame frame)
        {
            tutorialPlate.gameObject.SetActive(frame.text != "");
            if (frame.text == "")
                return;
            tutorialPlateName.text = RiftText.Get("tutorial.bran_title");
            tutorialPlateCount.text = frame.count;
            tutorialPlateText.text = frame.text;
            tutorialPlateFooter.text = frame.footer;
            FitTutorialPlateText();
            tutorialPlateClose.gameObject.SetActive(frame.closable);
            tutorialPlate.localScale = Vector3.one * frame.plateScale;
            // The spots are in layer space, y up from the bottom, sized like the scaled plate.
            var size = new Vector2(660f, 168f) * frame.plateScale;
            var low = new Rect((TutorialWidth - size.x) * 0.5f, DockReservedHeight + 12f, size.x, size.y);
            var high = new Rect((TutorialWidth - size.x) * 0.5f, TutorialHeight - 24f - size.y, size.x, size.y);
            bool Clear(Rect spot) => !frame.holes.Any(h => Grow(h, 6f).Overlaps(spot));
            var place = frame.place ?? (frame.preferTop ? (Clear(high) || !Clear(low) ? high : low)
                : Clear(low) || !Clear(high) ? low : high);
            // The plate hangs from its top-left corner, measured down from the layer's top.
            tutorialPlate.anchoredPosition = new Vector2(place.xMin, place.yMax - TutorialHeight);
        }

        private void HideTutorialLayer()
        {
            if (!tutorialRoot)
                return;
            if (tutorialDialog)
            {
                // The window is destroyed when the layer hides, so the next TutorialWindow call
                // builds a new one.
                Destroy(tutorialDialog.gameObject);
                tutorialDialog = null;
            }
            tutorialRoot.gameObject.SetActive(false);
        }

        /// <summary>A centered modal window on the tutorial layer: hides the highlights, shade,
        /// arrow, finger, plate and skip button, backs the whole canvas with a dark box and
        /// returns the gold-framed panel.</summary>
        private RectTransform TutorialWindow(string name, float width, float height)
        {
            EnsureTutorialLayer();
            // Only one window exists at a time. The previous one is destroyed, not hidden.
            if (tutorialDialog)
                Destroy(tutorialDialog.gameObject);
            tutorialRoot.gameObject.SetActive(true);
            foreach (var glow in tutorialGlows)
                glow.gameObject.SetActive(false);
            tutorialShade.gameObject.SetActive(false);
            tutorialArrow.gameObject.SetActive(false);
            tutorialFinger.gameObject.SetActive(false);
            tutorialPlate.gameObject.SetActive(false);
            tutorialSkip.gameObject.SetActive(false);
            var (min, max) = TutorialCanvasExtent();
            // The backdrop spans the full canvas extent, which can reach past the layer's own
            // rect. Its y is given from the top, as TutorialHeight - max.y.
            var backdrop = HudBox(name, tutorialRoot, min.x, TutorialHeight - max.y,
                max.x - min.x, max.y - min.y, new Color(0.008f, 0.025f, 0.04f, 0.9f));
            tutorialDialog = backdrop;
            // Offsets are shifted by min.x and max.y because the panel sits inside the backdrop.
            // This centres it on the TutorialWidth × TutorialHeight area.
            var panel = SkinPanel(name + " panel", backdrop, (TutorialWidth - width) * 0.5f - min.x,
                max.y - (TutorialHeight + height) * 0.5f, width, height, "frame-gold");
            FrameDiamonds(panel);
            return panel;
        }

        /// <summary>A centered heading with a rule on each side and a diamond between them.</summary>
        private Text TutorialTitle(Transform panel, string text, float y, float width)
        {
            var title = HudText(panel, text, 30f, y - 4f, width - 60f, 60f, 38, Gold, TextAnchor.MiddleCenter);
            LocalizedUGUIFont.SetRole(title, RiftFontRole.Heading);
            title.verticalOverflow = VerticalWrapMode.Overflow;
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The rules run from centre-230 to centre-50 and from centre+50 to centre+230. For
            // example, with width 700 they span 120..300 and 400..580, and the 16-wide diamond
            // sits between them at 342..358.
            HudBox("Title rule left", panel, width * 0.5f - 230f, y + 58f, 180f, 1.5f,
                new Color(0.86f, 0.72f, 0.43f, 0.6f)).GetComponent<Image>().raycastTarget = false;
            HudBox("Title rule right", panel, width * 0.5f + 50f, y + 58f, 180f, 1.5f,
                new Color(0.86f, 0.72f, 0.43f, 0.6f)).GetComponent<Image>().raycastTarget = false;
            CardSymbol("Title diamond", panel, HeroPanelIcon.Symbol.Diamond, width * 0.5f - 8f, y + 50f,
                16f, 18f, Gold);
            return title;
        }

        /// <summary>A skinned tutorial button with a serif caption; the gold variant is bold on
        /// dark ink.</summary>
        private Button TutorialButton(Transform panel, string caption, float x, float y, float width,
            bool gold, Action action)
        {
            var button = SkinButton("Tutorial button " + caption, panel, x, y, width, 60f, action,
                gold ? "button-gold" : "frame-button", true);
            var label = HudText(button.transform, caption, 6f, 0f, width - 12f, 58f, TutorialPlateTextSize,
                gold ? Ink : White, TextAnchor.MiddleCenter);
            label.font = TutorialSerif;
            if (gold)
                label.fontStyle = FontStyle.Bold;
            return button;
        }
    }
}
