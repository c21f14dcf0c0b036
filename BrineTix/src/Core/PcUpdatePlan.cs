using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BrineTix.Core
{
    /// <summary>
    /// The PC in-place updater's rules, kept free of UnityEngine and of file IO.
    /// Everything here is a pure function of its inputs.
    ///
    /// Files are swapped one at a time with the original kept as a backup, and the journal
    /// records each step, so a rollback can restore, remove or keep every file in reverse order.
    /// </summary>
    public static class PcUpdatePlan
    {
        /// <summary>The hidden folder that holds the staged release, the backups and the journal.</summary>
        public const string StagingFolder = ".slamkeep-update";
        /// <summary>The provenance file written next to the executable.</summary>
        public const string BuildInfoFile = "slamkeep-build.json";
        /// <summary>The updater. It must never replace itself: it is open while it works.</summary>
        public const string UpdaterFile = "Slamkeep.Updater.exe";
        /// <summary>The game executable the updater relaunches after a successful swap.</summary>
        public const string GameExe = "Slamkeep.exe";
        /// <summary>The prefix of the small files, which move as a whole.</summary>
        public const string FilesPrefix = "pc/files/";
        /// <summary>The prefix of the chunks a changed large file was cut into.</summary>
        public const string ChunksPrefix = "pc/chunks/";

        /// <summary>The public pointer a PC build reads before downloading anything.</summary>
        public static string LatestPath(string channel)
        {
            // Example: channel "beta" gives "pc/beta/latest.json". The channel is joined as given,
            // so only a value that passes ValidChannel stays a single segment.
            return "pc/" + channel + "/latest.json";
        }

        /// <summary>The manifest of one version.</summary>
        public static string ManifestPath(string version)
        {
            return "pc/versions/" + version + "/manifest.json";
        }

        /// <summary>
        /// Whether value is a SHA-256 spelled as 64 lower case hexadecimal digits. The manifest's
        /// digests are written that way and the updater compares them by ordinal string equality,
        /// so an upper case or shortened digest must not pass for one.
        /// </summary>
        public static bool IsSha(string value)
        {
            // 64 digits are the 32 bytes of a SHA-256 at two hex digits each. A null or short
            // value fails here before any character is read.
            if (value == null || value.Length != 64)
            {
                return false;
            }
            foreach (var c in value)
            {
                // Upper case A-F is rejected on purpose, because an ordinal comparison would treat
                // "AB" and "ab" as different digests.
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Lower case letters, digits and hyphens, at most 32 of them.</summary>
        public static bool ValidChannel(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 32)
            {
                return false;
            }
            foreach (var c in value)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A version made of ASCII letters, digits, dots, hyphens and underscores, and never "." or "..".
        /// </summary>
        public static bool ValidVersion(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 64)
            {
                return false;
            }
            foreach (var c in value)
            {
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so c < 128 keeps
                // them out. && binds tighter than ||, so the ASCII limit applies only to that
                // first test.
                if (!(char.IsLetterOrDigit(c) && c < 128 || c == '.' || c == '-' || c == '_'))
                {
                    return false;
                }
            }
            // "." and ".." pass the character check but would point ManifestPath at the versions
            // folder itself or its parent.
            return value != "." && value != "..";
        }

        /// <summary>
        /// A manifest path turned into the one spelling the plan keys on: forward slashes, no empty,
        /// "." or ".." segment, no drive colon, no reserved device name, no trailing dot or space,
        /// nothing a file name may not hold, and not longer than 400 characters. Returns null
        /// for anything that would land outside the folder the launcher points at. A check that only
        /// looked for ".." would take "c:/victim" or "CON" straight through.
        /// </summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            // Backslashes are turned into forward slashes first, so both separators are split
            // alike. A network path "\\host" becomes "//host" and fails the next check.
            var value = path.Replace('\\', '/');
            // A leading slash would make the path rooted instead of relative to the installation
            // folder.
            if (value.StartsWith("/", StringComparison.Ordinal) || value.Length > 400)
            {
                return null;
            }
            foreach (var part in value.Split('/'))
            {
                // An empty part catches "a//b" and a trailing slash. Windows drops a trailing dot
                // or space, so "a." and "a " would open "a" under a second spelling.
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal))
                {
                    return null;
                }
                foreach (var c in part)
                {
                    // A colon inside a segment makes it a drive or an alternate data stream.
                    if (c < 32 || @"<>:""|?*".IndexOf(c) >= 0)
                    {
                        return null;
                    }
                }
                // Only the text before the first dot counts, so "con.txt" and "Com1.log" are
                // rejected just like "CON". COM and LPT are refused only with a single digit after
                // them, as in "COM0" to "LPT9".
                var stem = part.Split('.')[0].ToUpperInvariant();
                if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
                    || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] >= '0' && stem[3] <= '9'))
                {
                    return null;
                }
            }
            return value;
        }

        /// <summary>
        /// Whether a relative path is the updater's own staging, a folder that is never shipped,
        /// or the uninstaller - never a file of the release itself, so neither the swap nor the
        /// cleanup may touch it. Compared ignoring case throughout.
        /// </summary>
        public static bool Protected(string relative)
        {
            // A null or empty path counts as protected, so it is never swapped or deleted.
            if (string.IsNullOrEmpty(relative))
            {
                return true;
            }
            var value = relative.Replace('\\', '/');
            // Only the first segment decides staging and never-shipped folders, so everything
            // beneath them is covered.
            var top = value.Split('/')[0];
            if (top.Equals(StagingFolder, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (top.EndsWith("_DoNotShip", StringComparison.OrdinalIgnoreCase)
                || top.EndsWith("_ButDontShipItWithYourGame", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // unins000.exe / unins000.dat / unins000.msg are the installer's own and must never be
            // staged as a file of this release. Only the root.
            if (value.IndexOf('/') < 0)
            {
                var lower = value.ToLowerInvariant();
                if (lower.StartsWith("unins", StringComparison.Ordinal) && (lower.EndsWith(".exe", StringComparison.Ordinal) || lower.EndsWith(".dat", StringComparison.Ordinal) || lower.EndsWith(".msg", StringComparison.Ordinal)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every reason a manifest may not be used, or none. Nothing here moves a file.
        /// </summary>
        public static List<string> Validate(PcManifest manifest)
        {
            var problems = new List<string>();
            // Nothing else can be checked without entries, so this is the only problem reported.
            if (manifest == null || manifest.files == null || manifest.files.Length == 0)
            {
                problems.Add("no files");
                return problems;
            }
            if (!ValidVersion(manifest.version))
            {
                problems.Add("bad version '" + manifest.version + "'");
            }
            // Ignoring case because the Windows file system does: "A.dll" and "a.dll" name one
            // file and count as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var file in manifest.files)
            {
                if (file == null)
                {
                    problems.Add("empty entry");
                    continue;
                }
                // Stored exactly as written. A spelling that Normalize rewrites would stage under
                // a name nothing later looks for.
                var path = Normalize(file.path);
                if (path == null)
                {
                    problems.Add("unsafe path '" + file.path + "'");
                    continue;
                }
                // Reported, but the entry still goes through the remaining checks, so one call
                // lists every problem.
                if (path != file.path)
                {
                    problems.Add("path not normalized '" + file.path + "'");
                }
                if (Protected(path))
                {
                    problems.Add("protected path '" + path + "'");
                }
                if (!seen.Add(path))
                {
                    problems.Add("duplicate path '" + path + "'");
                }
                if (!IsSha(file.sha256))
                {
                    problems.Add("bad sha256 for '" + path + "'");
                }
                if (file.size < 0)
                {
                    problems.Add("negative size for '" + path + "'");
                }
                // Chunks are optional. When present, each needs a lower case digest and a positive
                // size, and the sizes must add up to the file: chunks of 4 and 6 bytes fit a
                // 10-byte file only.
                if (file.chunks != null && file.chunks.Length > 0)
                {
                    long sum = 0;
                    var chunkProblem = false;
                    foreach (var chunk in file.chunks)
                    {
                        if (chunk == null || !IsSha(chunk.sha256) || chunk.size <= 0)
                        {
                            chunkProblem = true;
                            continue;
                        }
                        sum += chunk.size;
                    }
                    if (chunkProblem || sum != file.size)
                    {
                        problems.Add("bad chunks for '" + path + "'");
                    }
                }
                // A negative size is already reported above and adds nothing to the total.
                total += Math.Max(0L, file.size);
                // A path cannot be both a file and the folder of another. Collected as their own
                // set so no sort order is assumed.
                var cut = path.LastIndexOf('/');
                while (cut > 0)
                {
                    folders.Add(path.Substring(0, cut));
                    cut = path.LastIndexOf('/', cut - 1);
                }
            }
            foreach (var file in manifest.files)
            {
                // Compared as written. A path that differs from its normalized form has already
                // been reported.
                if (file != null && file.path != null && folders.Contains(file.path))
                {
                    problems.Add("file and folder share the name '" + file.path + "'");
                }
            }
            if (!seen.Contains(GameExe))
            {
                problems.Add("no " + GameExe);
            }
            if (!seen.Contains(UpdaterFile))
            {
                problems.Add("no " + UpdaterFile);
            }
            // A zero total is accepted; only a wrong one is an error.
            if (manifest.totalSize != 0 && manifest.totalSize != total)
            {
                problems.Add("totalSize " + manifest.totalSize + " != sum " + total);
            }
            return problems;
        }

        /// <summary>
        /// Whether the public release may be used at all, on its own and with the server's current
        /// api, rules and map. <paramref name="own"/> is null when this build carries no provenance.
        /// A release that is this build, or an older build of it, is up to date when nothing is
        /// required and not ready when the server requires an update.
        /// </summary>
        public static PcUpdateDecision Decide(PcLatest latest, PcBuildInfo own, bool serverRequires, int serverApi, string serverRulesKey, string serverMap)
        {
            // Every field the download relies on must be present and well formed before anything
            // is compared.
            if (latest == null || latest.schema != 1 || !ValidVersion(latest.version)
                || string.IsNullOrEmpty(latest.manifest) || !IsSha(latest.manifestSha256) || latest.manifestSize <= 0)
            {
                return PcUpdateDecision.Invalid;
            }
            // The version match is ordinal and exact. The build comparison needs both build
            // numbers above zero, so a missing build never counts as older.
            var current = own != null && latest.version == own.version;
            var older = own != null && own.build > 0 && latest.build > 0 && latest.build < own.build;
            if (current || older)
            {
                // The server wants an update but the published release is no newer, so it cannot
                // satisfy the requirement yet.
                return serverRequires ? PcUpdateDecision.NotReady : PcUpdateDecision.UpToDate;
            }
            if (serverRequires)
            {
                // Each comparison applies only when both sides give a value. A zero api or an
                // empty key or map means unknown and never blocks.
                if (serverApi > 0 && latest.apiVersion > 0 && latest.apiVersion != serverApi)
                {
                    return PcUpdateDecision.NotReady;
                }
                if (!string.IsNullOrEmpty(serverRulesKey) && !string.IsNullOrEmpty(latest.rulesKey)
                    && latest.rulesKey != serverRulesKey)
                {
                    return PcUpdateDecision.NotReady;
                }
                if (!string.IsNullOrEmpty(serverMap) && !string.IsNullOrEmpty(latest.mapVersion)
                    && latest.mapVersion != serverMap)
                {
                    return PcUpdateDecision.NotReady;
                }
                return PcUpdateDecision.Required;
            }
            // Nothing required: a release the server does not speak is not offered.
            if (serverApi > 0 && latest.apiVersion > 0 && latest.apiVersion != serverApi)
            {
                // UpToDate instead of Optional, so the player is not offered a release that could
                // not play on this server.
                return PcUpdateDecision.UpToDate;
            }
            if (!string.IsNullOrEmpty(serverRulesKey) && !string.IsNullOrEmpty(latest.rulesKey)
                && latest.rulesKey != serverRulesKey)
            {
                return PcUpdateDecision.UpToDate;
            }
            if (!string.IsNullOrEmpty(serverMap) && !string.IsNullOrEmpty(latest.mapVersion)
                && latest.mapVersion != serverMap)
            {
                return PcUpdateDecision.UpToDate;
            }
            return PcUpdateDecision.Optional;
        }

        /// <summary>
        /// What it takes to turn the local files into the target release: the files to replace, the
        /// contents to download or copy from a local file that already holds them, and the files
        /// to delete. Protected paths are never part of it.
        /// </summary>
        public static PcDiff Diff(PcManifest target, IDictionary<string, PcLocalFile> local)
        {
            var diff = new PcDiff();
            // Local files are keyed by their normalized path, ignoring case. spelling keeps the
            // disk spelling for deletes and copy sources. A local path that Normalize rejects, or
            // a protected one, is never deleted.
            var present = new Dictionary<string, PcLocalFile>(StringComparer.OrdinalIgnoreCase);
            var spelling = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (local != null)
            {
                foreach (var pair in local)
                {
                    var path = Normalize(pair.Key);
                    if (path != null && !Protected(path))
                    {
                        present[path] = pair.Value;
                        spelling[path] = pair.Key.Replace('\\', '/');
                    }
                }
            }
            // The first local file holding each content, so a content that already exists is copied.
            var byContent = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in present)
            {
                if (IsSha(pair.Value.sha256) && !byContent.ContainsKey(pair.Value.sha256))
                {
                    byContent[pair.Value.sha256] = spelling[pair.Key];
                }
            }
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Expects a manifest that passed Validate: a null entry here would throw.
            foreach (var file in target.files)
            {
                wanted.Add(file.path);
                diff.TotalBytes += file.size;
                var had = present.TryGetValue(file.path, out var existing);
                // A file is unchanged only when both size and digest match. Either one differing
                // replaces it.
                if (had && existing.size == file.size && existing.sha256 == file.sha256)
                {
                    diff.Unchanged++;
                    continue;
                }
                diff.Files.Add(new PcPlanEntry
                {
                    path = file.path,
                    sha256 = file.sha256,
                    size = file.size,
                    hadOriginal = had
                });
                diff.ChangedBytes += file.size;
                // Each content is fetched or copied once, even when several target files share it:
                // two files with one digest give one Downloads entry.
                if (!diff.Downloads.ContainsKey(file.sha256) && !diff.LocalSources.ContainsKey(file.sha256))
                {
                    if (byContent.TryGetValue(file.sha256, out var source))
                    {
                        diff.LocalSources[file.sha256] = source;
                    }
                    else
                    {
                        diff.Downloads[file.sha256] = file.size;
                        diff.DownloadBytes += file.size;
                    }
                }
            }
            var deletes = new List<string>();
            foreach (var pair in present)
            {
                if (!wanted.Contains(pair.Key))
                {
                    deletes.Add(spelling[pair.Key]);
                }
            }
            // Sorted so the delete order does not depend on dictionary order.
            deletes.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var path in deletes)
            {
                diff.Deletes.Add(new PcPlanEntry
                {
                    path = path,
                    size = present[path].size,
                    sha256 = present[path].sha256 ?? "",
                    hadOriginal = true
                });
            }
            return diff;
        }

        /// <summary>
        /// Replaces the whole-file download of every chunked target file with an assembly of its
        /// chunks, taking each chunk from an intact installed file where one holds it and downloading
        /// only the rest.
        /// </summary>
        public static void UseChunks(PcDiff diff, PcManifest target, PcManifest installed, IDictionary<string, PcLocalFile> local)
        {
            if (diff == null || target?.files == null)
            {
                return;
            }
            var present = new Dictionary<string, PcLocalFile>(StringComparer.OrdinalIgnoreCase);
            if (local != null)
            {
                foreach (var pair in local)
                {
                    var path = Normalize(pair.Key);
                    if (path != null)
                    {
                        present[path] = pair.Value;
                    }
                }
            }
            // Every chunk of an installed file that is still intact on disk, with where it sits.
            var known = new Dictionary<string, PcPiece>(StringComparer.Ordinal);
            // Only installed files whose disk copy still matches the installed manifest in size
            // and digest are used, so the offsets computed below describe the bytes actually on
            // disk.
            foreach (var file in installed?.files ?? new PcFileEntry[0])
            {
                if (file?.chunks == null || file.chunks.Length == 0 || Normalize(file.path) == null
                    || !present.TryGetValue(file.path, out var existing)
                    || existing.size != file.size || existing.sha256 != file.sha256)
                {
                    continue;
                }
                long offset = 0;
                // Offsets are the running sum of chunk sizes: chunks of 4 and 6 bytes sit at
                // offsets 0 and 4. A null chunk adds nothing.
                foreach (var chunk in file.chunks)
                {
                    if (chunk != null && IsSha(chunk.sha256) && !known.ContainsKey(chunk.sha256))
                    {
                        known[chunk.sha256] = new PcPiece { sha256 = chunk.sha256, size = chunk.size, local = file.path, offset = offset };
                    }
                    offset += chunk != null ? chunk.size : 0L;
                }
            }
            foreach (var file in target.files)
            {
                // Only files still queued as a whole download qualify. Contents copied from a
                // local file are left alone, and a content shared by two files is assembled once.
                if (file.chunks == null || file.chunks.Length == 0
                    || !diff.Downloads.ContainsKey(file.sha256) || diff.Assembled.ContainsKey(file.sha256))
                {
                    continue;
                }
                var assembly = new PcAssembly { path = file.path, sha256 = file.sha256, size = file.size };
                foreach (var chunk in file.chunks)
                {
                    if (known.TryGetValue(chunk.sha256, out var source))
                    {
                        assembly.Pieces.Add(new PcPiece { sha256 = chunk.sha256, size = chunk.size, local = source.local, offset = source.offset });
                        diff.ReusedChunkBytes += chunk.size;
                    }
                    else
                    {
                        assembly.Pieces.Add(new PcPiece { sha256 = chunk.sha256, size = chunk.size });
                    }
                }
                // The whole-file bytes come off before the missing chunks go on. A 10-byte file
                // with 4 bytes reused and 6 to fetch lowers DownloadBytes by 4 and raises
                // ReusedChunkBytes by 4.
                diff.Downloads.Remove(file.sha256);
                diff.DownloadBytes -= file.size;
                diff.Assembled[file.sha256] = assembly;
                foreach (var part in assembly.Pieces)
                {
                    AddChunkDownload(diff, part);
                }
            }
        }

        private static void AddChunkDownload(PcDiff diff, PcPiece piece)
        {
            // A chunk is queued once across all assemblies, so a chunk shared by two files is
            // counted once in DownloadBytes.
            if (piece.local == null && !diff.ChunkDownloads.ContainsKey(piece.sha256))
            {
                diff.ChunkDownloads[piece.sha256] = piece.size;
                diff.DownloadBytes += piece.size;
            }
        }

        /// <summary>Makes every piece of one assembled file come from the download instead of a local file.</summary>
        public static void DownloadAllPieces(PcDiff diff, string sha256)
        {
            if (diff == null || !diff.Assembled.TryGetValue(sha256, out var assembly))
            {
                return;
            }
            foreach (var piece in assembly.Pieces)
            {
                if (piece.local != null)
                {
                    // Reverses the reuse accounting. AddChunkDownload then adds the bytes only if
                    // no other assembly already queued that chunk.
                    diff.ReusedChunkBytes -= piece.size;
                    piece.local = null;
                    piece.offset = 0;
                    AddChunkDownload(diff, piece);
                }
            }
        }

        /// <summary>The order the swap takes: the deletes first, then the files.</summary>
        public static List<PcPlanEntry> SwapOrder(PcJournal journal)
        {
            // Deletes come first, so a local file is gone before a new file may need its name as a
            // folder.
            var order = new List<PcPlanEntry>();
            if (journal?.deletes != null)
            {
                order.AddRange(journal.deletes);
            }
            if (journal?.files != null)
            {
                order.AddRange(journal.files);
            }
            return order;
        }

        /// <summary>
        /// The swap undone, last step first: a file with a backup is restored, a file that did not
        /// exist before is removed, and anything else is kept.
        /// </summary>
        public static List<KeyValuePair<PcPlanEntry, PcRollbackAction>> Rollback(PcJournal journal, Func<string, bool> backupExists, Func<string, bool> targetExists)
        {
            var steps = new List<KeyValuePair<PcPlanEntry, PcRollbackAction>>();
            if (journal == null)
            {
                return steps;
            }
            var order = SwapOrder(journal);
            // Walked backwards, so files are undone before deletes, the reverse of SwapOrder.
            for (var i = order.Count - 1; i >= 0; i--)
            {
                var entry = order[i];
                PcRollbackAction action;
                // A backup wins over hadOriginal. A new file is removed only if it exists.
                // Anything else, such as a step never reached, is kept.
                if (backupExists(entry.path))
                {
                    action = PcRollbackAction.Restore;
                }
                else if (!entry.hadOriginal && targetExists(entry.path))
                {
                    action = PcRollbackAction.Remove;
                }
                else
                {
                    action = PcRollbackAction.Keep;
                }
                steps.Add(new KeyValuePair<PcPlanEntry, PcRollbackAction>(entry, action));
            }
            return steps;
        }

        /// <summary>The name of the mutex that keeps two updaters off one installation folder.</summary>
        public static string MutexName(string fullPath)
        {
            // Trailing separators are trimmed and case is lowered, so "C:\Game\" and "c:\game"
            // share one mutex.
            var key = (fullPath ?? "").TrimEnd('\\', '/').ToLowerInvariant();
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                var name = new StringBuilder("Local\\SlamkeepUpdater-");
                // The first 8 bytes of the hash give 16 hex digits. The "Local\" prefix makes it a
                // named object of the current Windows session.
                for (var i = 0; i < 8; i++)
                {
                    name.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return name.ToString();
            }
        }

        /// <summary>The plan handed to the updater.</summary>
        public static PcPlan Plan(PcDiff diff, PcManifest manifest, string fromVersion, int pid, string[] args)
        {
            return new PcPlan
            {
                version = manifest.version,
                fromVersion = fromVersion ?? "",
                waitPid = pid,
                args = args ?? new string[0],
                files = diff.Files.ToArray(),
                deletes = diff.Deletes.ToArray(),
                manifest = manifest.files
            };
        }

        /// <summary>A byte count in mebibytes with one decimal.</summary>
        public static string Mib(long bytes)
        {
            // 1048576 is 1024 * 1024. 1572864 bytes reads "1.5 MiB". The invariant culture keeps
            // the decimal point a dot.
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB";
        }
    }
}
