/*
 * Turns an actor into a wolf-human figure: it first cuts the head triangles out of the body's
 * skinned meshes, then builds a face, mane, ears and cheek runes under a new root, and adds gear
 * chosen by rarity. The shapes come from WorldArt primitives and from small generated meshes:
 * Spike cones and a flat ear triangle. Rarity indexes a four-entry fur colour array, so it must be
 * 0 to 3. It also picks the ink, iris and skin colours and whether claws, staff, pauldrons or a
 * crown are added.
 */
using System.Collections.Generic;
using UnityEngine;
using BrineTix.Core;

namespace BrineTix
{
    public static class WolfDesign
    {
        public static void Apply(ActorView actor, HeroDef hero)
        {
            ReplaceHead(actor);
            var root = new GameObject("Wolf-human • " + hero.name).transform;
            // The root is scaled by the actor's visual height, so every local position below is a
            // fraction of that height; the face centre at .882 sits at 88% of it, above the 76%
            // head cut.
            root.SetParent(actor.transform, false); root.localScale = Vector3.one * actor.visualHeight;
            var fur = WorldArt.Mat(new[] { WorldArt.Hex("a5abb2"), WorldArt.Hex("e4edf0"), WorldArt.Hex("525d70"), WorldArt.Hex("b8c2d3") }[hero.rarity]);
            var leather = WorldArt.Mat(WorldArt.Hex("364254"));
            var cheek = WorldArt.Mat(WorldArt.Hex("bf9ba4"));
            var ink = WorldArt.Mat(WorldArt.Hex(hero.rarity == 3 ? "b097ee" : "69c6f3"), 0, .8f);
            Face(root, hero);
            // ornate silver mane, crown, side plumes and rune jewelry: restrained 3D
            // wuxia mount/fur language rather than a flat bust or 2D badge
            WorldArt.Shape("Silver hair", PrimitiveType.Sphere, root, new Vector3(0, .976f, -.025f), new Vector3(.23f, .13f, .2f), fur);
            // Thirteen spikes start on an ellipse 0.074 wide and 0.06 deep, shifted 0.02 back, and
            // point outward; (i % 3 - 1) cycles -1, 0, 1, so tip heights alternate by 0.033. For i
            // = 0 the base is (.074, .957, -.02) and the tip adds (.065, -.033, 0).
            for (int i = 0; i < 13; i++)
            {
                float angle = i * Mathf.PI * 2 / 13;
                var d = new Vector3(Mathf.Cos(angle) * .074f, .957f, Mathf.Sin(angle) * .06f - .02f);
                var end = d + new Vector3(Mathf.Cos(angle) * .065f, (i % 3 - 1) * .033f, Mathf.Sin(angle) * .07f);
                Spike(root, d, end, .039f, fur);
            }
            // Five fringe spikes step 0.04 across the forehead from x = -0.083 and slope forward
            // and down; the odd ones end 0.029 higher.
            for (int i = 0; i < 5; i++) Spike(root, new Vector3(-.083f + i * .04f, 1.005f, .044f), new Vector3(-.065f + i * .037f, .916f + (i % 2) * .029f, .109f), .032f, fur);
            Ear(root, -1, fur, cheek); Ear(root, 1, fur, cheek);
            // A collar of twelve spikes at height .705 on an ellipse 0.15 by 0.095, each pointing
            // outward and 0.08 down.
            for (int i = 0; i < 12; i++)
            {
                float angle = i * Mathf.PI * 2 / 12;
                var d = new Vector3(Mathf.Cos(angle) * .15f, .705f, Mathf.Sin(angle) * .095f);
                Spike(root, d, d + new Vector3(Mathf.Cos(angle) * .09f, -.08f, Mathf.Sin(angle) * .05f), .06f, fur);
            }
            // side takes only -1 and 1, mirroring every x offset and rotation across the face.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 2; i++)
                {
                    // two small glowing rune marks on each cheek
                    const float s = .009f, y = .035f;
                    // Each cheek gets two rune marks, the second 0.023 lower than the first.
                    var c = new Vector3(side * .073f, .839f - i * .023f, .079f);
                    var b = WorldArt.Shape("Cheek rune", PrimitiveType.Cube, root, c, new Vector3(s, y, .008f), ink);
                    b.transform.localRotation = Quaternion.Euler(0, side * 20, side * 38);
                }
                // One small white cone on each side, just below the mouth.
                Spike(root, new Vector3(side * .031f, .811f, .087f), new Vector3(side * .026f, .791f, .09f), .008f,
                    WorldArt.Mat(Color.white));
            }

