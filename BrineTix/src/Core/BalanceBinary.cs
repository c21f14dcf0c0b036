/*
 * Turns a balance document into a versioned binary blob with a trailing SHA-256 digest, and turns
 * such a blob back into a document. Encode validates the document, writes a magic number and the
 * format version, then walks the object graph by reflection: bools, strings, ints and floats
 * directly, enums as int32, arrays with a length prefix, and other objects as a presence flag
 * followed by each public instance field's name and value. Decode checks the size, the digest, the
 * magic number and the version, and rebuilds the graph with the same walk. It skips fields that
 * older format versions lack, rejects leftover bytes and validates the result. Copy chains Encode
 * and Decode to build a fresh object graph.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BrineTix.Core
{
    public static class BalanceBinary
    {
        /// <summary>
        /// Written first by Encode and compared by Decode before anything else is read.
        /// </summary>
        private const int Magic = 0x42475254;
        /// <summary>
        /// Stamped into every encoded blob, while Decode accepts any stored version from 7 to 12.
        /// </summary>
        private const int Version = 12;
        /// <summary>
        /// MaxBytes bounds the whole input to Decode, and MaxArray bounds each decoded array length
        /// so a corrupt count cannot force a huge allocation.
        /// </summary>
        private const int MaxBytes = 8 * 1024 * 1024, MaxArray = 10000;

        public const int FormatVersion = 12;

        /// <summary>
        /// Sorting by ordinal name gives the writer and the reader the same field order, because
        /// reflection does not promise one.
        /// </summary>
        private static FieldInfo[] Fields(Type t)
        {
            return t.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
        }

        public static byte[] Encode(BalanceDocument document)
        {
            // Validation runs before writing, so an invalid document is never encoded.
            Balance.Validate(document);
            using var body = new MemoryStream();
            using (var w = new BinaryWriter(body, Encoding.UTF8, true))
            {
                w.Write(Magic);
                w.Write(Version);
                Write(w, typeof(BalanceDocument), document);
            }
            var raw = body.ToArray();
            using var sha = SHA256.Create();
            // The 32-byte digest covers the magic, the version and the body, and it is appended at
            // the very end.
            return raw.Concat(sha.ComputeHash(raw)).ToArray();
        }

        public static BalanceDocument Decode(byte[] bytes)
        {
            // A minimum of 40 bytes is 4 for the magic, 4 for the version and 32 for the digest.
            if (bytes == null || bytes.Length < 40 || bytes.Length > MaxBytes)
            {
                throw new InvalidDataException("Неверный размер каталога баланса");
            }
            // Everything except the last 32 bytes is hashed and parsed. For a 100-byte blob that
            // is bytes 0 to 67, with the digest in 68 to 99.
            var body = bytes.Length - 32;
            using (var crypt = SHA256.Create())
            {
                byte[] calc = crypt.ComputeHash(bytes, 0, body), kept = bytes.Skip(body).ToArray();
                if (!calc.SequenceEqual(kept))
                {
                    throw new InvalidDataException("Повреждён каталог баланса (контрольная сумма)");
                }
            }
            // The stream stops at body, so the reader can never run into the digest bytes.
            using (var stream = new MemoryStream(bytes, 0, body, false))
            using (var r = new BinaryReader(stream, Encoding.UTF8))
            {
                if (r.ReadInt32() != Magic)
                {
                    throw new InvalidDataException("Неподдерживаемый формат каталога баланса");
                }
                int storedVersion = r.ReadInt32();
                if (storedVersion < 7 || storedVersion > 12)
                {
                    throw new InvalidDataException("Неподдерживаемый формат каталога баланса");
                }
                var result = (BalanceDocument)Read(r, typeof(BalanceDocument), storedVersion);
                // After a full read the position must land exactly on the digest, or there are
                // unexplained bytes.
                if (stream.Position != body)
                {
                    throw new InvalidDataException("Лишние данные каталога");
                }
                // Validation runs again so that a blob whose digest checks out still cannot yield
                // an invalid document.
                Balance.Validate(result);
                return result;
            }
        }

        private static void Write(BinaryWriter w, Type t, object value)
        {
            if (t == typeof(bool)) { w.Write((bool)value); return; }
            if (t == typeof(string)) { w.Write((string)value); return; }
            if (t == typeof(int)) { w.Write((int)value); return; }
            if (t == typeof(float)) { w.Write((float)value); return; }
            // Enums are stored as their int32 value, whatever their underlying type.
            if (t.IsEnum) { w.Write(Convert.ToInt32(value)); return; }
            if (t.IsArray)
            {
                var a = (Array)value;
                w.Write(a.Length);
                foreach (var e in a) Write(w, t.GetElementType(), e);
                return;
            }
            // A reference-type object gets a presence flag, and a null one writes only the false
            // flag.
            w.Write(value != null);
            if (value == null) return;
            foreach (var f in Fields(t))
            {
                // Each value is preceded by its field name, so Read can detect a schema mismatch
                // instead of misreading bytes.
                w.Write(f.Name);
                Write(w, f.FieldType, f.GetValue(value));
            }
        }

        private static object Read(BinaryReader r, Type t, int version)
        {
            if (t == typeof(string))
            {
                string s = r.ReadString();
                // Strings longer than 65536 characters are rejected after they are read.
                if (s.Length > 65536) throw new InvalidDataException("Слишком длинная строка");
                return s;
            }
            if (t == typeof(bool)) return r.ReadBoolean();
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(float)) return r.ReadSingle();
            if (t.IsEnum) return Enum.ToObject(t, r.ReadInt32());
            if (t.IsArray)
            {
                int n = r.ReadInt32();
                // A negative count or one above MaxArray throws before anything is allocated.
                if (n < 0 || n > MaxArray) throw new InvalidDataException("Неверная длина массива");
                var a = Array.CreateInstance(t.GetElementType(), n);
                for (int i = 0; i < n; i++) a.SetValue(Read(r, t.GetElementType(), version), i);
                return a;
            }
            if (!r.ReadBoolean()) return null;
            object value = Activator.CreateInstance(t);
            // Version 7 blobs lack this field, and the loop below skips it, so it is forced to 0
            // rather than left at the type's initial value.
            if (version == 7 && value is EnemyWaveConfig legacyEnemyWave)
            {
                legacyEnemyWave.heroHealthGrowthPercent = 0;
            }
            foreach (var f in Fields(t))
            {
                // Each skip covers a field that blobs older than the stated version never wrote.
                // The field is not read and keeps the value set by Activator.CreateInstance. For
                // example, a version 10 blob skips both relics and mercenaryRarity.
                if (version < 12 && t == typeof(RelicConfig) && f.Name == "mercenaryRarity")
                {
                    continue;
                }
                if (version < 11 && t == typeof(BalanceDocument) && f.Name == "relics")
                {
                    continue;
                }
                if (version < 10 && t == typeof(BalanceDocument) && (f.Name == "classes" || f.Name == "pairs" || f.Name == "augments" || f.Name == "augmentRules"))
                {
                    continue;
                }
                if (version < 9 && t == typeof(AbilityConfig) && f.Name == "minionRangeCells")
                {
                    continue;
                }
                if (version == 7 && t == typeof(EnemyWaveConfig) && f.Name == "heroHealthGrowthAfterWave")
                {
                    continue;
                }
                if (version == 7 && t == typeof(EnemyWaveConfig) && f.Name == "heroHealthGrowthPercent")
                {
                    continue;
                }
                if (version == 7 && t == typeof(RaceConfig) && f.Name == "lowHealthThreshold")
                {
                    continue;
                }
                string actual = r.ReadString();
                // Any other name or order difference between the stored and current schema ends
                // decoding here.
                if (actual != f.Name) throw new InvalidDataException("Несовместимая схема: " + t.Name + "." + f.Name);
                f.SetValue(value, Read(r, f.FieldType, version));
            }
            return value;
        }

        public static BalanceDocument Copy(BalanceDocument d) { return Decode(Encode(d)); }
    }
}
