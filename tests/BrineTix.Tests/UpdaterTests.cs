/*
 * Tests the updater by calling Program.Main with the command lines the client and installer use,
 * each test inside its own temp folder set up as a small install. The constructor builds that
 * install: a shell script named Slamkeep.exe that records its arguments, an old data/a.txt and a
 * gone.txt. StagePlan writes a plan and its content-addressed files into the staging folder.
 * Result and Launched read back what the updater left: result.json, and the arguments the game was
 * relaunched with. Dispose clears the failure variable and deletes the folder.
 */
extern alias updater;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using updater::BrineTix.Core;
using Xunit;

namespace BrineTix.Tests
{
    /// <summary>The updater's jobs, run through Program.Main as the client and the installer start it.</summary>
    [Collection("updater")]
    public sealed class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own fresh install
        /// folder.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("updater-").FullName;
        /// <summary>
        /// The updater is expected to read plan.json and journal.json here and to write result.json
        /// and hashes.json here.
        /// </summary>
        string Staging => Path.Combine(root, ".slamkeep-update");

        public UpdaterTests()
        {
            // The game is a script that writes down the arguments it was started with.
            var exe = Path.Combine(root, "Slamkeep.exe");
            // The script writes its arguments to launched.txt beside itself, so the install can
            // only run where /bin/sh exists.
            File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/launched.txt\"\n");
            // The script needs the execute bit to be started directly; SetUnixFileMode throws on
            // Windows.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Directory.CreateDirectory(Path.Combine(root, "data"));
            // "old a" and gone.txt are the original state that apply must replace or delete and
            // that rollback must restore.
            File.WriteAllText(Path.Combine(root, "data", "a.txt"), "old a");
            File.WriteAllText(Path.Combine(root, "gone.txt"), "to be deleted");
        }

        public void Dispose()
        {
            // Environment variables are process-wide, so the failure setting must not reach later
            // tests.
            Environment.SetEnvironmentVariable("CYRITOR_UPDATER_TEST", null);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, the format the updater's plan, manifest and
        /// hash cache are compared against.
        /// </summary>
        static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        string Launched()
        {
            var file = Path.Combine(root, "launched.txt");
            // The game runs as its own process, so this polls for up to 100 × 50 ms, about 5
            // seconds; if the file never appears, the read below throws.
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(50);
            // A further pause lets the script finish writing after the file is created.
            Thread.Sleep(50);
            // Trim drops the newline that echo appends.
            return File.ReadAllText(file).Trim();
        }

        /// <summary>Stages a newer data/a.txt and a new data/sub/b.txt, deletes gone.txt.</summary>
        string StagePlan()
        {
            var files = Directory.CreateDirectory(Path.Combine(Staging, "files")).FullName;
            // The apply test expects "-foo -pc-updated 1.2.0", so the version after -pc-updated is
            // replaced with the plan's version.
            var plan = new PcPlan { version = "1.2.0", fromVersion = "1.1.0", args = new[] { "-foo", "-pc-updated", "1.1.0" } };
            plan.files = new[] { ("data/a.txt", "new a"), ("data/sub/b.txt", "b") }.Select(f =>
            {
                // Each staged file is stored under files/ and named by the hash of its content.
                File.WriteAllText(Path.Combine(files, Sha(f.Item2)), f.Item2);
                // Length counts characters, which equals the byte size here only because the texts
                // are ASCII.
                return new PcPlanEntry { path = f.Item1, sha256 = Sha(f.Item2), size = f.Item2.Length };
            }).ToArray();
            plan.deletes = new[] { new PcPlanEntry { path = "gone.txt" } };
            plan.manifest = plan.files.Select(f => new PcFileEntry { path = f.path, sha256 = f.sha256, size = f.size }).ToArray();
            var path = Path.Combine(Staging, "plan.json");
            File.WriteAllText(path, JsonSerializer.Serialize(plan, UpdaterJson.Default.PcPlan));
            return path;
        }

        PcResult Result() => JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(Staging, "result.json")), UpdaterJson.Default.PcResult);

        [Fact]
        public void VersionPrintsTheUpdatersVersion()
        {
            var output = new StringWriter();
            var before = Console.Out;
            Console.SetOut(output);
            // Console.Out is global, so it is restored in finally even when Main throws.
            try { Assert.Equal(0, updater::Program.Main(new[] { "--version" })); }
            finally { Console.SetOut(before); }
            Assert.Contains("Updater 1.1.0", output.ToString());
        }

        [Fact]
        public void ChunksDescribeEachFileWholeAndInChunks()
        {
            var big = Path.Combine(root, "big.bin");
            var bytes = new byte[300000];
            // A fixed seed keeps the 300000 bytes the same on every run.
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(big, bytes);
            var output = Path.Combine(root, "chunks.json");
            // The output path comes first and the files follow; the asserts expect the manifest
            // entries in argument order.
            Assert.Equal(0, updater::Program.Main(new[] { "--chunks", output, big, Path.Combine(root, "gone.txt") }));
            var manifest = JsonSerializer.Deserialize(File.ReadAllText(output), UpdaterJson.Default.PcManifest);
            Assert.Equal("chunks", manifest.version);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), manifest.files[0].sha256);
            Assert.True(manifest.files[0].chunks.Length > 1);
            // The chunks together must cover the whole file, 300000 bytes.
            Assert.Equal(300000, manifest.files[0].chunks.Sum(c => (long)c.size));
            Assert.Equal(Sha("to be deleted"), manifest.files[1].sha256);
        }

        [Fact]
        public void ApplySwapsTheStagedFilesAndRelaunchesTheGame()
        {
            Assert.Equal(0, updater::Program.Main(new[] { "--apply", StagePlan() }));
            Assert.Equal("new a", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(root, "data", "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(root, "gone.txt")));
            Assert.True(Result().ok);
            // After apply, the hash cache must also list the newly added file.
            Assert.Contains("data/sub/b.txt", File.ReadAllText(Path.Combine(Staging, "hashes.json")));
            Assert.Equal("-foo -pc-updated 1.2.0", Launched());
        }

        [Fact]
        public void ApplyRollsBackWhenAStepFails()
        {
            Environment.SetEnvironmentVariable("CYRITOR_UPDATER_TEST", "fail-after:3");
            // With the failure variable set, apply is expected to return 1 and undo every step.
            Assert.Equal(1, updater::Program.Main(new[] { "--apply", StagePlan() }));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
            Assert.True(File.Exists(Path.Combine(root, "gone.txt")));
            Assert.False(File.Exists(Path.Combine(root, "data", "sub", "b.txt")));
            Assert.True(Result().rolledBack);
            // After a failed apply the game is relaunched with -pc-update-failed instead of
            // -pc-updated.
            Assert.Equal("-foo -pc-update-failed 1.2.0", Launched());
        }

        [Fact]
        public void RecoverRollsBackAnInterruptedSwap()
        {
            // The swap stopped after a.txt was displaced into the backup and the new one moved in.
            Directory.CreateDirectory(Path.Combine(Staging, "backup", "data"));
            File.Move(Path.Combine(root, "data", "a.txt"), Path.Combine(Staging, "backup", "data", "a.txt"));
            File.WriteAllText(Path.Combine(root, "data", "a.txt"), "new a");
            // hadOriginal tells recovery that a backup exists to move back into place.
            var journal = new PcJournal { state = "swapping", version = "1.2.0", files = new[] { new PcPlanEntry { path = "data/a.txt", sha256 = Sha("new a"), size = 5, hadOriginal = true } } };
            File.WriteAllText(Path.Combine(Staging, "journal.json"), JsonSerializer.Serialize(journal, UpdaterJson.Default.PcJournal));
            // The arguments after --install and its path, here "-x", are passed on to the
            // relaunched game.
            Assert.Equal(0, updater::Program.Main(new[] { "--recover", "--relaunch", "--install", root, "-x" }));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
            // Recovery must remove the journal so that it does not run again on the next start.
            Assert.False(File.Exists(Path.Combine(Staging, "journal.json")));
            Assert.True(Result().rolledBack);
            Assert.Equal("-x", Launched());
        }

        [Fact]
        public void SeedCacheHashesTheInstalledFiles()
        {
            Assert.Equal(0, updater::Program.Main(new[] { "--seed-cache", "--install", root }));
            var cache = JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(Staging, "hashes.json")), UpdaterJson.Default.PcHashCache);
            Assert.Equal(Sha("old a"), cache.files.Single(f => f.path == "data/a.txt").sha256);
        }

        [Fact]
        public void LaunchStartsTheGameWithTheRestOfTheArguments()
        {
            // "--version" comes after the install path, so it is passed to the game and not
            // treated as the updater's own option.
            Assert.Equal(0, updater::Program.Main(new[] { "--launch", "--install", root, "-windowed", "--version" }));
            Assert.Equal("-windowed --version", Launched());
        }
    }
}
