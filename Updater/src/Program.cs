/*
 * Parses the command line into one action plus options, then hands off to an `Updater` rooted at
 * an install directory: `--apply` runs a plan file, `--seed-cache` and `--recover` call the
 * matching methods, and anything else launches. `--version` prints and exits, and a leading
 * `--chunks` writes a chunk manifest without creating an `Updater`. Failures print to stderr and
 * return exit code 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using BrineTix.Core;

public static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [STAThread]
    public static int Main(string[] args)
    {
        string action = "";
        string applyPath = "";
        string installPath = "";
        var launchArgs = new List<string>();
        bool forceRelaunch = false, suppressRelaunch = false;

        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // Once `--launch` has been seen, every later argument except `--install` is passed
            // through, so `--launch --relaunch x` yields launch arguments `--relaunch` and `x`.
            if (action == "--launch" && a != "--install")
            {
                launchArgs.Add(a);
                continue;
            }

            switch (a)
            {
                case "--apply":
                    action = a;
                    // Consumes the next argument as the plan path; if none follows, the path stays
                    // empty and the apply branch fails below.
                    applyPath = i + 1 < args.Length ? args[++i] : "";
                    break;
                case "--launch":
                case "--recover":
                case "--version":
                case "--seed-cache":
                    action = a;
                    break;
                case "--install":
                    installPath = i + 1 < args.Length ? args[++i] : "";
                    break;
                case "--relaunch":
                    forceRelaunch = true;
                    break;
                case "--no-relaunch":
                    suppressRelaunch = true;
                    break;
                default:
                    launchArgs.Add(a);
                    break;
            }
        }

        if (action == "--version")
        {
            Console.WriteLine("Cyritor.Updater 1.1.0");
            return 0;
        }

        // `--chunks <out-file> <paths...>` — build one chunk manifest covering the given files.
        if (args.Length >= 2 && args[0] == "--chunks")
        {
            try { return Chunks(args[1], System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(args, 2))); }
            catch (Exception e) { return Fail(e.ToString()); }
        }

        if (action == "")
            action = "--launch";

        try
        {
            if (action == "--apply")
            {
                if (string.IsNullOrEmpty(applyPath) || !File.Exists(applyPath)) return Fail("no plan file: " + applyPath);
                // Without `--install`, the root is two levels above the plan file, e.g.
                // `C:\App\staging\plan.json` gives `C:\App`.
                string root = installPath.Length > 0 ? installPath : Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(applyPath))) !;
                return new Updater(root).Apply(Path.GetFullPath(applyPath), !suppressRelaunch);
            }

            // Trailing separators are trimmed so the root has the same form as a full path from
            // `--install`.
            var u = new Updater(installPath.Length > 0 ? Path.GetFullPath(installPath) : AppContext.BaseDirectory.TrimEnd('\\', '/'));
            if (action == "--seed-cache") return u.SeedCache();
            // Relaunch after recovery needs `--relaunch` and is cancelled by `--no-relaunch`.
            if (action == "--recover") return u.Recover(forceRelaunch && !suppressRelaunch, launchArgs.ToArray());
            return u.Launch(launchArgs.ToArray());
        }
        catch (Exception e)
        {
            return Fail(e.ToString());
        }
    }

    private static int Chunks(string outFile, string[] paths)
    {
        var files = new List<PcFileEntry>();
        foreach (string path in paths)
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            // Cutting reads the stream to its end, so the position is reset before hashing the
            // same bytes.
            var chunks = PcChunker.Cut(f, PcChunker.AverageBits(f.Length));
            f.Position = 0;
            using var sha = SHA256.Create();
            // Stores the hash as lowercase hex.
            files.Add(new PcFileEntry { path = path, size = f.Length, sha256 = Convert.ToHexString(sha.ComputeHash(f)).ToLowerInvariant(), chunks = chunks.ToArray() });
        }
        File.WriteAllText(outFile, JsonSerializer.Serialize(new PcManifest { version = "chunks", files = files.ToArray() }, UpdaterJson.Default.PcManifest));
        return 0;
    }

    private static int Fail(string message)
    {
        // Writing can fail when there is no console; the exit code is still returned.
        try { Console.Error.WriteLine(message); } catch (Exception) { /* headless */ }
        return 2;
    }

    public static void Alert(string message)
    {
        // Any value of this variable, even empty, suppresses the dialog.
        if (Environment.GetEnvironmentVariable("CYRITOR_UPDATER_TEST") != null) return;
        // `0x10` shows the error icon with an OK button.
        try { MessageBoxW(IntPtr.Zero, message, "Cyritor", 0x10); }
        catch (Exception) { }
    }
}