            if (hero.rarity == 0) { Claws(root, -1, leather, ink); Claws(root, 1, leather, ink); }
            if (hero.rarity == 1) Staff(root, fur, ink);
            if (hero.rarity == 2)
                for (int side = -1; side <= 1; side += 2)
                {
                    WorldArt.Shape("Storm pauldron", PrimitiveType.Sphere, root, new Vector3(side * .2f, .665f, 0), new Vector3(.2f, .13f, .2f), leather);
                    for (int i = 0; i < 3; i++) Spike(root, new Vector3(side * .2f, .7f, -.06f + i * .06f), new Vector3(side * .31f, .76f, -.06f + i * .06f), .026f, ink);
                }
            if (hero.rarity == 3)
            {
                WorldArt.Ring(root, new Vector3(0, 1.015f, 0), .135f, .012f, ink, 24);
                // Five spikes 72 degrees apart (0.4π) stand on the crown ring's radius and flare
                // slightly outward, from radius .13 to .145, as they rise.
                for (int i = 0; i < 5; i++)
                {
                    float angle = i * Mathf.PI * .4f;
                    Spike(root, new Vector3(Mathf.Cos(angle) * .13f, 1.01f, Mathf.Sin(angle) * .13f),
                        new Vector3(Mathf.Cos(angle) * .145f, 1.105f, Mathf.Sin(angle) * .145f), .022f, ink);
                }
                Claws(root, -1, leather, ink); Claws(root, 1, leather, ink);
            }
        }

