/*
 * Keeps the active list of maps and a SHA-256 content hash of it as Version. Configure rejects a
 * null list, null entries and duplicate ids, then sorts by id with ordinal comparison before
 * hashing, so the input order does not change Version. Each map's fields are written into a byte
 * stream in a fixed layout and hashed. Maps and Version are assigned together only at the end, so
 * a call that throws leaves the earlier values in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace BrineTix.Core
{
    public static class MapCatalog
    {
        public static MapDef[] Maps { get; private set; } = Array.Empty<MapDef>();
        public static string Version { get; private set; } = "";

        public static void Configure(MapDef[] definitions)
        {
            MapDef[] ordered = definitions switch
            {
                null => throw new ArgumentException("Некорректный каталог карт"),
                var maps when maps.Any(map => map == null) => throw new ArgumentException("Некорректный каталог карт"),
                var maps => maps.OrderBy(m => m.id, StringComparer.Ordinal).ToArray()
            };

            if (ordered.GroupBy(m => m.id, StringComparer.Ordinal).Any(g => g.Count() > 1))
                throw new ArgumentException("Повторяющиеся ID карт");

            using MemoryStream stream = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // The leading constant and the map count start the stream. Changing anything
                // written in this block changes every Version.
                w.Write(3); w.Write(ordered.Length);
                foreach (MapDef map in ordered)
                {
                    // BinaryWriter prefixes each string with its length, so different ids and
                    // names cannot run together into the same bytes.
                    w.Write(map.id); w.Write(map.name); w.Write(map.width); w.Write(map.height);
                    foreach (Vec[] points in new[] { map.path, map.slots })
                    {
                        w.Write(points.Length);
                        foreach (Vec p in points) { w.Write(p.x); w.Write(p.z); }
                    }
                    w.Write(map.freePlacement);
                    // Препятствия входят в версию: одна и та же карта с разной
                    // геометрией не должна проходить проверку одной и той же подписью.
                    Vec[] obstacles = map.obstacles ?? Array.Empty<Vec>();
                    w.Write(obstacles.Length);
                    foreach (Vec o in obstacles) { w.Write(o.x); w.Write(o.z); }
                }
            }
            using SHA256 sha = SHA256.Create();
            // The 32-byte hash becomes 64 lowercase hex characters.
            Version = BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "").ToLowerInvariant(); Maps = ordered;
        }
    }
}
