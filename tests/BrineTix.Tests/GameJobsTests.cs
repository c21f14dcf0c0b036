using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BrineTix.Tests
{
    /// <summary>
    /// The jobs a player runs without a server, from the game's start (BrineTix/Start.cs), through typed commands.
    /// </summary>
    public sealed class GameJobsTests
    {
        /// <summary>First start to the home screen: language, consent, guest nickname (offline), tutorial skipped.</summary>
        const string ToHome = "click confirmLanguage; click consentPrivacy; click consentContinue; "
            + "click chooseGuest; type guestNickname Tester; click submitGuest; click Skip tutorial; click Skip; until #playButton";

        [Fact]
        public void FirstStartAsksLanguageAndConsentBeforeTheLoginScreen()
        {
            using var game = new GameProcess();
            var screens = GameProcess.Screens(game.Play("until Boot canvas; screen; until #confirmLanguage; screen; click confirmLanguage; until #consentContinue; screen; "
                + "click? consentContinue; click consentRead; until What we collect; screen; click privacyClose; click consentPrivacy; click consentContinue; screen"));
            Assert.Contains("canvas Boot canvas", screens[0]);
            Assert.Contains("RiftLanguagePrompt #firstLanguagePrompt", screens[1]);
            Assert.Contains("Button #confirmLanguage \"Confirm\"", screens[1]);
            // Continue stays disabled until the policy is accepted.
            Assert.Contains("PrimaryButton #consentContinue \"Continue\" [disabled]", screens[2]);
            Assert.Contains("RiftPrivacyViewer #privacyViewer", screens[3]);
            Assert.Contains("\"What we collect\"", screens[3]);
            Assert.DoesNotContain("#consentPrompt", screens[4]);
            Assert.Contains("Button #chooseGuest \"Play as guest\"", screens[4]);
            Assert.Contains("Label #connectionText \"No connection\"", screens[4]);

            // The choices are kept: the next start goes straight to the login screen.
            var again = GameProcess.Screens(game.Play("until #chooseGuest; screen"));
            Assert.DoesNotContain("#firstLanguagePrompt", again[0]);
            Assert.DoesNotContain("#consentPrompt", again[0]);
            Assert.Contains("Button #chooseGuest", again[0]);
        }

        [Fact]
        public void HomeScreenOfflineOpensWhatNeedsNoServer()
        {
            using var game = new GameProcess();
            var screens = GameProcess.Screens(game.Play(ToHome + "; until only training; screen; click navShop; until #messageAction; screen; click closeDialog; click arenaInfo; until #arenaDetails; screen; "
                + "click closeDialog; click settingsButton; click settingsTab_account; until #accountStatus; screen; click settingsClose; "
                + "click playButton; until #cardName; screen; click groupChangeMode; until #mapName; screen"));
            Assert.Contains("Label #connectionStatus \"Offline\"", screens[0]);
            Assert.Contains("Label #connectionHint \"Offline: only training is available.\"", screens[0]);
            Assert.Contains("Label #dialogTitle \"Needs a connection\"", screens[1]);
            Assert.Contains("Button #messageAction \"Reconnect\"", screens[1]);
            Assert.Contains("VisualElement #arenaPanel", screens[2]);
            Assert.Contains("Label #arenaDetails \"A ruined outpost by the salt bay.", screens[2]);
            Assert.Contains("Label #accountName \"Tester\"", screens[3]);
            Assert.Contains("Label #accountStatus \"No connection\"", screens[3]);
            Assert.Contains("Button #groupMain", screens[4]);
            Assert.Contains("Label #cardName \"Tester\"", screens[4]);
            Assert.Contains("VisualElement #modePanel", screens[5]);
            Assert.Contains("Button #trainingFormat4 \"You and 3 bots\"", screens[5]);
            Assert.Contains("Label #mapName \"Heart of the Rift\"", screens[5]);
        }

        /// <summary>
        /// A solo training chosen in the modes, sped up to ×4; the tavern, moving, inspecting and selling a hero, the
        /// hero book and the pause; the waves then run through the crystal to the result, and the result goes home.
        /// </summary>
        [Fact]
        public void TrainingFromTheHomeScreenIsPlayedToItsResult()
        {
            using var game = new GameProcess();
            // The first hero goes to cell 22, at (920, 470) on screen; bench slot 0 is at (401, 142).
            var commands = ToHome + "; click playButton; click groupChangeMode; click withoutAI; click confirmMode; click groupMain; "
                + "click Guild basket; click Tavern refresh; click Tavern freeze; until Locked; screen; click Tavern freeze; "
                + "click Tavern buy 0; click Tavern close; until \"1/6\"; screen; "
                + "drag 920 470 401 142; until \"0/6\"; screen; drag 401 142 920 470; until \"1/6\"; tap 920 470; until Sell hero; screen; click Close hero; "
                + "click Hero book; until Book tab 1; screen; click Close hero book; click Training pause; until Paused; screen; click Training pause; wait 0.2; "
                + "key Equals; wait 0.1; key Equals; wait 0.1; click Ready for wave";
            // Once the first wave is over the hero is sold; every wave after it leaks into the crystal.
            for (var i = 0; i < 20; i++) commands += "; wait 2; tap 920 470; wait 0.1; click? Sell hero; click? Ready for wave";
            var screens = GameProcess.Screens(game.Play(commands + "; until \"Defeat\"; screen; click Result main menu; until #playButton; screen"));

            Assert.Contains("button Tavern freeze \"Locked\"", screens[0]);
            Assert.Contains("text \"400\"", screens[0]);
            Assert.Contains("text \"1/6\"", screens[1]);
            Assert.Contains("text \"0/6\"", screens[2]);
            Assert.DoesNotContain("button Bench slot 0 \"+\"", screens[2]);
            Assert.Contains("button Sell hero \"Sell\"", screens[3]);
            Assert.Contains("button Book tab 1 \"Alliances\"", screens[4]);
            Assert.Contains("text \"Paused\"", screens[5]);
            Assert.Contains("text \"Defeat\"", screens[6]);
            Assert.Contains("button Result main menu \"Main menu\"", screens[6]);
            Assert.Contains("Button #playButton \"Play\"", screens[7]);
        }

        /// <summary>
        /// A training against one bot, started by choosing its arena, at ×4 with every offered hero hired: the wave-3
        /// boss drops an item into the backpack. An item to wear is dragged up onto the first hero and is then worn (its
        /// details offer to take it off); a consumable (a few drops in a hundred) is used from its details, its hero
        /// joining the bench. The guild is then upgraded, and after wave 5 an augment is chosen from the offered cards.
        /// </summary>
        [Fact]
        public void TrainingBossItemIsPutOnAHeroOrUsed()
        {
            using var game = new GameProcess();
            var commands = ToHome + "; click playButton; click groupChangeMode; click trainingFormat2; click Old Fort; until Guild basket; "
                + "key Equals; wait 0.1; key Equals; wait 0.1";
            const string HireAll = "; click Guild basket; click Tavern buy 0; click? Tavern buy 1; click? Tavern buy 2; click Tavern close; click Ready for wave; wait 15";
            for (var wave = 0; wave < 3; wave++) commands += HireAll;
            // A worn item moves behind those still in the backpack, so both places are opened.
            commands += "; click Backpack button; until Backpack item 0; screen; drag 269 222 274 568; wait 0.5; "
                + "click? Backpack item 1; wait 0.3; screen; click? Close item details; click Backpack item 0; until Backpack item details; screen; "
                + "click? Backpack use; wait 0.3; click? Random hero; click? Vespa; wait 0.5; click Backpack button; until Backpack items; screen; "
                + "click Close backpack; click Guild basket; until Guild level 1; screen; click Tavern upgrade; until you \"Level 2\"; screen" + HireAll + HireAll + "; until Choose an augment; screen";
            // A card that needs a class or race asks for it; a recruit with no free place is refused, so the next is taken.
            const string Pick = "wait 0.3; click? Augment class guardians; click? Augment race humans; wait 0.3";
            var screens = GameProcess.Screens(game.Play(commands + "; click Augment card 0; " + Pick + "; click? Augment card 1; " + Pick
                + "; click Top augments; until Your augments; screen"));
            Assert.Contains("button Player bot-1", screens[0]);
            Assert.Contains("text \"Old fort\"", screens[0]);
            Assert.Contains("button Backpack item 0", screens[0]);
            int Packed(string screen) => int.Parse(Regex.Match(screen, "Backpack button \"(\\d+)/15\"").Groups[1].Value);
            Assert.True(screens[1].Contains("button Backpack unequip") || screens[2].Contains("button Backpack unequip")
                || screens[2].Contains("button Backpack use") && Packed(screens[3]) == Packed(screens[0]) - 1, screens[2]);

            Assert.Contains("text \"Guild level 1\"", screens[4]);
            Assert.Contains("text \"Guild level 2\"", screens[5]);
            Assert.Contains("button Player you \"Level 2\"", screens[5]);

            Assert.Contains("text \"Choose an augment\"", screens[6]);
            Assert.Contains("button Top augments \"0\"", screens[6]);
            string Card(int index) => Regex.Match(screens[6], "button Augment card " + index + " \"([^\"]+)\"").Groups[1].Value;
            Assert.Contains("button Top augments \"1\"", screens[7]);
            Assert.Contains("text \"Your augments\"", screens[7]);
            // A card that asked for a class or race is listed with it ("Banner · Guardians").
            Assert.True(screens[7].Contains("text \"" + Card(0)) || screens[7].Contains("text \"" + Card(1)), screens[6] + screens[7]);
        }

        [Fact]
        public void TutorialStartsAfterSignInAndSkippedStaysSkipped()
        {
            using var game = new GameProcess();
            var screens = GameProcess.Screens(game.Play("click confirmLanguage; click consentPrivacy; click consentContinue; "
                + "click chooseGuest; type guestNickname Tester; click submitGuest; until Welcome!; screen; click Skip tutorial; until Tutorial button Skip; screen; click Skip; until #playButton; screen"));
            Assert.Contains("text \"1/33\"", screens[0]);
            Assert.Contains("text \"Welcome! Let's learn to defend the crystal.\"", screens[0]);
            Assert.Contains("button Tutorial button Skip \"Skip\"", screens[1]);
            Assert.Contains("Button #playButton", screens[2]);

            // The next start enters the home screen from the login splash, with no tutorial.
            var again = GameProcess.Screens(game.Play("until Welcome, Tester; screen; click welcomeText; until #playButton; screen"));
            Assert.Contains("Label #welcomeText \"Welcome, Tester!\"", again[0]);
            Assert.Contains("Button #playButton", again[1]);
            Assert.DoesNotContain("/33\"", again[1]);
        }

        /// <summary>
        /// The scripted first battle played through its steps against the server: hires, the merge and Mira moved,
        /// an emote, the camera, the damage window, alliances, the hero book, the opponent's field, a guild upgrade,
        /// three waves and the boss's item put on Bran. The finish is reported, and the server grants its reward.
        /// </summary>
        [Fact]
        public void TutorialPlayedToItsFinishIsReportedToTheServer()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            // The seed is fixed: Mira stands at (680, 591), the free scripted cell at (760, 292); the item card is
            // taken at its lower edge, so the drag onto Bran goes up more than sideways, as an item drag must. A step
            // ignores taps in its first 0.45 s; a wave's step comes once it is over, the boss's item in the last wave.
            var steps = string.Join("; wait 0.5; ", "click confirmLanguage; click consentPrivacy; click consentContinue; "
                + "click chooseGuest; type guestNickname Pupil; click submitGuest; until Welcome!; wait 0.5; click Tutorial shade",
                "click Guild basket", "click Tavern buy 0", "click Tutorial shade", "click Guild basket", "click Tavern buy 1", "click Tutorial shade",
                "click Player you", "click Battle emotion slot 0", "click Camera mode", "click Camera mode", "click Ready for wave; until \"12/33\"",
                "click Tutorial shade", "click Hero damage", "click Close damage", "click Guild basket", "click Tavern buy 0", "click Tutorial shade",
                "click Guild basket", "click Tavern buy 1", "drag 680 591 760 292", "click Tutorial shade", "click Alliance overlay", "click Alliance overlay",
                "click Hero book", "click Book sort 1", "click Book tab 1", "click Close hero book", "click Ready for wave; until \"27/33\"",
                "click Player tutorial-ai", "click Return to own field", "click Guild basket", "click Tavern upgrade", "click Ready for wave; until \"31/33\"; until Ready for wave",
                "click Tutorial shade", "click Backpack button", "drag 335 160 643 568; until Winter Watch; screen; click Tutorial button Main menu; until 1,050; screen");
            var screens = GameProcess.Screens(game.Play(steps));
            Assert.Contains("text \"Tutorial complete\"", screens[0]);
            Assert.Contains("text \"Reward: 50 coins\"", screens[0]);
            Assert.Contains("text \"Reward: Winter Watch\"", screens[0]);
            Assert.Contains("Button #playButton", screens[1]);
            Assert.Contains("#coinBalance \"1,050\"", screens[1]);
            var progress = server.Call("/api/bootstrap", ServerHttpTests.TokenOf(game)).GetProperty("progress");
            Assert.Equal("done", progress.GetProperty("tutorial").GetString());
            Assert.Contains("bran_winter", progress.GetProperty("skins").EnumerateArray().Select(s => s.GetString()));
        }

        [Fact]
        public void SettingsChangedAreKeptAcrossARestart()
        {
            using var game = new GameProcess();
            var screens = GameProcess.Screens(game.Play("click confirmLanguage; click consentPrivacy; click consentContinue; click loginSettings; "
                + "click pingSwitch; click settingsTab_sound; type soundMaster 2; click settingsTab_controls; click controlsKey_Guild; wait 0.2; key G; wait 0.2; "
                + "click settingsTab_training; type trainingPreparation 0; click settingsTab_display; click displayMode3; click displayConfirmKeep; "
                + "type displayResolution 0; until #displayConfirmText; screen; click displayConfirmRevert; until 1600×900; screen"));
            Assert.Contains("Label #displayConfirmText \"Keep these display settings?", screens[0]);
            Assert.Contains("Label #displayResolutionValue \"1280×720\"", screens[0]);
            Assert.Contains("Label #displayResolutionValue \"1600×900\"", screens[1]);

            var again = GameProcess.Screens(game.Play("click loginSettings; until #pingSwitchCaption; screen; click settingsTab_sound; screen; click settingsTab_controls; screen; "
                + "click settingsTab_training; screen; click settingsTab_display; screen"));
            Assert.Contains("Label #pingSwitchCaption \"On\"", again[0]);
            Assert.Contains("SliderInt #soundMaster = 2", again[1]);
            Assert.Contains("Button #controlsKey_Guild \"G\"", again[2]);
            Assert.Contains("SliderInt #trainingPreparation = 0", again[3]);
            Assert.Contains("Label #displayResolutionValue \"1600×900\"", again[4]);
            Assert.Contains("\"display.mode\": 3", File.ReadAllText(Path.Combine(game.DataPath, "PlayerPrefs.json")));
        }

        [Fact]
        public void DemoSwitchStartsItsBattleAndCaptureSwitchWritesTheScreen()
        {
            using var game = new GameProcess();
            var capture = Path.Combine(game.DataPath, "capture.png");
            var screens = GameProcess.Screens(game.Play("until \"6/6\"; wait 4.5; screen", "-td-demo", "-td-capture", capture));
            Assert.Contains("canvas Mobile interface", screens[0]);
            Assert.Contains("text \"6/6\"", screens[0]);
            var png = File.ReadAllBytes(capture);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        }

        [Fact]
        public void PhoneLayoutAndContentEndpointSwitches()
        {
            using var game = new GameProcess();
            var screens = GameProcess.Screens(game.Play("until #chooseGuest; screen", "-phone-layout", "-content-endpoint", "http://127.0.0.1:9"));
            Assert.Contains("panel LoginPanelSettings (phone)", screens[0]);
            Assert.Contains("[Content] content host http://127.0.0.1:9 (-content-endpoint)", game.Log);
            // Unreachable, the host leaves the built-in catalog in place.
            Assert.Contains("the built-in catalog stays", game.Log);
        }
    }
}