        static void ReplaceHead(ActorView actor)
        {
            // Drop the base body's head: triangles lying wholly above 76% of the
            // visual height are removed so the built face takes their place.
            foreach (var r in actor.body.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Meshes whose data cannot be read on the CPU are left whole, since their
                // triangles and vertices cannot be fetched.
                if (!r.sharedMesh.isReadable) continue;
                var baked = new Mesh();
                // Baking without scale gives the vertices of the current pose in the renderer's local space. They share indices
                // with the source mesh, so the source triangles index them directly.
                r.BakeMesh(baked, false);
                var verts = baked.vertices;
                var source = r.sharedMesh;
                // Working on a copy keeps the shared source mesh untouched; each renderer ends up
                // with its own trimmed mesh.
                var result = Object.Instantiate(source);
                for (int sub = 0; sub < source.subMeshCount; sub++)
                {
                    var indices = source.GetTriangles(sub);
                    var keep = new List<int>();
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        // A triangle is dropped only when all three corners are at or above the
                        // cut, so triangles crossing the neckline stay.
                        bool above = true;
                        for (int v = 0; v < 3; v++)
                            if (actor.transform.InverseTransformPoint(r.transform.TransformPoint(verts[indices[i + v]])).y
                                < actor.visualHeight * .76f) above = false;
                        if (!above) { keep.Add(indices[i]); keep.Add(indices[i + 1]); keep.Add(indices[i + 2]); }
                    }
                    result.SetTriangles(keep, sub);
                }
                // The cut follows the pose at the time of the call, because the heights come from
                // the baked pose and not the bind pose.
                r.sharedMesh = result;
                // The baked copy was only needed for vertex positions.
                Object.Destroy(baked);
            }
        }

        static void Face(Transform root, HeroDef hero)
        {
            // Conventional human facial layout above the fur: expressive eyes, brows,
            // a clean nose/mouth, and no animal markings.
            var skin = WorldArt.Mat(WorldArt.Hex(hero.rarity == 2 ? "c79b83" : "ebc4aa"));
            var sclera = WorldArt.Mat(WorldArt.Hex("faf5e9"));
            // Iris colour: blue for rarity 1, violet for 3, amber otherwise.
            var iris = WorldArt.Mat(WorldArt.Hex(hero.rarity == 1 ? "77bbdd" : hero.rarity == 3 ? "a89aed" : "e4b952"), 0, .1f);
            var dark = WorldArt.Mat(WorldArt.Hex("27313f"));
            WorldArt.Shape("Human face", PrimitiveType.Sphere, root, new Vector3(0, .882f, 0), new Vector3(.19f, .238f, .17f), skin);
            for (int side = -1; side <= 1; side += 2)
            {
                // The layers step forward in z (sclera .077, iris .084, pupil .088, glint .091),
                // so each sits in front of the one before.
                WorldArt.Shape("Almond eye", PrimitiveType.Sphere, root, new Vector3(side * .041f, .9f, .077f), new Vector3(.056f, .028f, .011f), sclera);
                WorldArt.Shape("Amber iris", PrimitiveType.Sphere, root, new Vector3(side * .04f, .9f, .084f), new Vector3(.022f, .026f, .007f), iris);
                WorldArt.Shape("Pupil", PrimitiveType.Sphere, root, new Vector3(side * .04f, .9f, .088f), new Vector3(.009f, .019f, .004f), dark);
                WorldArt.Shape("Eye glint", PrimitiveType.Sphere, root, new Vector3(side * .04f - .004f, .906f, .091f), Vector3.one * .006f, sclera);
                var brow = WorldArt.Shape("Brow", PrimitiveType.Cube, root, new Vector3(side * .041f, .928f, .076f), new Vector3(.054f, .009f, .007f), dark);
                // Brows tilt 12 degrees in opposite directions on each side.
                brow.transform.localRotation = Quaternion.Euler(0, 0, side * 12);
            }
            Spike(root, new Vector3(0, .875f, .078f), new Vector3(0, .859f, .099f), .015f, skin); // nose
            WorldArt.Shape("Mouth", PrimitiveType.Sphere, root, new Vector3(0, .828f, .063f), new Vector3(.055f, .009f, .01f), WorldArt.Mat(WorldArt.Hex("925e60")));
        }

        static void Claws(Transform root, int side, Material glove, Material blade)
        {
            // Three thin cones per hand, 0.025 apart in z, each running from hand height .42 down
            // to .28 and 0.075 forward.
            for (int i = 0; i < 3; i++)
                Spike(root, new Vector3(side * .24f, .42f, .025f + i * .025f), new Vector3(side * .245f, .28f, .1f + i * .025f), .008f, blade);
        }

        static void Staff(Transform root, Material wood, Material moon)
        {
            var s = WorldArt.Shape("Moon staff", PrimitiveType.Capsule, root, new Vector3(.3f, .5f, .08f), new Vector3(.025f, .45f, .025f), wood);
            // The ring is turned 90 degrees about x and sits at the staff's top, around the
            // crystal.
            WorldArt.Ring(root, new Vector3(.3f, .995f, .08f), .105f, .017f, moon, 32).transform.localRotation = Quaternion.Euler(90, 0, 0);
            WorldArt.Crystal(root, new Vector3(.3f, .99f, .08f), .11f, moon);
        }

        static void Ear(Transform parent, int side, Material outer, Material inner)
        {
            var origin = new Vector3(side * .083f, .97f, -.015f);
            // The outer ear is a cone leaning 0.055 outward as it rises 0.19.
            Spike(parent, origin, origin + new Vector3(side * .055f, .19f, 0), .061f, outer);
            var ear = new GameObject("Wolf ear interior", typeof(MeshFilter), typeof(MeshRenderer));
            ear.transform.SetParent(parent, false);
            ear.transform.localPosition = origin;
            Mesh mesh = new Mesh
            {
                vertices = new[] { new Vector3(-.033f, .01f, .033f), new Vector3(.033f, .01f, .033f),
                    new Vector3(side * .045f, .147f, .016f) },
                triangles = new[] { 0, 1, 2, 2, 1, 0 }
            };
            mesh.RecalculateNormals();
            ear.GetComponent<MeshFilter>().sharedMesh = mesh;
            ear.GetComponent<MeshRenderer>().sharedMaterial = inner;
        }

        // fur/hair sculpt: a true tapered cone (radius-zero apex) on the tip/tip direction
        public static void Spike(Transform parent, Vector3 start, Vector3 end, float radius, Material material)
        {
            var go = new GameObject("Fur / hair sculpt", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false); go.transform.localPosition = start;
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, end - start);
            float length = (end - start).magnitude;
            Vector3[] verts = new Vector3[18]; int[] tris = new int[18];
            for (int i = 0; i < 6; i++)
            {
                float u = i * Mathf.PI / 3, mid = (i + 1) * Mathf.PI / 3;
                verts[i * 3] = new Vector3(Mathf.Cos(u) * radius, 0, Mathf.Sin(u) * radius);
                verts[i * 3 + 1] = Vector3.up * length;
                verts[i * 3 + 2] = new Vector3(Mathf.Cos(mid) * radius, 0, Mathf.Sin(mid) * radius);
                tris[i * 3] = i * 3; tris[i * 3 + 1] = i * 3 + 1; tris[i * 3 + 2] = i * 3 + 2;
            }
            var mesh = new Mesh { vertices = verts, triangles = tris }; mesh.RecalculateNormals();
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<Renderer>().sharedMaterial = material;
        }
    }
}
