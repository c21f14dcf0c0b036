using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // A treasure chest drawn from one picture per quality, cut along the seam between lid and body. Opening carries
    // the lid back about its hinge, shows a lit mouth where it was, and lets light spill out. When a 3D stage is
    // available the model's rendered picture is drawn instead.
    [UxmlElement]
    public partial class ChestSprite : VisualElement
    {
        const float Depth = 0.16f;   // how far back the bottom recedes
        const float Narrow = 0.08f;  // how much narrower it sits there
        const float Shorten = 0.34f; // and how much the lid's nearer edge foreshortens

        /// <summary>
        /// Each list must run left to right, because Fine and Strip rely on that order.
        /// </summary>
        static readonly Dictionary<string, Vector2[]> Seams = new Dictionary<string, Vector2[]>
        {
            { "common", Seam(86, 505,  255, 540,  680, 635,  790, 660,  1196, 547) },
            { "improved", Seam(64, 518,  300, 545,  510, 560,  1070, 497,  1192, 470) },
            { "rare", Seam(56, 472,  200, 488,  820, 535,  1010, 560,  1212, 476) },
            { "epic", Seam(50, 538,  300, 560,  440, 585,  1090, 578,  1212, 543) },
            { "legendary", Seam(28, 527,  270, 545,  440, 565,  1100, 545,  1236, 516) },
        };

        Texture2D texture;
        float openAmount;
        float turn;
        ChestStage stage;

        string chestQuality = "common";
        Vector2[] seam = Seams["common"];
        Vector2[] fine = Fine(Seams["common"]);
        Vector2[] strip = Strip(Seams["common"]);
        Color light = new Color(1f, 0.85f, 0.50f, 1f);

        [UxmlAttribute]
        public string quality
        {
            get => chestQuality;
            set
            {
                // Only the picture and seam follow a new quality; a stage already showing keeps
                // its model until UseModel runs again. An unknown name falls back to the common
                // seam, and if no texture loads, the picture path draws nothing.
                chestQuality = value;
                texture = Resources.Load<Texture2D>("UI/Home/chest-" + value);
                seam = SeamOf(value);
                fine = Fine(seam);
                strip = Strip(seam);
                MarkDirtyRepaint();
            }
        }

        public float open
        {
            get => openAmount;
            // Stored unclamped. Drawing clamps it to 0..1.25, so a small overshoot carries the lid
            // further back.
            set { openAmount = value; Pose(); }
        }

        public Color lightColor
        {
            get => light;
            set { light = value; Pose(); }
        }

        // How far the model has turned.
        public float yaw
        {
            get => turn;
            set { turn = value; Pose(); }
        }

        // Switches to the 3D model when asked for. Returns false where there is none to show - outside Play mode, or
        // for a quality the stage has no model of - and the picture is drawn instead.
        public bool UseModel(bool enabled)
        {
            // Any earlier stage is hidden first, so a false or failed call leaves the picture
            // showing.
            stage?.Hide();
            stage = null;

            if (enabled && Application.isPlaying && ChestStage.Has(chestQuality))
            {
                stage = ChestStage.Get();
                stage.Show(chestQuality);
            }

            EnableInClassList("is-model", stage != null);
            Pose();
            return stage != null;
        }

        void Pose()
        {
            stage?.Pose(openAmount, light, turn);
            MarkDirtyRepaint();
        }

        public ChestSprite()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            quality = "common";
        }

        // The center of the chest's mouth at the current opening, in viewport coordinates.
        public Vector2 OpeningCenter
        {
            get
            {
                if (stage != null)
                {
                    Rect view = contentRect;
                    Vector2 o = stage.OpeningViewport;
                    return new Vector2(view.x + o.x * view.width, view.y + o.y * view.height);
                }

                // Picture path: the average seam height, raised by up to Narrow as the chest
                // opens. For the common seam that is about 0.460 of the height when closed and
                // 0.380 when fully open.
                Rect rect = contentRect;
                float seamY = 0f;
                foreach (Vector2 p in seam) seamY += p.y;
                seamY /= seam.Length;

                return new Vector2(rect.x + rect.width * 0.5f, rect.y + rect.height * (seamY - Narrow * Mathf.Clamp01(openAmount)));
            }
        }

        float Open => Mathf.Clamp(openAmount, 0f, 1.25f);

        // A point on the seam carried to the back of the chest at opening `t`: it rises and draws in toward the middle.
        Vector2 Back(Vector2 n, float t)
        {
            // Example at t = 1: (0.9, 0.45) goes to (0.868, 0.29).
            return new Vector2(0.5f + (n.x - 0.5f) * (1f - Narrow * t), n.y - Depth * t);
        }

        Vector2 LidPoint(Vector2 n, float seamY, float t)
        {
            // pivot is this column's seam point carried back. along is how far above the seam the
            // corner sits, and is zero for the lid's lower edge.
            Vector2 pivot = Back(new Vector2(n.x, seamY), t);
            float along = seamY - n.y;

            // Seam corners land on the carried-back seam, joining the lid to the mouth's back
            // edge. Top corners fold above it, shortened by Shorten; with seamY 0.46 at t = 1, a
            // top corner lands near y 0.
            return new Vector2(
                0.5f + (n.x - 0.5f) * (1f - Narrow * t * 1.3f),
                pivot.y - along * (1f - Shorten * t));
        }

        void Draw(MeshGenerationContext context)
        {
            Rect rect = contentRect;
            if (rect.width < 1f || rect.height < 1f) return;

            if (stage != null)
            {
                Picture(context, rect, stage.Texture);
                return;
            }

            if (texture == null) return;

            Vector2 P(Vector2 n) => new Vector2(rect.x + n.x * rect.width, rect.y + n.y * rect.height);

            float t = Open;

            // Open: the lid goes first, then the mouth and spill, and the body last so it covers
            // whatever falls below the seam. Below 0.005 the chest counts as closed and the lid is
            // drawn over the body.
            if (t > 0.005f)
            {
                Lid(context, P, t);
                Opening(context, P, t);
                Spill(context, P, t);
                Body(context, P);
                return;
            }

            Body(context, P);
            Lid(context, P, 0f);
        }

        // Everything below the seam, laid in vertical columns from the seam down to the picture's bottom edge.
        void Body(MeshGenerationContext context, System.Func<Vector2, Vector2> P)
        {
            int quads = strip.Length - 1;
            var mesh = context.Allocate(quads * 4, quads * 6, texture);

            for (int i = 0; i < quads; i++)
            {
                Vector2 l = strip[i], r = strip[i + 1];

                Quad(mesh, i, new[] { l, r, new Vector2(r.x, 1f), new Vector2(l.x, 1f) },
                    n => P(n), Color.white);
            }
        }

        // The part above the seam, carried back about the hinge by an amount that grows with how open the chest is.
        // It is laid as the same columns as the body.
        void Lid(MeshGenerationContext context, System.Func<Vector2, Vector2> P, float t)
        {
            int quads = strip.Length - 1;
            var mesh = context.Allocate(quads * 4, quads * 6, texture);

            // The lid darkens as it swings back.
            Color shaded = Color.Lerp(Color.white, new Color(0.55f, 0.50f, 0.47f), Mathf.Clamp01(t));

            for (int i = 0; i < quads; i++)
            {
                Vector2 l = strip[i], r = strip[i + 1];

                // Its top corners are on the picture's own top edge and its bottom corners on the seam.
                Vector2[] corners =
                {
                    new Vector2(l.x, 0f), new Vector2(r.x, 0f), r, l,
                };

                // Each corner is carried back from its own column's seam height.
                float[] seamY = { l.y, r.y, r.y, l.y };
                // Relies on Quad calling position once per corner, in corner order, so that k
                // matches seamY.
                int index = 0;
                Quad(mesh, i, corners, n =>
                {
                    int k = index++;
                    return P(LidPoint(n, seamY[k], t));
                }, shaded);
            }
        }

        // The mouth: the shape the seam leaves open where the lid has moved away, filled with a lit interior.
        void Opening(MeshGenerationContext context, System.Func<Vector2, Vector2> P, float t)
        {
            int quads = fine.Length - 1;
            // Two quads per column, written at i*2 and i*2+1. A null texture leaves them
            // untextured.
            var mesh = context.Allocate(quads * 8, quads * 12, null);

            // The interior fades in quickly as the lid starts to move.
            float reveal = Mathf.Clamp01(t * 4f);

            // The floor, the lit walls and the back each get their own shade.
            Color floor = Color.Lerp(new Color(0.030f, 0.020f, 0.020f), light, Narrow);
            floor.a = reveal;

            Color wall = Color.Lerp(light, Color.white, 0.70f);
            wall.a = reveal;

            Color back = Color.Lerp(new Color(0.030f, 0.020f, 0.020f), light, Depth);
            back.a = reveal;

            for (int i = 0; i < quads; i++)
            {
                // Each column runs from the seam carried back to the seam itself, split at a lip in between.
                Vector2 l = fine[i], r = fine[i + 1];
                Vector2 l2 = Back(l, t), r2 = Back(r, t);

                // The lip sits 62% of the way from the back to the seam.
                Vector2 lMouth = Vector2.Lerp(l2, l, 0.62f), rMouth = Vector2.Lerp(r2, r, 0.62f);

                Color lc = Color.Lerp(back, wall, Side(l.x));
                Color rc = Color.Lerp(back, wall, Side(r.x));

                // The lip dims toward the sides of the chest.
                Vertices(mesh, i * 2,
                    new[] { P(l2), P(r2), P(rMouth), P(lMouth) },
                    new[] { floor, floor, rc, lc });

                // From the lip down to the seam.
                Vertices(mesh, i * 2 + 1,
                    new[] { P(lMouth), P(rMouth), P(r), P(l) },
                    new[] { lc, rc, back, back });
            }
        }

        // How bright the inside reads on a column that is `x` across the chest, with the middle at full strength and
        // the sides falling off.
        static float Side(float x)
        {
            // Full within 0.044 of the middle, falling to 0 at 0.338 out. Columns left of about
            // 0.16 or right of about 0.84 get no light.
            return Mathf.Clamp01(1.15f - Mathf.Abs(x - 0.5f) * 3.4f);
        }

        // Light rising out of the mouth: a sheet above the carried-back seam, fading out upward.
        void Spill(MeshGenerationContext context, System.Func<Vector2, Vector2> P, float t)
        {
            int quads = fine.Length - 1;
            var mesh = context.Allocate(quads * 4, quads * 6);

            // The light leaves the mouth upward, rising further the more open the chest is.
            Color bright = light;
            bright.a = 0f;
            // At t of 1 and above, the sheet rises 0.30 of the element's height.
            Vector2 lift = new Vector2(0f, -0.30f * Mathf.Clamp01(t));

            for (int i = 0; i < quads; i++)
            {
                Vector2 l = Back(fine[i], t);
                Vector2 r = Back(fine[i + 1], t);

                // It falls off toward the sides of the chest and fades in with the opening.
                Color lc = Color.Lerp(light, Color.white, 0.4f);
                Color rc = lc;
                // Reaches full strength by t = 0.5. Side is squared, so the spill narrows more
                // sharply than the mouth's light.
                lc.a = 0.50f * Mathf.Clamp01(t * 2f) * Side(l.x) * Side(l.x);
                rc.a = 0.50f * Mathf.Clamp01(t * 2f) * Side(r.x) * Side(r.x);

                Vertices(mesh, i, new[] { P(l + lift), P(r + lift), P(r), P(l) },
                    new[] { bright, bright, rc, lc });
            }
        }

        static void Picture(MeshGenerationContext context, Rect rect, Texture picture)
        {
            var mesh = context.Allocate(4, 6, picture);

            void Corner(Vector2 n)
            {
                mesh.SetNextVertex(new Vertex
                {
                    position = new Vector3(rect.x + n.x * rect.width, rect.y + n.y * rect.height, Vertex.nearZ),
                    tint = Color.white,
                    uv = new Vector2(n.x, 1f - n.y),
                });
            }

            Corner(new Vector2(0, 0));
            Corner(new Vector2(1, 0));
            Corner(new Vector2(1, 1));
            Corner(new Vector2(0, 1));

            foreach (int i in new[] { 0, 1, 2, 2, 3, 0 }) mesh.SetNextIndex((ushort)i);
        }

        // One textured quad: each corner is placed by `position` and samples the picture where it sits in it.
        static void Quad(MeshWriteData mesh, int i, Vector2[] corners, System.Func<Vector2, Vector2> position, Color tint)
        {
            // v is flipped because texture v runs upward while element y runs downward.
            foreach (Vector2 c in corners)
            {
                Vector2 p = position(c);
                mesh.SetNextVertex(new Vertex
                {
                    position = new Vector3(p.x, p.y, Vertex.nearZ),
                    tint = tint,
                    uv = new Vector2(c.x, 1f - c.y),
                });
            }

            // The indices assume the mesh holds four vertices per quad, written in the same order
            // the quads are numbered.
            int a = i * 4;
            foreach (int idx in new[] { 0, 1, 2, 2, 3, 0 }) mesh.SetNextIndex((ushort)(a + idx));
        }

        // One untextured quad with a color per corner.
        static void Vertices(MeshWriteData mesh, int i, Vector2[] points, Color[] colors)
        {
            for (int k = 0; k < 4; k++)
            {
                mesh.SetNextVertex(new Vertex
                {
                    position = new Vector3(points[k].x, points[k].y, Vertex.nearZ),
                    tint = colors[k],
                });
            }

            int a = i * 4;
            foreach (int idx in new[] { 0, 1, 2, 2, 3, 0 }) mesh.SetNextIndex((ushort)(a + idx));
        }

        // The seam over 32 columns instead of five, on the same line: more triangles along the lip and the mouth.
        static Vector2[] Fine(Vector2[] points)
        {
            // Keeps the original points and inserts up to 31 evenly spaced ones between the ends.
            // Any that fall within 0.005 of an existing point are skipped, so the length varies.
            var all = new List<Vector2>(points);
            float left = points[0].x, right = points[points.Length - 1].x;

            for (int i = 1; i < 32; i++)
            {
                float x = Mathf.Lerp(left, right, i / 32f);
                if (all.Exists(p => Mathf.Abs(p.x - x) < 0.005f)) continue;

                // The list stays sorted by x, so this finds the segment containing x and the new
                // point lies on that segment.
                int at = all.FindLastIndex(p => p.x < x);
                Vector2 a = all[at], b = all[at + 1];
                all.Insert(at + 1, new Vector2(x, Mathf.Lerp(a.y, b.y, (x - a.x) / (b.x - a.x))));
            }

            return all.ToArray();
        }

        // The seam extended to both outer edges of the picture, so the columns cover its whole width.
        static Vector2[] Strip(Vector2[] points)
        {
            // The extensions are flat at the first and last seam heights. A seam of n points gives
            // n + 1 columns.
            var all = new List<Vector2> { new Vector2(0f, points[0].y) };
            all.AddRange(points);
            all.Add(new Vector2(1f, points[points.Length - 1].y));

            return all.ToArray();
        }

        static Vector2[] Seam(params float[] xy)
        {
            var points = new Vector2[xy.Length / 2];
            // Both coordinates are divided by 1254, so (86, 505) becomes about (0.069, 0.403).
            for (int i = 0; i < points.Length; i++) points[i] = new Vector2(xy[i * 2] / 1254f, xy[i * 2 + 1] / 1254f);
            return points;
        }

        public static Vector2[] SeamOf(string quality)
        {
            // A null or unknown quality falls back to the common seam.
            return Seams.TryGetValue(quality ?? "", out Vector2[] seam) ? seam : Seams["common"];
        }
    }
}
