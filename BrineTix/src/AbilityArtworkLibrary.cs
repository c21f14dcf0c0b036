/*
 * Turns a hero id and a slot into one of the hero's three ability icons. It finds the hero in a
 * faction-by-hero table, loads that faction's atlas from Resources, and cuts the hero's row into
 * three sprites. All three are built on the first request and cached, so later calls only index
 * the cache. The cache is emptied and its sprites destroyed at subsystem registration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrineTix
{
    public static class AbilityArtworkLibrary
    {
        private const int Columns = 3;
        private const int Rows = 4;
        private const float CellInset = 0.015f;

        /// <summary>
        /// The outer index is the faction and pairs with the atlas at the same index in Atlases;
        /// the inner index is the hero's row in that atlas, counted from the top.
        /// </summary>
        private static readonly string[][] Heroes =
        {
            new[] { "bran", "mira", "aldren", "solara" },
            new[] { "lira", "taire", "elion", "aelira" },
            new[] { "morr", "vespa", "nox", "azar" },
            new[] { "fang", "runa", "gar", "skoll" }
        };

        private static readonly string[] Atlases = { "humans", "elves", "undead", "wolves" };
        private static readonly Dictionary<string, Sprite[]> Cache = new Dictionary<string, Sprite[]>();

        public static Sprite Get(string heroId, int slot)
        {
            // Slots 0 to 2 map to the three atlas columns; anything else returns null.
            if (string.IsNullOrEmpty(heroId) || slot < 0 || slot >= 3) { return null; }
            if (Cache.TryGetValue(heroId, out var cells)) { return cells[slot]; }
            for (var faction = 0; faction < Heroes.Length; faction++)
            {
                for (var hero = 0; hero < Rows; hero++)
                {
                    if (Heroes[faction][hero] != heroId) { continue; }
                    var atlas = Resources.Load<Texture2D>("AbilityArt/" + Atlases[faction]);
                    // A missing atlas is not cached, so the load is retried on the next call.
                    if (atlas == null) { return null; }
                    cells = new Sprite[3];
                    var w = atlas.width / (float)Columns;
                    var h = atlas.height / (float)Rows;
                    for (var column = 0; column < Columns; column++)
                    {
                        // Texture rects start at the bottom-left, so the row is flipped with Rows
                        // - 1 - hero, and each cell is inset 1.5% per side. For a 600x800 atlas
                        // with hero 1 in column 2: x = 403, y = 403, size 194x194.
                        var rect = new Rect((column + CellInset) * w, (Rows - 1 - hero + CellInset) * h, w * (1f - CellInset * 2f), h * (1f - CellInset * 2f));
                        cells[column] = Sprite.Create(atlas, rect, new Vector2(0.5f, 0.5f), 100f);
                        cells[column].name = heroId + "-ability-" + column;
                    }
                    Cache.Add(heroId, cells);
                    return cells[slot];
                }
            }
            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ClearCache()
        {
            foreach (var cells in Cache.Values)
            {
                foreach (var cell in cells) { if (cell != null) { Object.Destroy(cell); } }
            }
            Cache.Clear();
        }
    }
}
