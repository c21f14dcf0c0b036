using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using BrineTix.Core;
using UnityEngine;
using Xunit;

namespace BrineTix.Tests
{
    /// <summary>The content packs and the PC update, run from the game's start against the server stand-in's content
    /// host (its committed Content folder, or a copy with a newer PC build).</summary>
    public sealed class ContentTests
    {
        /// <summary>The first start's language prompt (English) and privacy consent.</summary>
        const string Prompts = "click confirmLanguage; click consentPrivacy; click consentContinue";

        /// <summary>Past the prompts, a new guest who skips the tutorial reaches the home screen.</summary>
        static string Home(string nickname) => Prompts + "; click chooseGuest; type guestNickname " + nickname
            + "; click submitGuest; click Tutorial skip; click Tutorial button Skip; until #playButton";

        static string Served => Path.Combine(AppContext.BaseDirectory, "Content");

        /// <summary>A bundle of the served content as its catalog names it.</summary>
        static (byte[] bytes, string file) Bundle(string name)
        {
            using var catalog = JsonDocument.Parse(File.ReadAllText(Path.Combine(Served, "catalog_1.bin")));
            var entry = catalog.RootElement.GetProperty("bundles").EnumerateArray().First(b => b.GetProperty("name").GetString() == name);
            var bytes = File.ReadAllBytes(Path.Combine(Served, "bundles", name + ".bundle"));
            return (bytes, name + "_" + entry.GetProperty("crc").GetUInt32().ToString("x8") + "-" + entry.GetProperty("size").GetInt64() + ".bundle");
        }

        [Fact]
        public void LanguagePackDownloadsResumingItsPartFileAndSwitchesTheTexts()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            // Half of the Russian pack is on disk already, as an interrupted download leaves it.
            var (bytes, file) = Bundle("locale-ru");
            var cache = Directory.CreateDirectory(Path.Combine(game.DataPath, "content")).FullName;
            File.WriteAllBytes(Path.Combine(cache, file + ".part"), bytes[..(bytes.Length / 2)]);

            var screen = game.Play("type languageSelect ru; click confirmLanguage; until Играть как гость; screen");

