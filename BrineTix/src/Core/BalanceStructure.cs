/*
 * Reduces a balance document to a lowercase hex SHA-256 of its structure rather than its tuning
 * values. A reflection walk mirrors the binary encoder's, but it drops the display text fields
 * listed in DisplayText. It also drops every int and float field except the paths in
 * IdentityNumbers, which it writes as the path plus the value converted to int. Null strings hash
 * as empty, null arrays as length -1, and bare primitives other than bool add nothing. RulesKey
 * hashes a fixed tag and constants together with the schema version and that fingerprint.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BrineTix.Core
{
    public static class BalanceStructure
    {
        /// <summary>
        /// Fields named here as Type.field are left out of the hash, so renaming or rewording them
        /// keeps the fingerprint.
        /// </summary>
        private static readonly string[] DisplayText = {
            "HeroConfig.name", "HeroConfig.role", "HeroConfig.description", "HeroConfig.ultimate",
            "RaceConfig.name", "RaceConfig.color", "RaceConfig.bonusDescription",
            "AbilityConfig.name",
            "ItemDef.name",
            "EnemyTypeConfig.name",
            "ClassConfig.name", "ClassConfig.color", "ClassConfig.bonusDescription",
            "PairConfig.name", "PairConfig.bonusDescription",
            "AugmentConfig.name", "AugmentConfig.description",
            "RelicConfig.name", "RelicConfig.description"
        };
        /// <summary>
        /// The only numeric fields that reach the hash. Every other int or float field can be
        /// retuned without changing the fingerprint.
        /// </summary>
        private static readonly string[] IdentityNumbers = { "BalanceDocument.schemaVersion", "EnemyTypeConfig.species" };

        private static FieldInfo[] Fields(Type t)
        {
            return t.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
        }

        public static string Fingerprint(BalanceDocument document)
        {
            // Null is rejected up front, before any hashing starts.
            if (document == null) throw new ArgumentNullException("document");
            using (var buffer = new MemoryStream())
            {
                using (var w = new BinaryWriter(buffer, Encoding.UTF8, true)) Write(w, typeof(BalanceDocument), document);
                using (var hash = SHA256.Create()) return Hex(hash.ComputeHash(buffer.ToArray()));
            }
        }

        public static string RulesKey(BalanceDocument document)
        {
            using (var buffer = new MemoryStream())
            {
                using (var w = new BinaryWriter(buffer, Encoding.UTF8, true))
                {
                    // Changing the tag or either constant changes every rules key, even when the
                    // documents stay the same.
                    w.Write("rules-key-1");
                    w.Write(9);
                    w.Write(12);
                    w.Write(document.schemaVersion);
                    w.Write(Fingerprint(document));
                }
                using (var hash = SHA256.Create()) return Hex(hash.ComputeHash(buffer.ToArray()));
            }
        }

        private static string Hex(byte[] hash)
        {
            // A 32-byte digest becomes 64 lowercase hex characters with the dashes removed.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        private static void Write(BinaryWriter w, Type t, object value)
        {
            if (t.IsEnum) { w.Write(Convert.ToInt32(value)); return; }
            if (t == typeof(bool)) { w.Write((bool)value); return; }
            // A null string and an empty string produce the same bytes.
            if (t == typeof(string)) { w.Write((string)value ?? ""); return; }
            if (t.IsArray)
            {
                var array = (Array)value;
                // The -1 count keeps a null array distinct from an empty one, which writes 0.
                if (array == null) { w.Write(-1); return; }
                w.Write(array.Length);
                foreach (var item in array) Write(w, t.GetElementType(), item);
                return;
            }
            // This is reached for elements of numeric arrays. For example, an int[] of {5, 6, 7}
            // contributes only its length, 3.
            if (t.IsPrimitive) return;
            w.Write(value != null);
            if (value == null) return;
            foreach (var f in Fields(t))
            {
                string path = t.Name + "." + f.Name;
                if (DisplayText.Contains(path)) continue;
                if (f.FieldType == typeof(int) || f.FieldType == typeof(float))
                {
                    if (!IdentityNumbers.Contains(path)) continue;
                    // The full Type.field path is written here, not just the field name used for
                    // other fields.
                    w.Write(path);
                    w.Write(Convert.ToInt32(f.GetValue(value)));
                    continue;
                }
                w.Write(f.Name);
                Write(w, f.FieldType, f.GetValue(value));
            }
        }
    }
}
