using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrineTix.Core;

/// <summary>One file chunk as it travels in the manifest sidecar.</summary>
[Serializable]
public sealed class PcChunk
{
    public long size;
    public string sha256 = "";
}

/// <summary>
/// Content-defined chunking. Boundaries come from a gear hash over the bytes, so an edit in the middle of a file only
/// changes its own chunk plus a few neighbours, instead of shifting every boundary after it like fixed-size splits do.
/// </summary>
public static class PcChunker
{
    /// <summary>
    /// Built from a fixed seed, so every run and machine gets the same table. The same bytes then
    /// cut at the same boundaries the manifest was built with.
    /// </summary>
    private static readonly ulong[] Gear = MakeGear();

    /// <summary>Average boundaries: 64 KB up to 512 MiB of file, 1 MiB above it.</summary>
    public static int AverageBits(long fileLength) => fileLength <= 512L * 1024 * 1024 ? 16 : 20;

    private static ulong[] MakeGear()
    {
        var gear = new ulong[256];
        ulong state = 0x5EED20261103UL;
        for (var i = 0; i < gear.Length; i++)
        {
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            gear[i] = z ^ (z >> 31);
        }
        return gear;
    }

    public static List<PcChunk> Cut(Stream stream, int bits)
    {
        // For bits 16: average 65536, minimum 16384, maximum 262144 bytes.
        var average = 1L << bits;
        var minimum = average / 4;
        var maximum = average * 4;
        // Tests the top bits, where the left-shifting hash carries the most recent bytes. A cut
        // fires about once every 2^bits bytes past the minimum.
        var mask = ((1UL << bits) - 1UL) << (64 - bits);
        var chunks = new List<PcChunk>();
        var buffer = new byte[1024 * 1024];
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = 0;
        ulong gear = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            var start = 0;
            for (var i = 0; i < read; i++)
            {
                // The hash restarts at every cut, so a boundary depends only on the bytes since
                // the previous one.
                gear = (gear << 1) + Gear[buffer[i]];
                length++;
                if ((length >= minimum && (gear & mask) == 0) || length >= maximum)
                {
                    hash.AppendData(buffer, start, i + 1 - start);
                    start = i + 1;
                    chunks.Add(new PcChunk { sha256 = Hex(hash.GetHashAndReset()), size = length });
                    length = 0;
                    gear = 0;
                }
            }
            // A chunk may span several reads; the unhashed tail is carried into the next read.
            if (start < read) hash.AppendData(buffer, start, read - start);
        }
        // The tail becomes a last, shorter chunk. An empty stream yields no chunks.
        if (length > 0) chunks.Add(new PcChunk { sha256 = Hex(hash.GetHashAndReset()), size = length });
        hash.Dispose();
        return chunks;
    }

    private static string Hex(byte[] bytes)
    {
        var text = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return text.ToString();
    }
}
