using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BrineTix
{
    // Painted Texture Studio writes this manifest during a full rebuild. Runtime environment quads use
    // these source dimensions instead of probing Texture2D memory. Fail soft: absent name means no decision.
    public static class PaintedTextureAspects
    {
        public const string ResourcePath = "Maps/painted-texture-aspects";
        static Dictionary<string, Vector2Int> sizes;
        /// <summary>
        /// A manifest entry wins. Otherwise the texture's own size is used, with width floored at
        /// 1. A null texture counts as square. Example: an entry of 512 1024 gives 2.
        /// </summary>
        public static float HeightOverWidth(Texture texture)
        {
            if (!texture) return 1f;
            if (Sizes().TryGetValue(texture.name, out var s) && s.x > 0 && s.y > 0) return (float)s.y / s.x;
            return (float)texture.height / Mathf.Max(1, texture.width);
        }
        public static bool Has(string textureName) => Sizes().ContainsKey(textureName);
        static Dictionary<string, Vector2Int> Sizes()
        {
            // Loaded once and cached. A missing resource caches an empty map until Reset is
            // called.
            if (sizes != null) return sizes;
            var text = Resources.Load<TextAsset>(ResourcePath);
            sizes = Parse(text == null ? "" : text.text);
            return sizes;
        }
        // Right two numbers are width/height to support spaces in source texture names reliably.
        public static Dictionary<string, Vector2Int> Parse(string text)
        {
            // Ordinal comparison, so names must match exactly, including case.
            var result = new Dictionary<string, Vector2Int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return result;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Splits on single spaces. The name is every token before the last two, so "Old
                // Tree 256 512" maps to "Old Tree". A later duplicate overwrites an earlier one.
                var parts = line.Split(' ');
                if (parts.Length < 3) continue;
                int last = parts.Length;
                if (int.TryParse(parts[last - 2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) &&
                    int.TryParse(parts[last - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
                    result[string.Join(" ", parts, 0, last - 2)] = new Vector2Int(width, height);
            }
            return result;
        }
        public static void Reset() => sizes = null;
    }
}
