using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace BrineTix.Tests
{
    /// <summary>
    /// The jobs that rest on the server stand-in's HTTP paths, run through the game as a player starts it, pointed at
    /// the stand-in on a free loopback port: each drives the game's screens by typed commands and checks what they
    /// show, or what the server then holds through its own paths.
    /// </summary>
    public sealed class ServerHttpTests
    {
        /// <summary>The first start: language, privacy consent, a guest with this nickname, the tutorial skipped.</summary>
        internal static string FirstStart(string nickname) =>
            "click confirmLanguage; click consentPrivacy; click consentContinue; click chooseGuest; "
            + "type guestNickname " + nickname + "; click submitGuest; click Tutorial skip; click Tutorial button Skip; until #playButton";

        /// <summary>A later start of the same game: a tap on the splash enters the kept account.</summary>
        internal const string Resume = "click loginTapHint; until #playButton";

        internal static string[] Play(GameProcess game, string commands) => GameProcess.Screens(game.Play(commands));

        /// <summary>The token the game keeps for its account, once it has signed in.</summary>
        internal static string TokenOf(GameProcess game)
        {
            for (var waited = 0; waited < 600; waited++)
            {
                var dir = Path.Combine(game.DataPath, "accounts");
                var file = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json").FirstOrDefault() : null;
                try { if (file != null && JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("token").GetString() is { Length: > 0 } t) return t; }
                catch (Exception e) when (e is IOException || e is JsonException) { }
                Thread.Sleep(100);
            }
            throw new TimeoutException("the game did not sign in");
        }

        internal static string UidOf(ServerProcess server, string token) => server.Call("/api/bootstrap", token).GetProperty("profile").GetProperty("uid").GetString();

        internal static bool Lists(JsonElement friends, string list, string uid) => friends.GetProperty(list).EnumerateArray().Any(f => f.GetProperty("uid").GetString() == uid);

        [Fact]
        public void GuestSignInRefusesATakenNicknameThenEnters()
        {
            using var server = new ServerProcess();
            server.Guest("Takenname");
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, "click confirmLanguage; click consentPrivacy; click consentContinue; click chooseGuest; "
                + "type guestNickname takenname; click submitGuest; until already taken; screen; type guestNickname Freshname; click submitGuest; "
                + "click Tutorial skip; click Tutorial button Skip; until #profileName; screen");
            Assert.Contains("#guestError \"This name is already taken.\"", screens[0]);
            Assert.Contains("#profileName \"Freshname\"", screens[1]);
            Assert.Contains("#coinBalance \"1,000\"", screens[1]);
        }

        /// <summary>A code is asked for, sent again once the form allows it, and refused when wrong; the code last
        /// sent signs in.</summary>
        [Fact]
        public void EmailSignInResendsRefusesAWrongCodeThenEnters()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var sent = Play(game, "click confirmLanguage; click consentPrivacy; click consentContinue; click chooseEmail; "
                + "type emailNickname Mailer; type emailAddress mailer@example.com; click requestCode; until #resendCode; screen; wait 31; screen; click resendCode; until in 29 s; screen");
            Assert.Contains("Button #resendCode \"Send again\" [disabled]", sent[0]);
            Assert.Contains("Button #resendCode \"Send again\"\n", sent[1]);
            Assert.Contains("Label #resendTimer \"Send again in 29 s\"", sent[2]);
            Assert.Equal(2, server.Lines.Count(l => l.StartsWith("email code for mailer@example.com: ", StringComparison.Ordinal)));
            // The code form comes back at the next start, with the code the server wrote out.
            var screens = Play(game, "type emailCode 000000; click verifyCode; until Wrong code; screen; type emailCode " + server.EmailCode("mailer@example.com")
                + "; click verifyCode; click Tutorial skip; click Tutorial button Skip; until #profileName; screen");
            Assert.Contains("#codeError \"Wrong code.\"", screens[0]);
            Assert.Contains("#profileName \"Mailer\"", screens[1]);
        }

        /// <summary>A guest links an email from the home screen's account settings; on another device a guest switches
        /// to that account with the emailed code.</summary>
        [Fact]
        public void EmailLinkedFromTheHomeScreenIsSwitchedToOnAnotherDevice()
        {
            using var server = new ServerProcess();
            using var linker = new GameProcess().PointAt(server.Url);
            const string Account = "; click settingsButton; click settingsTab_account";
            var form = Play(linker, FirstStart("Linker") + Account + "; click linkEmail; until #emailTitle; screen; type emailAddress linker@example.com; click requestCode; until #emailCode");
            Assert.Contains("Label #emailTitle \"Link email\"", form[0]);
            Assert.Contains("RiftInput #emailNickname = Linker [disabled]", form[0]);
            var linked = Play(linker, "type emailCode " + server.EmailCode("linker@example.com") + "; click verifyCode" + Account + "; until Email linked; screen")[0];
            Assert.Contains("Label #accountEmail \"Email: lin******@example.com\"", linked);
            Assert.Contains("Button #linkEmail \"Email linked\" [disabled]", linked);

            using var other = new GameProcess().PointAt(server.Url);
            Play(other, FirstStart("Switcher") + Account + "; click switchAccount; type emailAddress linker@example.com; click requestCode; until #emailCode");
            var switched = Play(other, "type emailCode " + server.EmailCode("linker@example.com") + "; click verifyCode; until \"Linker\"; screen")[0];
            Assert.Contains("#profileName \"Linker\"", switched);
            Assert.Equal(UidOf(server, TokenOf(linker)), UidOf(server, TokenOf(other)));
        }

        /// <summary>
        /// A deleted account waits: the next start offers to restore it; deleted again, the guest key the device kept
        /// resumes it from the login screen's guest choice, and starting over makes a new guest, who then logs out.
        /// </summary>
        [Fact]
        public void DeletedAccountIsRestoredOrStartedOverFromTheKeptGuest()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            const string Delete = "click settingsButton; click settingsTab_account; click deleteAccount; "
                + "type deleteConfirm Leaving; click confirmDelete; until #deletionNotice; screen";
            var deleted = Play(game, FirstStart("Leaving") + "; " + Delete);
            Assert.Contains("#deletionNotice", deleted[0]);
            var screens = Play(game, "until #restoreAccount; screen; click restoreAccount; until #profileName; screen; " + Delete + "; click chooseGuest; until #restoreAccount; screen; "
                + "click startOver; click confirmRestart; until #guestNickname; screen; type guestNickname Newcomer; click submitGuest; until \"Newcomer\"; screen; "
                + "click settingsButton; click settingsTab_account; click logout; click confirmLogout; until #chooseGuest; screen");
            Assert.Contains("#restoreAccount", screens[0]);
            Assert.Contains("#profileName \"Leaving\"", screens[1]);
            Assert.Contains("#chooseGuest", screens[2]);
            Assert.Contains("#restoreAccount", screens[3]);
            Assert.Contains("RiftInput #guestNickname = \n", screens[4]);
            Assert.Contains("#profileName \"Newcomer\"", screens[5]);
            Assert.Contains("#chooseGuest", screens[6]);
            Assert.DoesNotContain("#profileName", screens[6]);
        }

        [Fact]
        public void FeedbackIsSent()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Critic") + "; click settingsButton; click settingsTab_feedback; click feedbackCategory1; "
                + "type feedbackText The fort could use a second gate; click feedbackSend; until Thank you; screen");
            Assert.Contains("#feedbackStatus \"Thank you! Your message was sent.\"", screens[0]);
        }

        [Fact]
        public void TutorialIsReportedToTheServer()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Pupil") + "; wait 3");
            Assert.Equal("skipped", server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress").GetProperty("tutorial").GetString());
        }

        [Fact]
        public void ErrorReportIsDeletedOnceTheServerStoredIt()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var folder = Directory.CreateDirectory(Path.Combine(game.DataPath, "errors")).FullName;
            File.WriteAllText(Path.Combine(folder, "report-1.json"), "{\"reportId\":\"report-1\",\"kind\":\"exception\",\"title\":\"NullReferenceException\",\"message\":\"test\"}");
            Play(game, FirstStart("Reporter") + "; wait 10");
            Assert.False(File.Exists(Path.Combine(folder, "report-1.json")));
        }

        [Fact]
        public void MaintenanceShowsItsBannerThenItsScreen()
        {
            using (var server = new ServerProcess("--maintenance", "30"))
            using (var game = new GameProcess().PointAt(server.Url))
                Assert.Contains("#maintenanceBannerText \"Maintenance in 30 min for 60 min.\"", Play(game, FirstStart("Waiting") + "; until #maintenanceBannerText; screen")[0]);
            using (var server = new ServerProcess("--maintenance", "-1"))
            using (var game = new GameProcess().PointAt(server.Url))
                Assert.Contains("#maintenanceTitle \"Maintenance\"", Play(game, FirstStart("Waiting") + "; until #maintenanceTitle; screen")[0]);
        }

        /// <summary>A server that plays by a balance update downloads it to the client, whose home screen then shows the
        /// update's patch notes once.</summary>
        [Fact]
        public void PatchNotesOfABalanceUpdateShowOnceOnTheHomeScreen()
        {
            var update = Directory.CreateTempSubdirectory("brinetix-balance-").FullName;
            File.WriteAllText(Path.Combine(update, "balance.json"), "{\"economy\":{\"startGold\":600}}");
            File.WriteAllText(Path.Combine(update, "notes.json"), "{\"publishedAt\":\"2026-12-01T00:00:00Z\",\"notes\":[{\"locale\":\"en\",\"text\":\"Guilds start with 600 gold.\"}]}");
            using var server = new ServerProcess("--balance", Path.Combine(update, "balance.json"), "--balance-notes", Path.Combine(update, "notes.json"));
            using var game = new GameProcess().PointAt(server.Url);
            var shown = Play(game, FirstStart("Reader") + "; until #patchNotesText; screen; key Escape; wait 0.5; screen");
            Assert.Contains("Label #patchNotesText \"Guilds start with 600 gold.\"", shown[0]);
            // Esc closes the notes alone: the settings stay shut.
            Assert.DoesNotContain("#patchNotes", shown[1]);
            Assert.DoesNotContain("#settingsWindow", shown[1]);
            Assert.Contains("[Balance] applied", game.Log);
            Assert.DoesNotContain("#patchNotes", Play(game, Resume + "; wait 3; screen")[0]);
            Directory.Delete(update, true);
        }

        [Fact]
        public void ServerOfAnotherVersionAsksForAnUpdate()
        {
            using var server = new ServerProcess("--api-version", "2");
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, "click confirmLanguage; click consentPrivacy; click consentContinue; until Update required; screen");
            Assert.Contains("#updateRequiredTitle \"Update required\"", screens[0]);
        }
    }
}