            Assert.Contains("[Content] catalog updated to", game.Log);
            Assert.Contains("[Content] downloaded locale-ru", game.Log);
            Assert.DoesNotContain("server ignored Range", game.Log);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(cache, file)));
            Assert.Contains("#chooseGuest \"Играть как гость\"", screen);
        }

        /// <summary>A language picked in a start that ended before its pack came is fetched and applied at the next start.</summary>
        [Fact]
        public void PendingLanguagePickIsAppliedAtTheNextStart()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess();
            var prefs = Path.Combine(game.DataPath, "PlayerPrefs.json");
            File.WriteAllText(prefs, "{\"ints\":{\"ui.locale.confirmed\":1},\"strings\":{\"accounts.endpoint\":\"" + server.Url
                + "\",\"ui.locale\":\"en\",\"ui.locale.pending\":\"ru\"}}");

            var screen = game.Play("until Играть как гость; screen");

            Assert.Contains("[Content] downloaded locale-ru", game.Log);
            Assert.Contains("#chooseGuest \"Играть как гость\"", screen);
            Assert.Contains("\"ui.locale\": \"ru\"", File.ReadAllText(prefs));
        }

        [Fact]
        public void UltraOnThePcPlayerTakesNoHdDownload()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);

            var screen = game.Play(Prompts + "; click loginSettings; click settingsTab_graphics; click graphicsQuality3; wait 2; screen");

            Assert.Contains("\"graphics.quality\": 3", File.ReadAllText(Path.Combine(game.DataPath, "PlayerPrefs.json")));
            Assert.DoesNotContain("#hdDialog", screen);
            Assert.Empty(Directory.GetFiles(Path.Combine(game.DataPath, "content"), "hd_*"));
        }

        [Fact]
        public void MusicPackWaitsForTheMobileDataChoice()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var music = Directory.GetFiles(Path.Combine(Served, "bundles"), "music-*").Select(f => Bundle(Path.GetFileNameWithoutExtension(f)).file).ToList();

            var screens = GameProcess.Screens(game.Play(Home("Listener") + "; until Download models; screen; click messageAction; until !#downloadsBadge; screen", "-content-simulate-mobile"));

            // Asked on mobile data, nothing has come yet; allowed, every track of the pack comes.
            Assert.Contains("#messageAction \"Download\"", screens[0]);
            Assert.Contains("#downloadsBadge \"0%\"", screens[0]);
            Assert.All(music, f => Assert.True(File.Exists(Path.Combine(game.DataPath, "content", f)), f));
        }

        [Fact]
        public void PcUpdateInstallsTheNewerBuildAndTheGameRestartsOnIt()
        {
            using var pc = new PcBuilds();
            using var server = new ServerProcess("--content", pc.Content);

            var log = pc.Play(server.Url, Home("Updater") + "; click pcUpdateInstall; wait 30");

            Assert.Contains("[PcUpdate] diff to 1.0.1: 2 files", log);
            Assert.Contains("[PcUpdate] the updater installs 1.0.1; quitting", log);
            Assert.Contains("[PcUpdate] last update 1.0.0 -> 1.0.1: installed", log);
            Assert.Contains("[PcUpdate] player 1.0.1 (build 2)", log);
            Assert.Equal("What changed in 1.0.1", File.ReadAllText(Path.Combine(pc.Install, "patch-notes.txt")));
        }

        [Fact]
        public void PcUpdateKeepsTheInstalledBuildOnABrokenPieceOrAFailedSwap()
        {
            using var pc = new PcBuilds();
            using var server = new ServerProcess("--content", pc.Content);
            var notes = Path.Combine(pc.Content, "pc", "files", pc.Sha("patch-notes.txt"));
            var good = File.ReadAllBytes(notes);
            File.WriteAllText(notes, "What changed in 1.0.X");

            var broken = pc.Play(server.Url, Home("Broken") + "; click pcUpdateInstall; until \"Retry\"; screen; key Escape; wait 0.5; screen");

            Assert.Contains("[PcUpdate] failed: downloaded files are damaged (1)", broken);
            Assert.Contains("#pcUpdateText \"The update could not be finished.\"", broken);
            Assert.Contains("#pcUpdateInstall \"Retry\"", broken);
            Assert.DoesNotContain("the updater installs", broken);
            // Esc closes the offer, not opening the settings under it.
            Assert.DoesNotContain("#settingsWindow", broken);
            Assert.False(File.Exists(Path.Combine(pc.Install, "patch-notes.txt")));

            // The right piece, and an updater that fails in the middle of the swap: it puts the old build back and
            // starts it again, which reads the result.
            File.WriteAllBytes(notes, good);
            var failed = pc.Play(server.Url, Home("Rolled") + "; click pcUpdateInstall; wait 30", "fail-after:2");

            Assert.Contains("[PcUpdate] the updater installs 1.0.1; quitting", failed);
            Assert.Contains("[PcUpdate] last update 1.0.0 -> 1.0.1: failed (", failed);
            Assert.Contains("rolled back", failed);
            Assert.Contains("[PcUpdate] player 1.0.0 (build 1)", failed.Substring(failed.IndexOf("last update", StringComparison.Ordinal)));
            Assert.False(File.Exists(Path.Combine(pc.Install, "patch-notes.txt")));
        }

        /// <summary>A file of the new build whose content an installed file held when the hash cache was written is copied
        /// from it; a copy that proves damaged (the file changed since, size and time kept) is downloaded instead.</summary>
        [Fact]
        public void PcUpdateDownloadsADamagedLocalCopy()
        {
            using var pc = new PcBuilds();
            using var server = new ServerProcess("--content", pc.Content);
            var old = Path.Combine(pc.Install, "old-notes.txt");
            File.WriteAllText(old, "What changed in 1.0.X");
            Directory.CreateDirectory(Path.Combine(pc.Install, ".slamkeep-update"));
            File.WriteAllText(Path.Combine(pc.Install, ".slamkeep-update", "hashes.json"), JsonUtility.ToJson(new PcHashCache { files = new[] {
                new PcHashEntry { path = "old-notes.txt", size = new FileInfo(old).Length, ticks = File.GetLastWriteTimeUtc(old).Ticks, sha256 = pc.Sha("patch-notes.txt") } } }));

            var log = pc.Play(server.Url, Home("Copier") + "; click pcUpdateInstall; wait 30");

            Assert.Contains("local copies 1,", log);
            Assert.Contains("[PcUpdate] damaged download patch-notes.txt", log);
            Assert.Contains("[PcUpdate] last update 1.0.0 -> 1.0.1: installed", log);
            Assert.Equal("What changed in 1.0.1", File.ReadAllText(Path.Combine(pc.Install, "patch-notes.txt")));
        }

        /// <summary>An install folder of the built game, version 1.0.0, laid out as the Windows player's (Slamkeep.exe,
        /// Slamkeep.Updater.exe and slamkeep-build.json in the root, here launcher scripts), and a copy of the served
        /// content with build 1.0.1 published: latest.json, its manifest and a piece for each of its files.</summary>
        sealed class PcBuilds : IDisposable
        {
            readonly string root = Directory.CreateTempSubdirectory("pc-update-").FullName;
            public string Install => Path.Combine(root, "install");
            public string Content => Path.Combine(root, "content");
            string Newer => Path.Combine(root, "newer");
            PcManifest manifest;

            public PcBuilds()
            {
                var bin = AppContext.BaseDirectory;
                Directory.CreateDirectory(Install);
                foreach (var name in new[] { "BrineTix.dll", "BrineTix.deps.json", "BrineTix.runtimeconfig.json", "UnityEngine.dll",
                             "Slamkeep.Updater.dll", "Slamkeep.Updater.deps.json", "Slamkeep.Updater.runtimeconfig.json" })
                    File.Copy(Path.Combine(bin, name), Path.Combine(Install, name));
                Copy(Path.Combine(bin, "Resources"), Path.Combine(Install, "Resources"));
                Script("Slamkeep.exe", "exec dotnet \"$(dirname \"$0\")/BrineTix.dll\" \"$@\"");
                // The game starts a copy of the updater from .slamkeep-update/updater/, two folders below the root.
                Script("Slamkeep.Updater.exe", "dir=$(dirname \"$0\")\n[ -f \"$dir/Slamkeep.Updater.dll\" ] || dir=\"$dir/../..\"\nexec dotnet \"$dir/Slamkeep.Updater.dll\" \"$@\"");
                File.WriteAllText(Path.Combine(Install, "slamkeep-build.json"), JsonUtility.ToJson(new PcBuildInfo { version = "1.0.0", build = 1 }));

                Copy(Install, Newer);
                File.WriteAllText(Path.Combine(Newer, "slamkeep-build.json"), JsonUtility.ToJson(new PcBuildInfo { version = "1.0.1", build = 2 }));
                File.WriteAllText(Path.Combine(Newer, "patch-notes.txt"), "What changed in 1.0.1");
                Publish();
            }

            void Script(string name, string body)
            {
                var file = Path.Combine(Install, name);
                File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
                File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            static void Copy(string from, string to)
            {
                foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(to, Path.GetRelativePath(from, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, File.GetUnixFileMode(file));
                }
            }

            void Publish()
            {
                Copy(Served, Content);
                var files = Path.Combine(Content, "pc", "files");
                Directory.CreateDirectory(files);
                manifest = new PcManifest { version = "1.0.1", channel = "beta" };
                manifest.files = Directory.GetFiles(Newer, "*", SearchOption.AllDirectories).Select(file =>
                {
                    var bytes = File.ReadAllBytes(file);
                    var entry = new PcFileEntry { path = Path.GetRelativePath(Newer, file).Replace('\\', '/'), size = bytes.Length, sha256 = Hex(SHA256.HashData(bytes)) };
                    File.WriteAllBytes(Path.Combine(files, entry.sha256), bytes);
                    return entry;
                }).OrderBy(f => f.path, StringComparer.Ordinal).ToArray();
                manifest.totalSize = manifest.files.Sum(f => f.size);
                var text = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(manifest));
                var path = PcUpdatePlan.ManifestPath("1.0.1");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Content, path)));
                File.WriteAllBytes(Path.Combine(Content, path), text);
                var latest = new PcLatest { channel = "beta", version = "1.0.1", build = 2, manifest = path, manifestSha256 = Hex(SHA256.HashData(text)), manifestSize = text.Length, totalSize = manifest.totalSize };
                Directory.CreateDirectory(Path.Combine(Content, "pc", "beta"));
                File.WriteAllText(Path.Combine(Content, PcUpdatePlan.LatestPath("beta")), JsonUtility.ToJson(latest));
            }

            static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

            public string Sha(string path) => manifest.files.First(f => f.path == path).sha256;

            /// <summary>Starts the install's Slamkeep.exe on its own data folder pointed at the server, types the commands
            /// and returns the log of the game, of the updater it starts and of the game the updater starts again, once
            /// the last of them has ended (the restarted game ends at once: its input is spent).</summary>
            public string Play(string url, string commands, string updaterTest = null)
            {
                var data = Directory.CreateTempSubdirectory("pc-data-").FullName;
                File.WriteAllText(Path.Combine(data, "PlayerPrefs.json"), "{\"ints\":{},\"strings\":{\"accounts.endpoint\":\"" + url + "\"}}");
                var info = new ProcessStartInfo(Path.Combine(Install, "Slamkeep.exe")) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = Install };
                info.Environment["UNITY_PERSISTENT_DATA_PATH"] = data;
                info.Environment.Remove("CYRITOR_UPDATER_TEST");
                if (updaterTest != null) info.Environment["CYRITOR_UPDATER_TEST"] = updaterTest;
                using var game = Process.Start(info);
                var output = game.StandardOutput.ReadToEndAsync();
                var log = game.StandardError.ReadToEndAsync();
                game.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
                game.StandardInput.Close();
                if (!log.Wait(240000)) { game.Kill(true); throw new TimeoutException("the game did not end"); }
                output.Wait(10000);
                try { Directory.Delete(data, true); } catch (IOException) { }
                return log.Result + output.Result;
            }

            public void Dispose()
            {
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }
    }
}
