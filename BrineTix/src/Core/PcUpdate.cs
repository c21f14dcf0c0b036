/*
 * Serializable records describe a PC update: PcLatest points at a manifest, PcManifest lists files
 * with sizes, SHA-256 hashes and chunk lists, and PcPlan, PcJournal, PcResult and PcHashCache
 * carry the plan, its progress, the outcome and cached local hashes. PcDiff gathers the comparison
 * between a manifest and local files into files to write, deletes, downloads and byte totals.
 * PcChunker builds the chunk lists by content-defined cutting, so an edit in one region of a file
 * changes only the chunks around it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrineTix.Core
{
    #pragma warning disable CS0649 // поля заполняются разборщиком JSON
    [Serializable] public sealed class PcChunk { public long size; public string sha256 = ""; }
    [Serializable] public sealed class PcFileEntry { public string path = "", sha256 = ""; public long size; public PcChunk[] chunks = new PcChunk[0]; }
    [Serializable] public sealed class PcManifest { public int schema = 1; public string version = "", channel = ""; public PcFileEntry[] files = new PcFileEntry[0]; public long totalSize; }
    #pragma warning restore CS0649
    [Serializable] public sealed class PcLatest
    {
        public int schema = 1, build, apiVersion;
        public string channel = "", version = "", rulesKey = "", mapVersion = "", manifest = "", manifestSha256 = "",
            filesPrefix = "pc/files/", chunksPrefix = "pc/chunks/", installerUrl = "", downloadPage = "", publishedAt = "";
        public long manifestSize, totalSize;
    }
    [Serializable] public sealed class PcBuildInfo
    {
        public int build, apiVersion; public bool development; public string version = "", contentVersion = "", rulesKey = "", mapVersion = "", builtAt = "";
    }
    [Serializable] public sealed class PcPlanEntry { public string path = "", sha256 = ""; public long size; public bool hadOriginal; }
    [Serializable] public sealed class PcPlan
    {
        public int schema = 1, waitPid; public string version = "", fromVersion = "", exe = "Slamkeep.exe";
        public string[] args = new string[0];
        public PcPlanEntry[] files = new PcPlanEntry[0], deletes = new PcPlanEntry[0];
        public PcFileEntry[] manifest = new PcFileEntry[0];
    }
    [Serializable] public sealed class PcJournal
    {
        public int schema = 1; public string state = "", version = "", fromVersion = "";
        public PcPlanEntry[] files = new PcPlanEntry[0], deletes = new PcPlanEntry[0];
    }
    [Serializable] public sealed class PcResult
    {
        public bool ok, rolledBack; public string version = "", fromVersion = "", error = "", at = "";
    }
    [Serializable] public sealed class PcHashEntry { public string path = "", sha256 = ""; public long size, ticks; }
    [Serializable] public sealed class PcHashCache { public int schema = 1; public PcHashEntry[] files = new PcHashEntry[0]; }

    public struct PcLocalFile
    {
        public long size; public string sha256;
        public PcLocalFile(long size, string sha256) { this.size = size; this.sha256 = sha256; }
    }

    public sealed class PcDiff
    {
        public readonly List<PcPlanEntry> Files = new List<PcPlanEntry>(), Deletes = new List<PcPlanEntry>();
        public readonly Dictionary<string, long> Downloads = new Dictionary<string, long>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> LocalSources = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, PcAssembly> Assembled = new Dictionary<string, PcAssembly>(StringComparer.Ordinal);
        public readonly Dictionary<string, long> ChunkDownloads = new Dictionary<string, long>(StringComparer.Ordinal);
        public long DownloadBytes, TotalBytes, ChangedBytes, ReusedChunkBytes;
        public int Unchanged;
        /// <summary>
        /// Only Files and Deletes decide emptiness; the download maps and byte counters are not
        /// consulted.
        /// </summary>
        public bool Empty => Files.Count == 0 && Deletes.Count == 0;
    }
    public sealed class PcPiece { public string local, sha256 = ""; public long size, offset; }
    public sealed class PcAssembly { public long size; public string path = "", sha256 = ""; public readonly List<PcPiece> Pieces = new List<PcPiece>(); }
    public static class PcChunker
    {
        public const long MinFileSize = 16L * 1024 * 1024;
        /// <summary>
        /// Cut uses 1 &lt;&lt; bits as the average chunk size: 16 bits gives 64 KiB for files up to
        /// 512 MiB, and 20 bits gives 1 MiB above that.
        /// </summary>
        public static int AverageBits(long fileSize) => fileSize > 512L * 1024 * 1024 ? 20 : 16;

        /// <summary>
        /// The table is built from a fixed seed, so every run gets the same table and therefore the
        /// same chunk boundaries and hashes for the same bytes.
        /// </summary>
        static readonly ulong[] Gear = MakeGear();
        static ulong[] MakeGear()
        {
            var gear = new ulong[256];
            ulong state = 0x5EED20261103UL;
            for (var i = 0; i < gear.Length; i++)
            {
                state += 0x9E3779B97F4A7C15UL;
                var z = state;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                gear[i] = z ^ (z >> 31);
            }
            return gear;
        }

        public static List<PcChunk> Cut(Stream stream, int bits)
        {
            // Bounds around the average: with bits 16, chunks are at least 16 KiB unless the
            // stream ends, and a cut is forced at 256 KiB.
            var average = 1L << bits; var min = average / 4; var max = average * 4;
            // Tests the top bits of the rolling state. Each byte shifts the state left by one, so
            // these bits depend on the recent bytes, and a boundary falls where they are all zero.
            var mask = ((1UL << bits) - 1UL) << (64 - bits);
            var chunks = new List<PcChunk>(); var buffer = new byte[1 << 20];
            var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length = 0; ulong state = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Start of the bytes in this buffer not yet fed to the hash; a chunk can span
                // several reads.
                int segment = 0;
                for (var i = 0; i < read; i++)
                {
                    state = (state << 1) + Gear[buffer[i]];
                    length++;
                    if ((length >= min && (state & mask) == 0) || length >= max)
                    {
                        hash.AppendData(buffer, segment, i + 1 - segment);
                        segment = i + 1;
                        chunks.Add(new PcChunk { sha256 = Hex(hash.GetHashAndReset()), size = length });
                        // Resetting the state makes the next boundary depend only on bytes after
                        // this cut.
                        length = 0; state = 0;
                    }
                }
                // The tail after the last cut stays in the running hash and continues into the
                // next read.
                if (segment < read) hash.AppendData(buffer, segment, read - segment);
            }
            // Emits the final partial chunk; an empty stream yields an empty list.
            if (length > 0) chunks.Add(new PcChunk { sha256 = Hex(hash.GetHashAndReset()), size = length });
            hash.Dispose();
            return chunks;
        }

        static string Hex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            // Two lowercase hex digits per byte.
            foreach (var value in bytes) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }
    }
}
