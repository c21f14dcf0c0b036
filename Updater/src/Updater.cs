/*
 * Applies a staged update to the game directory under `root` and recovers an update that was cut
 * short. Apply holds a mutex named after `root`, reads the plan, waits for the game to release its
 * executable and settles any leftover journal first. It then checks the plan, verifies the staged
 * copies by SHA-256 and builds a full tree in the new directory, all before a "swapping" journal
 * is written. Swap moves displaced files into backup and new files into place, and the journal is
 * then marked "committed". Launch and Recover take the same mutex and share RecoverJournal, which
 * finishes a committed journal or rolls back through PcUpdatePlan.Rollback; all working state
 * lives in paths under the staging directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using BrineTix.Core;

/// <summary>
/// Applies a downloaded PC update: waits for the game to close, stages every file, swaps them in with a journal that
/// makes a power-loss recoverable, then restarts the game.
/// </summary>
/// <remarks>
/// A swap never overwrites a file in place: the displaced file is moved into the backup directory first, and the new
/// file is moved only on top of nothing. The journal is written before the first overwrite, so a process killed at
/// any point is rolled back on the next run.
/// </remarks>
public sealed class Updater
{
    /// <summary>
    /// Trailing separators are trimmed so the prefix tests in RemoveEmptyParents, which compare
    /// against Target paths built with Path.Combine, line up with this string.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Everything the updater writes lives here; ClearDirectory refuses any path that is not
    /// strictly inside it.
    /// </summary>
    private readonly string staging;
    /// <summary>
    /// Staged copies are named by their lowercase SHA-256 hex, so plan entries with the same hash
    /// share one file.
    /// </summary>
    private readonly string filesDir;
    /// <summary>
    /// PrepareNew fills this with a tree laid out by relative path; Swap moves files out of it into
    /// the game directory.
    /// </summary>
    private readonly string newDir;
    /// <summary>
    /// Displaced files are kept here under their relative paths, which is where RollbackJournal
    /// looks for them.
    /// </summary>
    private readonly string backupDir;
    private readonly string journalPath;
    private readonly string resultPath;
    private readonly string logPath;
    private readonly string hashesPath;

    // Test hooks: they only act when CYRITOR_UPDATER_TEST is set by the test harness.
    private readonly int failAfter = -1;
    /// <summary>
    /// pauseAfter and pauseMs stay inert unless the test variable sets them.
    /// </summary>
    private readonly int pauseMs;
    private readonly int pauseAfter = -1;
    /// <summary>
    /// Counts completed moves in the current Swap; Swap resets it to zero, and the test hooks
    /// compare against it.
    /// </summary>
    private int moves;

    public Updater(string updatePath)
    {
        root = Path.GetFullPath(updatePath).TrimEnd('\\', '/');
        staging = Path.Combine(root, ".slamkeep-update");
        filesDir = Path.Combine(staging, "files");
        newDir = Path.Combine(staging, "new");
        backupDir = Path.Combine(staging, "backup");
        journalPath = Path.Combine(staging, "journal.json");
        resultPath = Path.Combine(staging, "result.json");
        logPath = Path.Combine(staging, "updater.log");
        hashesPath = Path.Combine(staging, "hashes.json");

        // Accepted forms are "fail-after:N" and "pause-after:N:MS"; for example
        // "pause-after:2:5000" sleeps five seconds after the second move. An unset variable splits
        // into a single empty part and matches neither form.
        var test = Environment.GetEnvironmentVariable("CYRITOR_UPDATER_TEST") ?? "";
        var parts = test.Split(':');
        if (parts[0] == "fail-after" && parts.Length > 1) int.TryParse(parts[1], out failAfter);
        if (parts[0] == "pause-after" && parts.Length > 2)
        {
            int.TryParse(parts[1], out pauseAfter);
            int.TryParse(parts[2], out pauseMs);
        }
    }

    /// <summary>Applies the staged update, restarts the game on request, and returns the exit code.</summary>
    public int Apply(string planPath, bool restart)
    {
        // The name is derived from `root`, so Apply, Launch and Recover on the same directory
        // exclude one another; `using` disposes the mutex after the finally block releases it.
        using var busy = new Mutex(false, PcUpdatePlan.MutexName(root));
        // Exit codes: 3 busy, 2 unreadable plan, 4 game still running, 5 not restorable, 1 failed
        // but rolled back, 0 success.
        if (!Take(busy, 10000))
        {
            Log("another updater is running");
            return 3;
        }
        try
        {
            PcPlan plan;
            try
            {
                // Read throws on a missing file, bad JSON or a JSON null, and all of these end in
                // exit code 2.
                plan = Read(planPath, UpdaterJson.Default.PcPlan);
            }
            catch (Exception e)
            {
                Log("plan unreadable: " + e.Message);
                return 2;
            }
            Log($"apply {plan.fromVersion} -> {plan.version}: {plan.files.Length} files, {plan.deletes.Length} deletes, pid {plan.waitPid}");
            var exe = SafeExe(plan.exe);

            // Nothing on disk is touched until the game has exited and its executable can be
            // opened exclusively.
            if (!WaitForGame(plan.waitPid, Path.Combine(root, exe)))
            {
                Result(false, plan, "the game did not exit", false);
                return 4;
            }

            // A journal left by an earlier run is settled before this plan is applied; if it
            // cannot be, the directory is left alone.
            if (File.Exists(journalPath) && !RecoverJournal())
            {
                Result(false, plan, "an earlier interrupted update could not be rolled back", false);
                Program.Alert("Не удалось восстановить Cyritor после прерванного обновления. Скачайте установщик: https://downloads.example/download/\n\n" +
                    "Cyritor could not be restored after an interrupted update. Download the installer: https://downloads.example/download/");
                return 5;
            }

            try
            {
                // Check, VerifyStaged and PrepareNew all run before any journal exists, so a throw
                // here leaves nothing to roll back.
                Check(plan);
                VerifyStaged(plan);
                PrepareNew(plan);
                var journal = new PcJournal { state = "swapping", version = plan.version, fromVersion = plan.fromVersion };
                var files = new List<PcPlanEntry>();
                foreach (var f in plan.files)
                    files.Add(new PcPlanEntry { path = f.path, sha256 = f.sha256, size = f.size, hadOriginal = File.Exists(Target(f.path)) });
                var deletes = new List<PcPlanEntry>();
                // Only deletes whose target exists are journalled, and each is marked hadOriginal
                // so a rollback restores it.
                foreach (var d in plan.deletes)
                    if (File.Exists(Target(d.path)))
                        deletes.Add(new PcPlanEntry { path = d.path, sha256 = d.sha256, size = d.size, hadOriginal = true });
                journal.files = files.ToArray();
                journal.deletes = deletes.ToArray();
                // Backup is emptied before the journal is written, so whatever is in backup during
                // a rollback was displaced by this swap.
                ClearDirectory(backupDir);
                // The journal is flushed to disk before the first move, so a crash during Swap
                // always leaves a journal to roll back from.
                Write(journalPath, journal, UpdaterJson.Default.PcJournal);

                Swap(journal);
                journal.state = "committed";
                // Once "committed" is on disk, a crash from here on makes RecoverJournal finish
                // the update instead of undoing it.
                Write(journalPath, journal, UpdaterJson.Default.PcJournal);
                Log("swap committed: " + moves + " moves");

                WriteHashCache(plan.manifest);
                // Passing true also empties the staged files, since the build is now installed.
                Cleanup(true);
                Delete(journalPath);
                Result(true, plan, "", false);
                if (restart) StartGame(exe, plan.args, "-pc-updated", plan.version);
                return 0;
            }
            catch (Exception e)
            {
                Log("FAILED: " + e.Message);
                // With no journal, no move has happened yet, so the directory is counted as
                // unchanged. RollbackJournal deletes the journal only when it succeeds.
                var rolledBack = !File.Exists(journalPath) || RollbackJournal();
                // The staged files in filesDir are kept, so a retry of the same plan does not need
                // them downloaded again.
                ClearDirectory(newDir);
                Result(false, plan, e.Message, rolledBack);
                if (!rolledBack)
                {
                    Program.Alert("Не удалось обновить Cyritor и вернуть прежнюю версию. Скачайте установщик: https://downloads.example/download/\n\n" +
                        "Cyritor could not be updated or restored. Download the installer: https://downloads.example/download/");
                    return 5;
                }
                if (restart) StartGame(exe, plan.args, "-pc-update-failed", plan.version);
                return 1;
            }
        }
        finally
        {
            // This runs only after Take succeeded, so the mutex is owned here.
            busy.ReleaseMutex();
        }
    }

    /// <summary>Finishes or rolls back anything interrupted, then starts the game.</summary>
    public int Launch(string[] args)
    {
        using (var busy = new Mutex(false, PcUpdatePlan.MutexName(root)))
        {
            // A zero timeout means that if another updater holds the directory, this returns
            // without starting the game.
            if (!Take(busy, 0)) return 0;
            try { if (File.Exists(journalPath)) RecoverJournal(); }
            finally { busy.ReleaseMutex(); }
        }
        // The journal survives only when recovery failed or the journal could not be read.
        if (File.Exists(journalPath))
        {
            Program.Alert("Не удалось восстановить Cyritor после прерванного обновления. Скачайте установщик: https://downloads.example/download/\n\n" +
                "Cyritor could not be restored after an interrupted update. Download the installer: https://downloads.example/download/");
            return 5;
        }
        // StartGame strips any earlier update marker from args, and no new marker is added.
        StartGame("Slamkeep.exe", args, null, null);
        return 0;
    }

    /// <summary>Recovers an interrupted update, optionally starting the game.</summary>
    public int Recover(bool startGame, string[] args)
    {
        // Serialise with launcher startup: a second Updater must not roll back a journal the first one is applying.
        using var busy = new Mutex(false, PcUpdatePlan.MutexName(root));
        // Waits up to 30 seconds for a running updater before giving up with code 3.
        if (!Take(busy, 30000)) return 3;
        try { if (File.Exists(journalPath)) RecoverJournal(); }
        finally { busy.ReleaseMutex(); }
        if (File.Exists(journalPath))
        {
            Program.Alert("Не удалось восстановить Cyritor после прерванного обновления. Скачайте установщик: https://downloads.example/download/\n\n" +
                "Cyritor could not be restored after an interrupted update. Download the installer: https://downloads.example/download/");
            return 5;
        }
        if (startGame) StartGame("Slamkeep.exe", args, null, null);
        return 0;
    }

    /// <summary>
    /// Hashes the installed files - path, length and last write - so the next check can trust those and hash only
    /// what changed.
    /// </summary>
    public int SeedCache()
    {
        // Keys compare case-insensitively, and an unreadable cache comes back empty, so every file
        // is hashed again.
        var previous = ReadHashCache();
        var seeded = new List<PcHashEntry>();
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // Forward slashes make the key match the form used by the plans and the manifest.
            var relative = Path.GetRelativePath(root, file).Replace("\\", "/");
            if (PcUpdatePlan.Protected(relative) || PcUpdatePlan.Normalize(relative) == null) continue;
            var info = new FileInfo(file);
            var ticks = info.LastWriteTimeUtc.Ticks;
            // An entry saved on an earlier run is carried forward while the file is unchanged, so a file that is
            // already known is not read again.
            if (previous.TryGetValue(relative, out var before) && before.size == info.Length && before.ticks == ticks)
                seeded.Add(before);
            else
                seeded.Add(new PcHashEntry { path = relative, size = info.Length, ticks = ticks, sha256 = Sha(file) });
        }
        Directory.CreateDirectory(staging);
        // Only files found by this pass are written, so entries for removed files drop out of the
        // cache.
        Write(hashesPath, new PcHashCache { files = seeded.ToArray() }, UpdaterJson.Default.PcHashCache);
        Log("hash cache seeded: " + seeded.Count + " files");
        return 0;
    }

    // --- validation -------------------------------------------------------------------------------------------

    private void Check(PcPlan plan)
    {
        if (!PcUpdatePlan.ValidVersion(plan.version)) throw new InvalidDataException("bad version in the plan");
        foreach (var f in plan.files)
        {
            // A path must already be in the form Normalize returns; for example, a path that
            // Normalize would rewrite is rejected rather than corrected.
            if (PcUpdatePlan.Normalize(f.path) != f.path || PcUpdatePlan.Protected(f.path) || !PcUpdatePlan.IsSha(f.sha256) || f.size < 0)
                throw new InvalidDataException("bad plan entry " + f.path);
        }
        foreach (var d in plan.deletes)
        {
            // Deletes are checked only for their path, because their hash and size are not used to
            // find staged copies.
            if (PcUpdatePlan.Normalize(d.path) != d.path || PcUpdatePlan.Protected(d.path))
                throw new InvalidDataException("bad delete " + d.path);
        }
    }

    /// <summary>Every staged file must hash to its name - this is the whole basis for trusting the staging directory.</summary>
    private void VerifyStaged(PcPlan plan)
    {
        // Ordinal comparison matches the exact lowercase hex that Sha returns.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in plan.files)
        {
            if (!seen.Add(f.sha256)) continue; // duplicates of one source are one staged copy
            var staged = Path.Combine(filesDir, f.sha256);
            var info = new FileInfo(staged);
            if (!info.Exists) throw new FileNotFoundException("staged file missing: " + f.path);
            // The length is compared first, so a truncated file is caught without reading it
            // through.
            if (info.Length != f.size || Sha(staged) != f.sha256)
            {
                Delete(staged); // a damaged file here is what blocks every retry, so it is removed
                throw new InvalidDataException("staged file damaged: " + f.path);
            }
        }
        Log("staged files verified: " + seen.Count);
    }

    private void PrepareNew(PcPlan plan)
    {
        // The tree is rebuilt from scratch each time, so nothing left by an earlier attempt can be
        // moved in.
        ClearDirectory(newDir);
        foreach (var f in plan.files)
        {
            var dest = Path.Combine(newDir, f.path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Copying rather than moving leaves the staged file in place for other entries with
            // the same hash and for later retries.
            File.Copy(Path.Combine(filesDir, f.sha256), dest, true);
        }
    }

    // --- swapping ---------------------------------------------------------------------------------------------

    private void Swap(PcJournal journal)
    {
        // Deletes run first and their emptied parent directories are removed before any new file
        // is moved in, so an empty directory left by a delete does not stand in a new file's path.
        moves = 0;
        var emptied = new List<string>();
        foreach (var d in journal.deletes)
        {
            var target = Target(d.path);
            if (!File.Exists(target)) continue;
            MoveToBackup(target, d.path);
            emptied.Add(d.path);
        }
        RemoveEmptyParents(emptied);
        foreach (var f in journal.files)
        {
            var target = Target(f.path);
            // An existing file is always moved aside first, because File.Move without overwrite
            // fails when the target exists.
            if (File.Exists(target)) MoveToBackup(target, f.path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Retry(() => File.Move(Path.Combine(newDir, f.path.Replace('/', Path.DirectorySeparatorChar)), target));
            Moved();
        }
    }

    private void MoveToBackup(string file, string relative)
    {
        // The backup mirrors the relative path, so rollback finds each file by the same relative
        // path the journal records.
        var dest = Path.Combine(backupDir, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        Retry(() => File.Move(file, dest));
        Moved();
    }

    private void Moved()
    {
        moves++;
        // A failAfter of 3 throws on the third move; the message starts with "test:" so Retry
        // passes it through.
        if (failAfter >= 0 && moves >= failAfter) throw new IOException("test: failure injected after " + moves + " moves");
        if (pauseAfter >= 0 && moves == pauseAfter)
        {
            Log("test: pausing after " + moves + " moves");
            Thread.Sleep(pauseMs);
        }
    }

    /// <summary>Undoes an interrupted update. Returns false only when the game directory really cannot be restored.</summary>
    private bool RecoverJournal()
    {
        PcJournal journal;
        try
        {
            // An unreadable journal returns false and stays on disk, which makes every caller show
            // the restore alert.
            journal = Read(journalPath, UpdaterJson.Default.PcJournal);
        }
        catch (Exception e)
        {
            Log("journal unreadable: " + e.Message);
            return false;
        }

        if (journal.state == "committed")
        {
            // The swap finished; only the bookkeeping after it was cut short. Nothing is in the backup worth restoring.
            Log("finishing a committed update to " + journal.version);
            Cleanup(true);
            Delete(journalPath);
            Result(true, new PcPlan { version = journal.version, fromVersion = journal.fromVersion }, "", false);
            return true;
        }

        Log("interrupted update to " + journal.version + ": rolling back");
        var restored = RollbackJournal();
        Result(false, new PcPlan { version = journal.version, fromVersion = journal.fromVersion }, "the update was interrupted", restored);
        return restored;
    }

    /// <summary>Puts every entry back the way the journal says it was.</summary>
    private bool RollbackJournal()
    {
        PcJournal journal;
        try
        {
            journal = Read(journalPath, UpdaterJson.Default.PcJournal);
        }
        catch (Exception e)
        {
            Log("journal unreadable: " + e.Message);
            return false;
        }
        try
        {
            var emptied = new List<string>();
            // Rollback chooses an action for each journal entry from two checks: whether a backup
            // copy exists, and whether the target exists now.
            foreach (var step in PcUpdatePlan.Rollback(journal,
                         path => File.Exists(Path.Combine(backupDir, path.Replace('/', Path.DirectorySeparatorChar))),
                         path => File.Exists(Target(path))))
            {
                var target = Target(step.Key.path);
                if (step.Value == PcRollbackAction.Restore)
                {
                    var backup = Path.Combine(backupDir, step.Key.path.Replace('/', Path.DirectorySeparatorChar));
                    Retry(() =>
                    {
                        // Whatever stands at the target - a new file or an empty directory - is cleared first.
                        if (File.Exists(target)) File.Delete(target);
                        else if (Directory.Exists(target) && Directory.GetFileSystemEntries(target).Length == 0) Directory.Delete(target);
                        // The parent directory may have been removed as empty during the swap, so
                        // it is created again before the move.
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.Move(backup, target);
                    });
                }
                else if (step.Value == PcRollbackAction.Remove)
                {
                    Retry(() => File.Delete(target));
                    emptied.Add(step.Key.path);
                }
            }
            // The cleanup runs only after every step has succeeded. The journal is deleted last,
            // so a crash mid-rollback makes the next run repeat it.
            RemoveEmptyParents(emptied);
            Log("rollback done");
            ClearDirectory(backupDir);
            ClearDirectory(newDir);
            Delete(journalPath);
            return true;
        }
        catch (Exception e)
        {
            // Any step that still fails after Retry lands here, and the journal is kept for the
            // next attempt.
            Log("ROLLBACK FAILED: " + e);
            return false;
        }
    }

    private void Cleanup(bool forgetStaging)
    {
        ClearDirectory(backupDir);
        ClearDirectory(newDir);
        if (forgetStaging) ClearDirectory(filesDir);
        // The plan file is removed, and filesDir too when forgetStaging is true, so a stale plan
        // is not applied again.
        Delete(Path.Combine(staging, "plan.json"));
    }

    /// <summary>Writes the hash cache the game's next check reads. The hashes are copied from the plan's manifest.</summary>
    private void WriteHashCache(PcFileEntry[] files)
    {
        try
        {
            var entries = new List<PcHashEntry>();
            foreach (var f in files)
            {
                // The last-write time is read after the swap, so the game's next check sees the
                // size and time it will match against.
                var target = new FileInfo(Target(f.path));
                if (!target.Exists || target.Length != f.size) continue; // left to the game's next check
                entries.Add(new PcHashEntry { path = f.path, sha256 = f.sha256, size = f.size, ticks = target.LastWriteTimeUtc.Ticks });
            }
            // The whole cache is replaced, with entries taken only from the plan's manifest.
            Write(hashesPath, new PcHashCache { files = entries.ToArray() }, UpdaterJson.Default.PcHashCache);
        }
        catch (Exception e)
        {
            Log("hash cache not written: " + e.Message);
        }
    }

    private Dictionary<string, PcHashEntry> ReadHashCache()
    {
        var cache = new Dictionary<string, PcHashEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(hashesPath))
                foreach (var e in Read(hashesPath, UpdaterJson.Default.PcHashCache).files)
                    if (e != null && e.path != null) cache[e.path] = e;
        }
        catch (Exception) { }
        return cache;
    }

    // --- helpers ----------------------------------------------------------------------------------------------

    private bool WaitForGame(int pid, string exePath)
    {
        // A pid of zero or less skips the process wait and goes straight to the executable lock.
        if (pid > 0)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                if (!process.WaitForExit(120_000))
                {
                    Log("pid " + pid + " still running after 120 s");
                    return false;
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // An exclusive open succeeds only when no other handle holds the file; a missing
        // executable counts as free.
        while (File.Exists(exePath))
        {
            try
            {
                using var version = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                // Sharing violations are retried every 250 ms for up to 30 seconds; access denied
                // fails at once.
                if (DateTime.UtcNow > deadline)
                {
                    Log(exePath + " is still in use");
                    return false;
                }
                Thread.Sleep(250);
            }
            catch (UnauthorizedAccessException)
            {
                Log(exePath + ": access denied");
                return false;
            }
        }
        return true;
    }

    private void StartGame(string exe, string[]? args, string? marker, string? version)
    {
        var info = new ProcessStartInfo(Path.Combine(root, exe)) { UseShellExecute = false, WorkingDirectory = root };
        if (args != null)
            for (var i = 0; i < args.Length; i++)
            {
                // Each earlier marker is dropped together with the value after it; for example,
                // ["-x", "-pc-updated", "1.2"] becomes ["-x"], so markers do not pile up across
                // restarts.
                if (args[i] == "-pc-updated" || args[i] == "-pc-update-failed") { i++; continue; }
                info.ArgumentList.Add(args[i]);
            }
        if (marker != null)
        {
            info.ArgumentList.Add(marker);
            info.ArgumentList.Add(version ?? "");
        }
        try
        {
            // The game is not waited for; its handle is disposed at once, and a failure to start
            // is only logged.
            Process.Start(info)?.Dispose();
            Log("started " + exe + (marker != null ? " " + marker : ""));
        }
        catch (Exception e) { Log("could not start " + exe + ": " + e.Message); }
    }

    private string Target(string relative) => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// The name must be non-empty, already normalised, contain no forward slash and end in ".exe";
    /// anything else falls back to the default executable.
    /// </summary>
    private static string SafeExe(string name) =>
        !string.IsNullOrEmpty(name) && PcUpdatePlan.Normalize(name) == name && name.IndexOf('/') < 0 && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name : "Slamkeep.exe";

    private static bool Take(Mutex busy, int millis)
    {
        // AbandonedMutexException means the last holder exited without releasing, and the wait
        // still acquires ownership, so it counts as taken.
        try { return busy.WaitOne(millis); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>Retry a move: files held by other readers are often released after a moment.</summary>
    private static void Retry(Action work)
    {
        // The work runs at most nine times, sleeping 250, 500 and on up to 2000 ms between
        // attempts, 9 seconds in all.
        for (var attempt = 0; ; attempt++)
        {
            try { work(); return; }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < 8 && !e.Message.StartsWith("test:", StringComparison.Ordinal))
            {
                Thread.Sleep(250 * (attempt + 1));
            }
        }
    }

    private void RemoveEmptyParents(List<string> relatives)
    {
        foreach (var relative in relatives)
        {
            var dir = Path.GetDirectoryName(Target(relative));
            // The walk goes up from the file's directory, stops before `root` itself, never enters
            // the staging directory, and stops at the first directory that is not empty.
            while (dir != null && dir.Length > root.Length && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !dir.StartsWith(staging, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(dir) || Directory.GetFileSystemEntries(dir).Length != 0) break;
                    Directory.Delete(dir);
                }
                catch (IOException) { break; }
                dir = Path.GetDirectoryName(dir);
            }
        }
    }

    private void ClearDirectory(string dir)
    {
        // The separator is required so that `staging` itself, or a sibling whose name starts the
        // same way, is refused.
        if (!dir.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("refusing to clear " + dir);
        try
        {
            // A failure here is logged and not thrown, so cleanup never turns a finished update
            // into a failure.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception e)
        {
            Log("could not clear " + dir + ": " + e.Message);
        }
    }

    private static void Delete(string path)
    {
        // Deleting is best effort and any error is ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
    }

    private void Result(bool ok, PcPlan? plan, string error, bool rolledBack)
    {
        try
        {
            Directory.CreateDirectory(staging);
            // The time is UTC; any failure to write the result is only logged.
            Write(resultPath, new PcResult
            {
                ok = ok,
                version = plan?.version ?? "",
                fromVersion = plan?.fromVersion ?? "",
                error = error ?? "",
                rolledBack = rolledBack,
                at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            }, UpdaterJson.Default.PcResult);
        }
        catch (Exception e) { Log("result not written: " + e.Message); }
    }

    private static T Read<T>(string path, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
    {
        var value = JsonSerializer.Deserialize(File.ReadAllText(path, Encoding.UTF8), type);
        // A document that is the JSON literal null deserialises to null and is refused here.
        if (value == null) throw new InvalidDataException("empty " + path);
        return value;
    }

    /// <summary>Atomic: the file is either the old one or the new one, never half of either. Survives a power cut (flush to disk).</summary>
    private static void Write<T>(string path, T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
    {
        var tmp = path + ".tmp";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, type);
        // WriteThrough and Flush(true) push the bytes to disk before the rename replaces the old
        // file.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        File.Move(tmp, path, true);
    }

    private static string Sha(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        // Lowercase hex matches the ordinal comparisons against plan hashes and staged file names.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(staging);
            var info = new FileInfo(logPath);
            // Past 1 MiB the log is renamed to ".old", replacing any earlier one; the process id
            // tells overlapping updaters apart.
            if (info.Exists && info.Length > 1 << 20) File.Move(logPath, logPath + ".old", true);
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + Environment.ProcessId + "] " + line + "\r\n", Encoding.UTF8);
        }
        catch (Exception) { }
    }
}
