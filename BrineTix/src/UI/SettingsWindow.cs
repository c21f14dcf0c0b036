/*
 * Builds the game's settings window as a single UI Toolkit element. The constructor lays out a
 * header, a scrolling page area and a tab column, then adds one page per tab. The display and
 * controls tabs are added only when their stores report Available. Each page pushes closures into
 * the shared refreshers list. Every control callback writes its preference store and then calls
 * Refresh, which runs all the closures so each control repaints from the stores. Open picks the
 * place and tab, Back and Close unwind the window and its dialogs in a fixed order, and the
 * display-revert, quit and HD-pack dialogs are built lazily as shades that stay hidden through the
 * is-hidden class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;
using RiftText = BrineTix.Localization.RiftText;

namespace BrineTix.UI
{
    /// <summary>The application's settings window.</summary>
    public sealed class SettingsWindow : VisualElement
    {
        /// <summary>
        /// Opened fires only when Open finds the window closed, not on a repeated Open while it is
        /// already showing. Closed fires at the end of Close, after IsOpen is false and the window
        /// is hidden.
        /// </summary>
        public event Action Opened;
        public event Action Closed;
        /// <summary>
        /// Raised by either emote switch on the general page, after the preference has been flipped
        /// and the window refreshed.
        /// </summary>
        public event Action EmotesChanged;
        /// <summary>
        /// Both training events carry the chosen value. Neither is raised while place is
        /// OnlineMatch, because the training callbacks return before touching the preference.
        /// </summary>
        public event Action<int> TrainingSpeedChanged;
        public event Action<int> TrainingPreparationChanged;
        /// <summary>Raised when the reader picks a different tab.</summary>
        public event Action<string> TabChanged;
        /// <summary>Raised when "Replay the tutorial" is pressed; the host owns the tutorial.</summary>
        public event Action TutorialRequested;
        /// <summary>Raised when the patch notes button is pressed; the host owns the notes.</summary>
        public event Action PatchNotesRequested;

        /// <summary>Asked by the general page whether there are patch notes to show.</summary>
        public Func<bool> PatchNotesAvailable;

        /// <summary>
        /// Tab ids accepted by Open, Select and Has. These two tabs exist only when
        /// DisplaySettings.Available and Controls.Available are true at construction; otherwise
        /// Select falls back to the general tab.
        /// </summary>
        public const string ControlsTab = "controls";
        public const string DisplayTab = "display";

        // --- Controls page ---

        static readonly HotkeyAction[] ControlRowsBefore =
        {
            HotkeyAction.Guild, HotkeyAction.Backpack, HotkeyAction.Camera, HotkeyAction.Damage,
            HotkeyAction.Ready, HotkeyAction.TavernRefresh, HotkeyAction.HeroBook,
        };
        /// <summary>
        /// BuildControls lays out ControlRowsBefore, then the eight-slot players row, then
        /// ControlRowsAfter. Reordering either array reorders the page, and the last entry of
        /// ControlRowsAfter is the row that receives the --last class.
        /// </summary>
        static readonly HotkeyAction[] ControlRowsAfter =
        {
            HotkeyAction.Emotes, HotkeyAction.Pause, HotkeyAction.SpeedUp, HotkeyAction.SpeedDown,
        };

        /// <summary>
        /// Filled by KeyButton while rows are built: eleven single rows plus the eight player cells
        /// give nineteen entries. RefreshControls walks this map, so only actions with a built
        /// button are ever repainted.
        /// </summary>
        readonly Dictionary<HotkeyAction, Button> keyButtons = new();
        /// <summary>
        /// Stays null until BuildControls runs. RefreshControls and StopKeyCapture treat null as
        /// meaning the controls page does not exist.
        /// </summary>
        Label controlsNote;
        /// <summary>
        /// The localization key for the note above the keys; null means the default lead text. The
        /// args factory is invoked on every RefreshControls, so names such as ActionName are read
        /// at repaint time rather than fixed when the message is set.
        /// </summary>
        string controlsMessage;
        Func<object[]> controlsMessageArgs;
        // Frame in which something was cleared or assigned. Releasing the mouse on the
        // button that captured the key fires Clicked just AFTER the key event, and without
        // this the click would instantly reopen the capture.
        int keyClickGuardFrame = -10;

        /// <summary>
        /// Any value not listed falls to the shared player key, and that covers the eight player
        /// slots. ActionName then supplies the slot number as the argument for that key.
        /// </summary>
        public static string ActionKey(HotkeyAction action) => action switch
        {
            HotkeyAction.Guild => "settings.controls.guild",
            HotkeyAction.Backpack => "settings.controls.backpack",
            HotkeyAction.Camera => "settings.controls.camera",
            HotkeyAction.Damage => "settings.controls.damage",
            HotkeyAction.Ready => "settings.controls.ready",
            HotkeyAction.TavernRefresh => "settings.controls.tavern_refresh",
            HotkeyAction.HeroBook => "settings.controls.hero_book",
            HotkeyAction.Emotes => "settings.controls.emotes",
            HotkeyAction.Pause => "settings.controls.pause",
            HotkeyAction.SpeedUp => "settings.controls.speed_up",
            HotkeyAction.SpeedDown => "settings.controls.speed_down",
            _ => "settings.controls.player",
        };

        /// <summary>
        /// Controls.PlayerIndex is negative for actions that are not player slots, and those use
        /// their own key. For a player slot it is zero-based, so an index of 0 renders the player
        /// text with 1 and an index of 7 with 8.
        /// </summary>
        public static string ActionName(HotkeyAction action)
        {
            int player = Controls.PlayerIndex(action);
            if (player < 0) return RiftText.Get(ActionKey(action));
            return RiftText.Get("settings.controls.player", player + 1);
        }

        VisualElement BuildControls()
        {
            VisualElement page = Page();

            // The note starts empty. RefreshControls binds its text later from controlsMessage,
            // falling back to the lead key.
            controlsNote = Note("");
            controlsNote.name = "controlsNote";
            controlsNote.AddToClassList("settings-note--lead");
            page.Add(controlsNote);

            // Flips the hint preference and repaints the whole window, not just this page.
            var hints = new Switch("controlsHintsSwitch", () =>
            {
                Controls.ShowHints = !Controls.ShowHints;
                Refresh();
            }, localization, "common.on", "common.off");
            SettingsCard hintsCard = LocalizedCard("eye", "settings.controls.hints", "settings.controls.hints_note", hints);
            hintsCard.name = "controlsHintsCard";
            page.Add(hintsCard);

            var keys = new VisualElement { name = "controlsKeys" };
            keys.AddToClassList("settings-keys");
            foreach (HotkeyAction action in ControlRowsBefore)
                keys.Add(KeyRow(action));
            keys.Add(PlayersRow());
            foreach (HotkeyAction action in ControlRowsAfter)
                keys.Add(KeyRow(action));
            // Marks whatever child is last once all rows are in, which with the arrays as they are
            // is the SpeedDown row.
            keys[keys.childCount - 1].AddToClassList("settings-key-row--last");
            page.Add(keys);

            var footer = new VisualElement();
            footer.AddToClassList("settings-keys-footer");
            var reset = new StandardButton { name = "controlsReset" };
            localization.Bind(reset, "settings.controls.reset");
            reset.AddToClassList("settings-keys-reset");
            // A capture under way is cancelled before defaults are restored, so the repaint shows
            // the restored keys with no button left in the capturing state. The reset_done note
            // appears on the Refresh that follows.
            reset.clicked += () =>
            {
                Controls.CancelCapture();
                Controls.ResetDefaults();
                ShowControlsMessage("settings.controls.reset_done", null);
                Refresh();
            };
            footer.Add(reset);
            page.Add(footer);

            // This refresher is checked on every Refresh and does nothing while Controls reports
            // itself unavailable.
            refreshers.Add(() =>
            {
                if (!Controls.Available) return;
                hints.Show(Controls.ShowHints);
                RefreshControls();
            });
            return page;
        }

        VisualElement KeyRow(HotkeyAction action)
        {
            // Row and label names carry the enum name, for example controlsRow_Guild and
            // controlsName_Guild, so each row has a distinct element name.
            var row = new VisualElement { name = "controlsRow_" + action };
            row.AddToClassList("settings-key-row");
            var label = new Label { name = "controlsName_" + action };
            label.AddToClassList("settings-key-name");
            localization.Bind(label, ActionKey(action));
            row.Add(label);
            row.Add(KeyButton(action));
            return row;
        }

        VisualElement PlayersRow()
        {
            var row = new VisualElement { name = "controlsRow_Players" };
            row.AddToClassList("settings-key-row");
            row.AddToClassList("settings-key-row--players");

            var text = new VisualElement();
            text.AddToClassList("settings-key-text");
            var label = new Label { name = "controlsName_Players" };
            label.AddToClassList("settings-key-name");
            localization.Bind(label, "settings.controls.players");
            var note = new Label { name = "controlsNote_Players" };
            note.AddToClassList("settings-key-note");
            localization.Bind(note, "settings.controls.players_note");
            text.Add(label);
            text.Add(note);
            row.Add(text);

            var cells = new VisualElement();
            cells.AddToClassList("settings-key-cells");
            // One cell per player slot. HotkeyAction.Player1 + i takes the slot actions by enum
            // position, so i = 0 gives Player1 and i = 7 gives the action seven places after it.
            for (int i = 0; i < 8; i++)
            {
                var cell = new VisualElement();
                cell.AddToClassList("settings-key-cell");
                // The visible slot number is 1-based, while i counts from 0.
                var place = new Label((i + 1).ToString());
                place.AddToClassList("settings-key-place");
                cell.Add(place);
                Button button = KeyButton(HotkeyAction.Player1 + i);
                button.AddToClassList("settings-key--small");
                cell.Add(button);
                cells.Add(cell);
            }
            row.Add(cells);
            return row;
        }

        /// <summary>
        /// Clicking starts or stops the capture for this action. Registering in keyButtons
        /// overwrites any earlier button stored for the same action.
        /// </summary>
        Button KeyButton(HotkeyAction action)
        {
            var button = new Button { name = "controlsKey_" + action };
            button.AddToClassList("settings-key");
            button.clicked += () => StartKeyCapture(action);
            keyButtons[action] = button;
            return button;
        }

        void StartKeyCapture(HotkeyAction action)
        {
            // KeyCaptured stores the frame in which a key was taken, and a click in that frame or
            // the next is ignored. For example, with a capture in frame 100, clicks in frames 100
            // and 101 are dropped and a click in 102 goes through. The initial -10 lets every real
            // frame pass.
            if (Time.frameCount <= keyClickGuardFrame + 1) return;
            // Clicking the button whose key is being taken ends the capture instead of restarting
            // it.
            if (Controls.Capturing == action)
            {
                StopKeyCapture();
                return;
            }
            // Only one capture runs at a time: any other capture is cancelled before this one
            // begins.
            Controls.CancelCapture();
            keyButtons[action].Blur();
            // Controls reports the pressed key through the callback. The lambda fixes the action,
            // so the result is applied to the row that was clicked even if another row is clicked
            // later.
            Controls.BeginCapture(action, key => KeyCaptured(action, key));
            // The message takes a factory rather than a value, so the action name is looked up
            // each time the note is repainted.
            ShowControlsMessage("settings.controls.capture", () => new object[] { ActionName(action) });
            RefreshControls();
        }

        /// <summary>Takes the key pressed while capturing; <see cref="KeyCode.None"/> clears the binding.</summary>
        public void KeyCaptured(HotkeyAction action, KeyCode key)
        {
            // Records the frame that StartKeyCapture's guard compares against, so the mouse-up
            // that follows the key press does not restart the capture.
            keyClickGuardFrame = Time.frameCount;
            // KeyCode.None is the clear request: the action is left unbound and the note names it.
            if (key == KeyCode.None)
            {
                Controls.Clear(action);
                ShowControlsMessage("settings.controls.cleared", () => new object[] { ActionName(action) });
            }
            else
            {
                // Assign returns a Change. When swapped names another action, a swappedKey of None
                // selects the moved message; any other key selects the swapped message, which also
                // shows that key.
                Controls.Change change = Controls.Assign(action, key);
                // The pattern both tests swapped for a value and unwraps it into other, the action
                // named in the message.
                if (change.swapped is HotkeyAction other)
                {
                    KeyCode swappedKey = change.swappedKey;
                    if (swappedKey == KeyCode.None)
                        ShowControlsMessage("settings.controls.moved",
                            () => new object[] { Controls.Caption(change.key), ActionName(other) });
                    else
                        ShowControlsMessage("settings.controls.swapped",
                            () => new object[] { Controls.Caption(change.key), ActionName(other), Controls.Caption(swappedKey) });
                }
                else
                {
                    // A plain assignment with no other action involved clears the note back to the
                    // lead text.
                    ShowControlsMessage(null, null);
                }
            }
            // The toggle sound plays for both a clear and an assignment.
            GameAudio.Play("ui_toggle", 1f);
            RefreshControls();
        }

        void StopKeyCapture()
        {
            // Does nothing when no capture is running, which lets Select and Close call it
            // unconditionally.
            if (!Controls.Capturing.HasValue) return;
            Controls.CancelCapture();
            ShowControlsMessage(null, null);
            // RefreshControls is skipped when the controls page was never built.
            if (controlsNote != null) RefreshControls();
        }

        /// <summary>
        /// Only stores the message. It appears on the next RefreshControls, which every caller
        /// triggers directly or through Refresh.
        /// </summary>
        void ShowControlsMessage(string key, Func<object[]> args)
        {
            controlsMessage = key;
            controlsMessageArgs = args;
        }

        /// <summary>
        /// Repaints the note and then every key button. The warning class is on only for the
        /// swapped, moved and cleared messages. Each button shows press_key while capturing,
        /// is-empty when idle and unbound, localized names for Space and Return, and the Controls
        /// caption for any other key.
        /// </summary>
        void RefreshControls()
        {
            if (controlsNote == null) return;
            localization.Bind(controlsNote, controlsMessage ?? "settings.controls.lead", "text",
                controlsMessageArgs?.Invoke() ?? Array.Empty<object>());
            controlsNote.EnableInClassList("settings-note--warning",
                controlsMessage == "settings.controls.swapped"
                || controlsMessage == "settings.controls.moved"
                || controlsMessage == "settings.controls.cleared");

            foreach (var pair in keyButtons)
            {
                Button button = pair.Value;
                KeyCode key = Controls.Get(pair.Key);
                bool capturing = Controls.Capturing == pair.Key;
                button.EnableInClassList("is-capturing", capturing);
                // is-empty is never set on the capturing button, even when its action has no key
                // yet.
                button.EnableInClassList("is-empty", !capturing && key == KeyCode.None);
                if (capturing)
                    localization.Bind(button, "settings.controls.press_key");
                else if (key == KeyCode.Space)
                    localization.Bind(button, "settings.controls.key_space");
                else if (key == KeyCode.Return)
                    localization.Bind(button, "settings.controls.key_enter");
                else
                {
                    // The button may still carry a binding from press_key or the space or enter
                    // labels. That binding is cleared before the literal caption is written.
                    localization.Clear(button.name, "text");
                    button.text = Controls.Caption(key);
                }
            }
        }

        // While a key is being taken, keyboard navigation must not also act on it.
        void HoldNavigationWhileCapturing()
        {
            // These handlers are registered in the trickle-down phase on the window root, so they
            // run before the event reaches the focused child. StopImmediatePropagation then keeps
            // every later handler from seeing the key while Controls.KeyboardTaken, including the
            // window's own Escape handler, which listens in the bubble phase.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (Controls.KeyboardTaken) evt.StopImmediatePropagation();
            }, TrickleDown.TrickleDown);
            // Navigation submit, move and cancel events are held the same way, so arrows, submit
            // and cancel do not move focus or trigger buttons while a key is being taken.
            RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                if (Controls.KeyboardTaken) evt.StopImmediatePropagation();
            }, TrickleDown.TrickleDown);
            RegisterCallback<NavigationMoveEvent>(evt =>
            {
                if (Controls.KeyboardTaken) evt.StopImmediatePropagation();
            }, TrickleDown.TrickleDown);
            RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (Controls.KeyboardTaken) evt.StopImmediatePropagation();
            }, TrickleDown.TrickleDown);
        }

        // --- Display page ---

        const long ResolutionDelayMs = 500;

        /// <summary>
        /// Stays null until the first RefreshResolution, which builds the slider once the list of
        /// sizes is known.
        /// </summary>
        Steps resolutionSteps;
        VisualElement resolutionHolder;
        (int width, int height)[] resolutionOptions = Array.Empty<(int, int)>();
        (int width, int height)? pendingResolution;
        // Applies the chosen size once the slider has rested; created on first use.
        IVisualElementScheduledItem resolutionApply;

        /// <summary>
        /// Built by EnsureDisplayDialog the first time AskDisplay finds DisplaySettings.Confirming
        /// true. Every later use checks displayShade for null first.
        /// </summary>
        VisualElement displayShade;
        Label displayText;
        StandardButton displayKeep;
        StandardButton displayRevert;
        /// <summary>
        /// Polls UpdateDisplayDialog every 100 ms while the revert dialog is shown. It is paused,
        /// not disposed, when the dialog hides.
        /// </summary>
        IVisualElementScheduledItem displayTicker;

        /// <summary>True while the revert dialog is on screen.</summary>
        public bool DisplayConfirmOpen => displayShade != null && !displayShade.ClassListContains("is-hidden");

        /// <summary>
        /// The display page has three cards: the window mode choice, a resolution slider rebuilt
        /// whenever the size list changes, and a vsync switch. The mode and resolution controls
        /// route through AskDisplay, so a change that DisplaySettings wants confirmed raises the
        /// revert dialog.
        /// </summary>
        VisualElement BuildDisplay()
        {
            VisualElement page = Page();

            // The modes become ints because Choice works on int values; each value is cast back to
            // FullScreenMode in the callbacks.
            var modes = DisplaySettings.Modes.Select(m => (int)m).ToArray();
            // The caption function returns empty text. The visible label comes from the localize
            // callback, which binds mode_ plus ModeKey.
            var mode = new Choice("displayMode", modes,
                _ => "",
                value =>
                {
                    // SetMode runs first; AskDisplay then opens the revert dialog if
                    // DisplaySettings has entered its confirming state.
                    DisplaySettings.SetMode((FullScreenMode)value);
                    AskDisplay();
                },
                (button, value) => localization.Bind(button,
                    "settings.display.mode_" + ModeKey((FullScreenMode)value)));
            SettingsCard modeCard = LocalizedCard("expand", "settings.display.mode", "settings.display.mode_note", mode);
            modeCard.name = "displayModeCard";
            modeCard.AddToClassList("settings-card--stacked");
            modeCard.AddToClassList("settings-card--choices");
            mode.AddToClassList("settings-choices--wide");
            page.Add(modeCard);

            // Rebuilt whenever the live list of sizes changes, because a monitor is allowed
            // to appear or lose a mode while the game is already running full screen.
            resolutionHolder = new VisualElement { name = "displayResolutionHolder" };
            SettingsCard resolutionCard = LocalizedCard("monitor", "settings.display.resolution", "settings.display.resolution_note", resolutionHolder);
            resolutionCard.name = "displayResolutionCard";
            resolutionCard.AddToClassList("settings-card--stacked");
            resolutionCard.AddToClassList("settings-card--choices");
            page.Add(resolutionCard);

            // Toggling vsync also repaints the graphics page, whose frame-rate choice is disabled
            // on desktop while vsync is on.
            var vsync = new Switch("displayVSyncSwitch", () =>
            {
                DisplaySettings.SetVSync(!DisplaySettings.VSync);
                Refresh();
            }, localization, "common.on", "common.off");
            SettingsCard vsyncCard = LocalizedCard("clock", "settings.display.vsync", "settings.display.vsync_note", vsync);
            vsyncCard.name = "displayVSyncCard";
            page.Add(vsyncCard);

            // The whole display refresher is skipped when DisplaySettings is unavailable.
            refreshers.Add(() =>
            {
                if (!DisplaySettings.Available) return;
                mode.Show((int)DisplaySettings.Mode);
                RefreshResolution();
                bool vsyncOn = DisplaySettings.VSync;
                vsync.Show(vsyncOn);
            });
            return page;
        }

        /// <summary>
        /// Any mode other than Windowed and ExclusiveFullScreen, including FullScreenWindow and
        /// MaximizedWindow, uses the borderless label.
        /// </summary>
        static string ModeKey(FullScreenMode mode) => mode switch
        {
            FullScreenMode.Windowed => "windowed",
            FullScreenMode.ExclusiveFullScreen => "exclusive",
            _ => "borderless",
        };

        /// <summary>
        /// The Steps slider is rebuilt only when it does not exist yet or the live list differs
        /// element by element from the cached one. The shown position then follows a pending choice
        /// if there is one, so the slider does not jump back during the delay. A size missing from
        /// the list shows the last option: with options (1280,720) and (1920,1080) and a current
        /// size of (1600,900), IndexOf gives -1 and position 1 is shown.
        /// </summary>
        void RefreshResolution()
        {
            var options = DisplaySettings.Options;
            if (resolutionSteps == null || !options.SequenceEqual(resolutionOptions))
            {
                resolutionOptions = options;
                resolutionHolder.Clear();
                // The slider values are positions 0 to n-1 in resolutionOptions, because Steps
                // handles ints. Its caption reads resolutionOptions at paint time.
                var indices = Enumerable.Range(0, options.Length).ToArray();
                resolutionSteps = new Steps("displayResolution", indices,
                    i => ResolutionChoice.Caption(resolutionOptions[i]), ChooseResolution);
                resolutionSteps.AddToClassList("settings-steps--resolution");
                resolutionHolder.Add(resolutionSteps);
            }

            (int width, int height) shown = pendingResolution ?? DisplaySettings.Size;
            int current = Array.IndexOf(resolutionOptions, shown);
            resolutionSteps.Show(current >= 0 ? current : resolutionOptions.Length - 1);
        }

        /// <summary>
        /// Every call restarts the single scheduled item at 500 ms. Dragging across several sizes
        /// therefore applies only the one the slider rests on.
        /// </summary>
        void ChooseResolution(int index)
        {
            // An index outside the current list is dropped without changing the pending size.
            if (index < 0 || index >= resolutionOptions.Length) return;
            pendingResolution = resolutionOptions[index];
            if (resolutionApply == null)
                resolutionApply = schedule.Execute(ApplyPendingResolution);
            resolutionApply.ExecuteLater(ResolutionDelayMs);
        }

        /// <summary>Applies the size the reader stopped on. Also called directly by tests.</summary>
        public void ApplyPendingResolution()
        {
            // Does nothing when no size is pending. Clearing pendingResolution first makes
            // RefreshResolution show the applied size from then on.
            if (pendingResolution is not (int width, int height)) return;
            pendingResolution = null;
            // Pausing stops a run that is still scheduled. If it did fire, the null pending value
            // would make it return at once.
            resolutionApply?.Pause();
            DisplaySettings.SetResolution(width, height);
            AskDisplay();
        }

        /// <summary>
        /// Builds the revert dialog once: a hidden shade holding a title, a countdown line and
        /// Revert and Keep buttons. It is added as a child of the window, so it is laid over the
        /// frame.
        /// </summary>
        void EnsureDisplayDialog()
        {
            if (displayShade != null) return;

            displayShade = new VisualElement { name = "displayConfirmShade" };
            displayShade.AddToClassList("settings-dialog-shade");
            displayShade.AddToClassList("is-hidden");
            var card = new VisualElement { name = "displayConfirm" };
            card.AddToClassList("settings-dialog");
            displayShade.Add(card);

            var title = new Label { name = "displayConfirmTitle" };
            title.AddToClassList("settings-dialog-title");
            card.Add(title);
            localization.Bind(title, "settings.display.confirm.title");

            displayText = new Label { name = "displayConfirmText" };
            displayText.AddToClassList("settings-dialog-text");
            card.Add(displayText);

            var buttons = new VisualElement();
            buttons.AddToClassList("settings-dialog-buttons");
            card.Add(buttons);

            displayRevert = new StandardButton { name = "displayConfirmRevert" };
            localization.Bind(displayRevert, "settings.display.confirm.revert");
            buttons.Add(displayRevert);
            displayKeep = new StandardButton { name = "displayConfirmKeep" };
            displayKeep.AddToClassList("settings-dialog-confirm");
            localization.Bind(displayKeep, "settings.display.confirm.keep");
            buttons.Add(displayKeep);

            // Both buttons act on DisplaySettings and then call UpdateDisplayDialog. That call
            // hides the shade and refreshes once Confirming is false.
            displayRevert.clicked += () =>
            {
                DisplaySettings.Revert();
                UpdateDisplayDialog();
            };
            displayKeep.clicked += () =>
            {
                DisplaySettings.Keep();
                UpdateDisplayDialog();
            };

            Add(displayShade);
        }

        /// <summary>
        /// Opens the revert dialog only while DisplaySettings.Confirming, then always runs
        /// UpdateDisplayDialog. A change that needs no confirmation still repaints the page through
        /// that call.
        /// </summary>
        void AskDisplay()
        {
            if (DisplaySettings.Confirming)
            {
                EnsureDisplayDialog();
                // Read before is-hidden is removed, so Keep takes focus only on the first opening,
                // not when another change arrives while the dialog is already up.
                bool openedNow = !DisplayConfirmOpen;
                displayShade.RemoveFromClassList("is-hidden");
                displayShade.BringToFront();
                if (displayTicker == null)
                    displayTicker = displayShade.schedule.Execute(UpdateDisplayDialog).Every(100);
                displayTicker.Resume();
                if (openedNow) displayKeep.Focus();
                // The countdown hinges on an integer; forget the cache when it (re)opens.
                displayText.userData = null;
            }
            UpdateDisplayDialog();
        }

        /// <summary>
        /// Handles three cases. With no dialog built it only refreshes. When confirmation has ended
        /// it hides the dialog, returns focus to the close button if the window is open, and
        /// refreshes. While confirming it rebinds the countdown only when the whole-second value
        /// changes.
        /// </summary>
        void UpdateDisplayDialog()
        {
            if (displayShade == null)
            {
                // A screen that never sees the dialog still needs its check-mark to follow
                // a resolution the monitor rejected.
                Refresh();
                return;
            }

            if (!DisplaySettings.Confirming)
            {
                if (DisplayConfirmOpen)
                {
                    displayShade.AddToClassList("is-hidden");
                    displayTicker?.Pause();
                    if (IsOpen) close.Focus();
                }
                Refresh();
                return;
            }

            // Rounding up shows 4.2 seconds left as 5 and 0.3 as 1, so 0 is shown only when no
            // time remains.
            int seconds = Mathf.CeilToInt(DisplaySettings.ConfirmSecondsLeft);
            // The last bound second is cached in userData, so the 100 ms ticker rebinds the text
            // and refreshes only about once a second.
            if (displayText.userData is int cached && cached == seconds) return;
            displayText.userData = seconds;
            localization.Bind(displayText, "settings.display.confirm.text", "text", seconds);
            Refresh();
        }

        /// <summary>Undoes the change exactly like closing the window or letting it time out.</summary>
        public void RevertDisplay()
        {
            // The same path as the Revert button. Back calls it when Escape arrives while a
            // display change is unconfirmed.
            DisplaySettings.Revert();
            UpdateDisplayDialog();
        }

        /// <summary>
        /// Runs from Close. It drops a pending resolution and its timer so a size chosen just
        /// before closing is never applied, reverts a change still awaiting confirmation, and hides
        /// the dialog without moving focus or refreshing.
        /// </summary>
        void CloseDisplayConfirm()
        {
            pendingResolution = null;
            resolutionApply?.Pause();
            // Leaving the window takes back a change that was never confirmed.
            if (DisplaySettings.Confirming) DisplaySettings.Revert();
            if (DisplayConfirmOpen)
            {
                displayShade.AddToClassList("is-hidden");
                displayTicker?.Pause();
            }
        }

        // Someone may have switched modes with the title-bar button, or alt-tabbed away and
        // come back — and coming back is the moment Windows hands us a different size.
        void SyncDisplay()
        {
            // Called by Select each time the display tab is chosen, so the page reads the screen's
            // state at the moment it becomes visible.
            if (DisplaySettings.Available) DisplaySettings.SyncFromScreen();
        }

        // --- Feedback page ---

        // Kept across Close/Open, so a draft is never lost.
        static string feedbackDraft = "";
        /// <summary>
        /// Index into AccountClient.FeedbackCategories, starting at 0. Like the draft and the
        /// attach flag, it is static, so every SettingsWindow instance shares it.
        /// </summary>
        static int feedbackCategory;
        // On by default; the player can withhold the attachment.
        static bool feedbackAttach = true;

        // Shown to anyone without a session, who cannot use the in-game box.
        public const string SupportEmail = "support@game-studio.example";
        public const string TestersChat = "https://t.me/+TESTERS_INVITE_PLACEHOLDER";

        /// <summary>
        /// The feedback page holds contact cards for players without a session, a category choice,
        /// a text box with a counter, an attach switch, and a send button with a status line.
        /// Status is kept in two locals captured by the closures below, and the page's refresher
        /// decides what the status line shows.
        /// </summary>
        VisualElement BuildFeedback()
        {
            VisualElement page = Page();

            page.Add(LocalizedNoteLead("settings.feedback.lead"));

            // Hidden while a session exists: everything signed in can post in the box below.
            var contacts = new VisualElement { name = "feedbackContacts" };
            // Starts hidden; the refresher shows the contacts only when there is no client or the
            // client is not Ready.
            contacts.AddToClassList("is-hidden");
            contacts.Add(LocalizedNote("settings.feedback.contacts"));
            contacts.Add(ContactCard("mail-painted", SupportEmail, "settings.feedback.support_email", "feedbackCopyEmail"));
            contacts.Add(ContactCard("chat", TestersChat, "settings.feedback.testers_chat", "feedbackCopyChat"));
            page.Add(contacts);
            // The values 0 to 2 index AccountClient.FeedbackCategories, both for the button labels
            // and for the category sent.
            var category = new Choice("feedbackCategory", new[] { 0, 1, 2 },
                _ => "",
                value =>
                {
                    feedbackCategory = value;
                    Refresh();
                },
                (button, value) => localization.Bind(button,
                    "settings.feedback.category." + AccountClient.FeedbackCategories[value]));
            page.Add(LocalizedCard("list-painted", "settings.feedback.category", "settings.feedback.category_note", category));

            var box = new VisualElement { name = "feedbackBox" };
            box.AddToClassList("settings-feedback-box");
            var text = new RiftInput { name = "feedbackText", multiline = true };
            // The same 2000 is written into the counter text, so both places change together.
            text.maxLength = 2000;
            text.AddToClassList("settings-feedback-text");
            text.verticalScrollerVisibility = ScrollerVisibility.Auto;
            localization.Bind(text, "settings.feedback.placeholder", "placeholder");
            var counter = new Label { name = "feedbackCounter" };
            counter.AddToClassList("settings-feedback-counter");
            box.Add(text);
            box.Add(counter);
            page.Add(box);

            var attach = new Switch("feedbackAttachSwitch", () =>
            {
                feedbackAttach = !feedbackAttach;
                Refresh();
            }, localization, "common.on", "common.off");
            page.Add(LocalizedCard("info", "settings.feedback.attach", "settings.feedback.attach_note", attach));

            var footer = new VisualElement();
            footer.AddToClassList("settings-feedback-footer");
            var status = new Label { name = "feedbackStatus" };
            status.AddToClassList("settings-feedback-status");
            var send = new StandardButton { name = "feedbackSend" };
            send.AddToClassList("settings-feedback-send");
            localization.Bind(send, "settings.feedback.send");
            footer.Add(status);
            footer.Add(send);
            page.Add(footer);

            // The status line is painted by the refresher from these two values.
            string statusKey = "";
            // The empty key means no status of this page's own. The refresher then decides between
            // the offline hint and nothing.
            bool statusError = false;

            // Sets both values and repaints the whole window, which is how the status line
            // actually changes.
            void SetStatus(string key, bool error)
            {
                statusKey = key;
                statusError = error;
                Refresh();
            }

            void RefreshCounter()
            {
                // Counts characters of the current value, for example "12 / 2000".
                counter.text = text.value.Length + " / " + 2000;
            }

            // The saved draft is put back without firing the change callback, so building the page
            // does not clear a status line.
            text.SetValueWithoutNotify(feedbackDraft);
            RefreshCounter();
            // Every edit writes the draft into the static field, which keeps it across Close and
            // Open.
            text.RegisterValueChangedCallback(evt =>
            {
                feedbackDraft = evt.newValue ?? "";
                RefreshCounter();
                // A new edit clears a stale result line.
                if (statusKey == "settings.feedback.sent" || statusKey == "settings.feedback.error_invalid")
                    SetStatus("", false);
            });

            // The completion callback handed to SendFeedback, which maps each outcome to a status
            // key.
            Action<FeedbackOutcome> sent = null;
            sent = outcome =>
            {
                // Send is re-enabled for every outcome; the Busy branch disables it again.
                send.SetEnabled(true);
                switch (outcome)
                {
                    case FeedbackOutcome.Sent:
                        // The static draft and the box are both emptied, and the counter repaints
                        // to "0 / 2000".
                        feedbackDraft = "";
                        text.SetValueWithoutNotify("");
                        RefreshCounter();
                        SetStatus("settings.feedback.sent", false);
                        GameAudio.Play("ui_notify", 1f);
                        break;
                    case FeedbackOutcome.RateLimited:
                        SetStatus("settings.feedback.error_rate", true);
                        break;
                    case FeedbackOutcome.Invalid:
                        SetStatus("settings.feedback.error_invalid", true);
                        break;
                    case FeedbackOutcome.SignIn:
                        SetStatus("settings.feedback.error_signin", true);
                        break;
                    case FeedbackOutcome.Busy:
                        // Changed, not lost: the draft is still here, and there is
                        // nothing for the reader to retype.
                        SetStatus("settings.feedback.sending", false);
                        send.SetEnabled(false);
                        break;
                    default:
                        // Transport failure — the draft survives.
                        SetStatus("settings.feedback.error_offline", true);
                        break;
                }
            };

            // The checks run in order. A null client shows the offline error. A send already in
            // flight returns silently. A message under three characters after trimming is rejected
            // locally: "  ok " trims to "ok", length 2, and shows error_invalid.
            send.clicked += () =>
            {
                var client = AccountClient.Current;
                if (client == null)
                {
                    SetStatus("settings.feedback.error_offline", true);
                    return;
                }
                if (client.FeedbackSending) return;
                var message = (text.value ?? "").Trim();
                if (message.Length < 3)
                {
                    SetStatus("settings.feedback.error_invalid", true);
                    return;
                }
                SetStatus("settings.feedback.sending", false);
                send.SetEnabled(false);
                // The context is the place enum's name in lower case with a fixed prefix;
                // SettingsPlace.Menu gives "settings/menu".
                string context = "settings/" + place.ToString().ToLowerInvariant();
                client.SendFeedback(AccountClient.FeedbackCategories[feedbackCategory],
                                    message, feedbackAttach, context, sent);
            };

            refreshers.Add(() =>
            {
                category.Show(feedbackCategory);
                attach.Show(feedbackAttach);
                var client = AccountClient.Current;
                // The contacts are hidden only when a client exists and reports Ready.
                contacts.EnableInClassList("is-hidden", client != null && client.Ready);
                // This page's own status wins. With none set, the offline hint shows when there is
                // no client or it is not Ready; otherwise the line is hidden.
                string shown = statusKey != "" ? statusKey
                             : client == null || !client.Ready ? "settings.feedback.offline_hint"
                             : "";
                ((VisualElement)status).EnableInClassList("is-error", statusError && statusKey != "");
                ((VisualElement)status).EnableInClassList("is-hidden", shown == "");
                if (shown != "") localization.Bind(status, shown);
                // With no client the button stays enabled, so pressing it reaches the offline
                // error instead of doing nothing.
                send.SetEnabled(client == null || !client.FeedbackSending);
            });
            return page;
        }

        Label LocalizedNoteLead(string key)
        {
            Label note = LocalizedNote(key);
            note.AddToClassList("settings-note--lead");
            return note;
        }

        /// <summary>One of the two no-account rows: text in the card's own title spot, a copy button after it.</summary>
        SettingsCard ContactCard(string icon, string value, string descriptionKey, string buttonName)
        {
            // The compact copy button is the card's control.
            var copy = new StandardButton { name = buttonName, compact = true };
            localization.Bind(copy, "settings.feedback.copy");
            // The contact value is passed as the literal title, with an empty description that is
            // bound just below.
            SettingsCard card = Card(icon, value, "", copy, out Label description);
            description.name = buttonName + "Description";
            localization.Bind(description, descriptionKey);
            // A literal title, not a loc key, selectable so it can also be copied by hand.
            var title = card.Q<Label>(className: "settings-card-title");
            // Rich text is off so the value is drawn exactly as written, and it is selectable so
            // it can be copied by hand.
            title.enableRichText = false;
            title.selection.isSelectable = true;
            title.AddToClassList("settings-contact-value");

            // Writes the value to the system clipboard and swaps the label to copied for 2000 ms.
            // Each click schedules its own switch back.
            copy.clicked += () =>
            {
                GUIUtility.systemCopyBuffer = value;
                localization.Bind(copy, "settings.feedback.copied");
                copy.schedule.Execute(() => localization.Bind(copy, "settings.feedback.copy"))
                    .ExecuteLater(2000);
            };
            return card;
        }

        // --- Graphics download (HD pack) ---

        enum HdStage { Ask, Downloading, Failed }

        /// <summary>Row shown while part of the pack is on disk; offers to delete it.</summary>
        SettingsCard hdCard;
        Label hdCardNote;
        StandardButton hdDelete;

        /// <summary>
        /// Level 3 with UltraNeedsDownload opens the HD dialog and leaves the level as it was.
        /// UpdateHdDialog sets level 3 once the pack reports Installed.
        /// </summary>
        void ChooseQuality(int level)
        {
            // Ultra needs the pack; choosing it asks for the download first.
            if (level == 3 && GraphicsQuality.UltraNeedsDownload)
            {
                OpenHdDialog();
                return;
            }
            GraphicsQuality.Set(level);
            Refresh();
        }

        /// <summary>
        /// The delete button first drops the quality from 3 to 2 and only then deletes the pack.
        /// </summary>
        SettingsCard BuildHdCard()
        {
            hdDelete = new StandardButton { name = "hdPackDelete", compact = true };
            localization.Bind(hdDelete, "common.delete");
            hdDelete.clicked += () =>
            {
                if (GraphicsQuality.Level == 3) GraphicsQuality.Set(2);
                HdPack.Delete();
                Refresh();
            };
            hdCard = LocalizedCard("download-painted", "settings.graphics.hd.card", null, hdDelete, out hdCardNote);
            hdCard.name = "hdPackCard";
            return hdCard;
        }

        /// <summary>
        /// Shows the card when some bytes of the pack are on disk, except while a job exists and
        /// the HD dialog is open. Bytes count only when HdTextures.Downloadable and HdPack.Known
        /// are both true; otherwise done is 0 and the card is hidden. The note depends on whether
        /// the quality is currently 3.
        /// </summary>
        void RefreshHd()
        {
            if (hdCard == null) return;
            long done = HdTextures.Downloadable && HdPack.Known ? HdPack.DoneBytes() : 0;
            bool show = done > 0 && (HdPack.Job == null || !HdDialogOpen);
            hdCard.EnableInClassList("is-hidden", !show);
            if (!show) return;
            localization.Bind(hdCardNote,
                GraphicsQuality.Level == 3 ? "settings.graphics.hd.card_note_ultra" : "settings.graphics.hd.card_note",
                "text", ContentPacks.FormatSize(done));
        }

        VisualElement hdShade;
        Label hdTitle, hdText, hdMobile, hdError;
        RiftDownloadBar hdBar;
        StandardButton hdConfirm, hdCancel;
        /// <summary>
        /// hdStage follows the order Ask, then Downloading, then Failed, with Retry going back to
        /// Downloading. It is set by OpenHdDialog and the confirm button, and moved to Failed by
        /// UpdateHdDialog.
        /// </summary>
        HdStage hdStage;

        /// <summary>
        /// Polls UpdateHdDialog every 200 ms while the HD dialog is open; CloseHdDialog pauses it.
        /// </summary>
        IVisualElementScheduledItem hdTicker;

        /// <summary>
        /// Builds the HD dialog once: title, size text, mobile-data warning, progress bar, error
        /// line, and Cancel and confirm buttons. Which parts show is decided by UpdateHdDialog for
        /// each stage.
        /// </summary>
        void EnsureHdDialog()
        {
            if (hdShade != null) return;

            hdShade = new VisualElement { name = "hdDialogShade" };
            hdShade.AddToClassList("settings-dialog-shade");
            hdShade.AddToClassList("is-hidden");
            var card = new VisualElement { name = "hdDialog" };
            card.AddToClassList("settings-dialog");
            hdShade.Add(card);

            hdTitle = new Label { name = "hdDialogTitle" };
            hdTitle.AddToClassList("settings-dialog-title");
            card.Add(hdTitle);

            hdText = new Label { name = "hdDialogText" };
            hdText.AddToClassList("settings-dialog-text");
            card.Add(hdText);

            hdMobile = new Label { name = "hdDialogMobile" };
            hdMobile.AddToClassList("settings-dialog-warning");
            card.Add(hdMobile);

            hdBar = new RiftDownloadBar { name = "hdDialogBar" };
            hdBar.AddToClassList("settings-dialog-bar");
            card.Add(hdBar);

            hdError = new Label { name = "hdDialogError" };
            hdError.AddToClassList("settings-dialog-warning");
            card.Add(hdError);

            var buttons = new VisualElement();
            buttons.AddToClassList("settings-dialog-buttons");
            card.Add(buttons);

            hdCancel = new StandardButton { name = "hdDialogCancel" };
            localization.Bind(hdCancel, "common.cancel");
            buttons.Add(hdCancel);
            hdConfirm = new StandardButton { name = "hdDialogConfirm" };
            hdConfirm.AddToClassList("settings-dialog-confirm");
            buttons.Add(hdConfirm);

            hdCancel.clicked += CancelHdDialog;
            // The same button starts the first download and the retry after a failure. Either way
            // the stage moves to Downloading.
            hdConfirm.clicked += () =>
            {
                HdPack.Download();
                hdStage = HdStage.Downloading;
                UpdateHdDialog();
            };
            localization.Bind(hdTitle, "settings.graphics.hd.title");

            Add(hdShade);
        }

        /// <summary>Opens the ask → downloading → failed dialog for the pack.</summary>
        public void OpenHdDialog()
        {
            // A running, unpaused job opens straight into Downloading, so reopening during a
            // transfer shows its progress. No job, or a paused one, opens at the Ask stage.
            EnsureHdDialog();
            var job = HdPack.Job;
            hdStage = job == null || job.Paused ? HdStage.Ask : HdStage.Downloading;
            hdShade.RemoveFromClassList("is-hidden");
            hdShade.BringToFront();
            UpdateHdDialog();
            if (hdTicker == null)
                hdTicker = hdShade.schedule.Execute(UpdateHdDialog).Every(200);
            hdTicker.Resume();
            // Confirm takes focus even when it is hidden in the Downloading stage.
            hdConfirm.Focus();
        }

        /// <summary>
        /// Only the Downloading stage cancels the transfer. From Ask or Failed the dialog just
        /// closes.
        /// </summary>
        void CancelHdDialog()
        {
            // Closing the dialog stops the transfer with it — a download the reader
            // walked away from must not spend their connection in the background.
            if (hdStage == HdStage.Downloading) HdPack.Cancel();
            CloseHdDialog();
        }

        /// <summary>Hides the dialog.</summary>
        public void CloseHdDialog()
        {
            // Does nothing when the dialog was never built. The repaint lets RefreshHd show the
            // delete card again now that the dialog is closed.
            if (hdShade == null) return;
            hdShade.AddToClassList("is-hidden");
            hdTicker?.Pause();
            Refresh();
        }

        /// <summary>
        /// Runs only while the dialog is open. An installed pack closes the dialog and applies
        /// level 3. Otherwise it settles the stage, paints the size text, the metered warning, the
        /// error line and the buttons, and for the stages after Ask also paints the bar from the
        /// job's figures.
        /// </summary>
        void UpdateHdDialog()
        {
            if (!HdDialogOpen) return;
            if (HdPack.Installed)
            {
                CloseHdDialog();
                // Finishing the download applies the quality that asked for it.
                GraphicsQuality.Set(3);
                Refresh();
                return;
            }
            // Falls back to LastJob, so a job that failed and was cleared can still move the stage
            // to Failed. Only the Downloading stage can become Failed.
            var job = HdPack.Job ?? HdPack.LastJob;
            if (hdStage == HdStage.Downloading && job != null && job.State == ContentJobState.Failed)
                hdStage = HdStage.Failed;

            long total = HdPack.TotalBytes();
            long missing = HdPack.MissingBytes();
            // Shows the missing bytes when there are any, and the full pack size otherwise.
            localization.Bind(hdText, "settings.graphics.hd.text", "text", ContentPacks.FormatSize(missing > 0 ? missing : total));

            // The metered warning appears only at the Ask stage and only on a carrier data
            // connection.
            bool metered = ContentDownloader.Network == NetworkReachability.ReachableViaCarrierDataNetwork;
            Show(hdMobile, hdStage == HdStage.Ask && metered);
            if (hdStage == HdStage.Ask && metered) localization.Bind(hdMobile, "settings.graphics.hd.mobile");
            Show(hdBar, hdStage != HdStage.Ask);
            Show(hdError, hdStage == HdStage.Failed);
            if (hdStage == HdStage.Failed) localization.Bind(hdError, "settings.graphics.hd.failed");
            // Confirm is hidden while downloading and is labelled retry after a failure.
            Show(hdConfirm, hdStage != HdStage.Downloading);
            localization.Bind(hdConfirm, hdStage == HdStage.Failed ? "common.retry" : "content.downloads.ask_yes");
            // At the Ask stage the bar is hidden and is not painted.
            if (hdStage == HdStage.Ask) return;

            // Without a job, progress comes from the bytes on disk and the size from TotalBytes. A
            // job reporting a total of 0 also falls back to that size.
            long done = job != null ? job.DoneBytes : HdPack.DoneBytes();
            long size = job != null && job.TotalBytes > 0 ? job.TotalBytes : total;
            RiftDownloadBar.Phase phase = RiftDownloadBar.Phase.Downloading;
            string subtitle = null;
            // Failed wins over Waiting. A waiting job picks its subtitle from its wait reason:
            // offline, retry, or any other reason, which shows paused.
            if (hdStage == HdStage.Failed) phase = RiftDownloadBar.Phase.Failed;
            else if (job != null && job.State == ContentJobState.Waiting)
            {
                phase = RiftDownloadBar.Phase.Waiting;
                subtitle = RiftText.Get(job.Wait == ContentWait.Offline ? "content.downloads.offline"
                    : job.Wait == ContentWait.Retry ? "content.downloads.retry_wait" : "content.download.paused");
            }

            // With no job, the bar gets a speed of 0 and -1 seconds left.
            hdBar.Show(RiftText.Get("settings.graphics.hd.bar"), done, size,
                job?.BytesPerSecond ?? 0, job?.SecondsLeft ?? -1, phase, false, subtitle);
        }

        /// <summary>
        /// Toggles inline display rather than the is-hidden class, so it is independent of
        /// stylesheet rules for that class.
        /// </summary>
        static void Show(VisualElement element, bool on)
        {
            element.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public bool HdDialogOpen => hdShade != null && !hdShade.ClassListContains("is-hidden");

        // --- Quit card (desktop only) ---

        /// <summary>True where the game is running as an app that can be closed.</summary>
        public static bool QuitAvailable => DisplaySettings.Available;

        /// <summary>
        /// Built on the first AskQuit and reused afterwards; quitNo is kept so it can take focus
        /// each time.
        /// </summary>
        VisualElement quitShade;
        StandardButton quitNo;

        /// <summary>True while the quit question is on screen.</summary>
        public bool QuitConfirmOpen => quitShade != null && !quitShade.ClassListContains("is-hidden");

        /// <summary>
        /// Adds nothing unless QuitAvailable. The card's refresher hides it unless place is Menu or
        /// Shop.
        /// </summary>
        void AddQuitCard(VisualElement page)
        {
            if (!QuitAvailable) return;

            var quit = new StandardButton { name = "quitDesktop" };
            localization.Bind(quit, "settings.quit.button");
            quit.AddToClassList("settings-tutorial-replay");
            quit.clicked += AskQuit;
            SettingsCard card = LocalizedCard("close", "settings.quit.title", "settings.quit.description", quit);
            card.name = "quitDesktopCard";
            page.Add(card);
            refreshers.Add(() => card.EnableInClassList("is-hidden",
                place != SettingsPlace.Menu && place != SettingsPlace.Shop));
        }

        // --- Arena themes (that arena's settings section) ---

        public const string ArenaSectionPreference = "settings.graphics.arena_open.";

        /// <summary>
        /// For example, a map id "forest" gives the PlayerPrefs key
        /// "settings.graphics.arena_open.forest".
        /// </summary>
        public static string ArenaSectionKey(string mapId) => ArenaSectionPreference + mapId;

        /// <summary>
        /// Per-arena data gathered by BuildArenaSections, plus the elements BuildArenaSection
        /// creates for that arena.
        /// </summary>
        sealed class ArenaSection
        {
            public string mapId;
            public string fallbackName;
            public int number;
            public ArenaLighting lighting;
            public ArenaThemeLibrary.Arena themes;
            public bool fireflies;
            public VisualElement root;
            public Button header;
            public Label title;
            // The theme tiles in display order, for marking the selected one.
            public readonly List<(Button tile, ArenaTheme theme)> tiles = new();

            /// <summary>
            /// The is-expanded class on root is the only record of the open state;
            /// ExpandArenaSection sets it on root and header together.
            /// </summary>
            public bool Expanded => root.ClassListContains("is-expanded");
        }

        readonly List<ArenaSection> arenaSections = new List<ArenaSection>();

        /// <summary>
        /// The dialog is built on the first call; every call then shows it, brings it to the front
        /// and focuses the no button.
        /// </summary>
        void AskQuit()
        {
            if (quitShade == null)
            {
                quitShade = new VisualElement { name = "quitConfirmShade" };
                quitShade.AddToClassList("settings-dialog-shade");
                quitShade.AddToClassList("is-hidden");
                var card = new VisualElement { name = "quitConfirm" };
                card.AddToClassList("settings-dialog");
                quitShade.Add(card);

                var title = new Label { name = "quitConfirmTitle" };
                title.AddToClassList("settings-dialog-title");
                card.Add(title);
                localization.Bind(title, "settings.quit.confirm.title");

                var text = new Label { name = "quitConfirmText" };
                text.AddToClassList("settings-dialog-text");
                card.Add(text);
                localization.Bind(text, "settings.quit.confirm.text");

                var buttons = new VisualElement();
                buttons.AddToClassList("settings-dialog-buttons");
                card.Add(buttons);
                quitNo = new StandardButton { name = "quitConfirmNo" };
                localization.Bind(quitNo, "settings.quit.confirm.no");
                buttons.Add(quitNo);
                var yes = new StandardButton { name = "quitConfirmYes" };
                yes.AddToClassList("settings-dialog-confirm");
                localization.Bind(yes, "settings.quit.confirm.yes");
                buttons.Add(yes);

                quitNo.clicked += CloseQuitConfirm;
                yes.clicked += () =>
                {
                    // Logs the choice, then asks the application to quit.
                    Debug.Log("[Settings] quit to desktop");
                    Application.Quit();
                };
                Add(quitShade);
            }
            quitShade.RemoveFromClassList("is-hidden");
            quitShade.BringToFront();
            quitNo.Focus();
        }

        /// <summary>
        /// Does nothing unless the dialog is showing. Close hides the shade itself without this
        /// focus move.
        /// </summary>
        public void CloseQuitConfirm()
        {
            if (!QuitConfirmOpen) return;
            quitShade.AddToClassList("is-hidden");
            if (IsOpen) close.Focus();
        }

        /// <summary>
        /// Makes a section for each map whose environment has a theme entry or fireflies. number is
        /// the map's position in MapAssetLibrary.All plus one, counting null and skipped entries,
        /// so numbers can have gaps. The fallback name comes from Definitions at the same index
        /// when that array reaches it, and from mapName otherwise.
        /// </summary>
        void BuildArenaSections(VisualElement page)
        {
            var ids = MapAssetLibrary.All;
            var defs = MapAssetLibrary.Definitions;

            for (int i = 0; i < ids.Length; i++)
            {
                var set = ids[i];
                if (!set) continue;
                var arena = set.environmentPrefab;
                // A map without an environment prefab gets null lighting and no fireflies.
                var lighting = arena ? arena.lighting : null;
                var themes = ArenaThemes.EntryFor(lighting);
                // Passing true to GetComponentInChildren includes inactive children.
                bool fireflies = arena && arena.GetComponentInChildren<ArenaFireflies>(true) != null;
                if (themes == null && !fireflies) continue;
                arenaSections.Add(new ArenaSection
                {
                    mapId = set.id,
                    number = i + 1,
                    lighting = lighting,
                    themes = themes,
                    fireflies = fireflies,
                    fallbackName = defs != null && i < defs.Length ? defs[i].name : set.mapName,
                });
            }
            // With no sections there is no separator and no refresher.
            if (arenaSections.Count == 0) return;

            var separator = new VisualElement { name = "arenaSettingsSeparator", pickingMode = PickingMode.Ignore };
            separator.AddToClassList("settings-arena-separator");
            page.Add(separator);

            foreach (var section in arenaSections)
                page.Add(BuildArenaSection(section));

            refreshers.Add(RefreshArenaSections);
        }

        /// <summary>
        /// Header button and body, with the theme card and fireflies card added only when the arena
        /// has them. The initial open state comes from PlayerPrefs, where a missing key reads as 0,
        /// meaning collapsed.
        /// </summary>
        VisualElement BuildArenaSection(ArenaSection section)
        {
            var root = new VisualElement { name = "arenaSection_" + section.mapId };
            root.AddToClassList("settings-arena");

            var header = new Button { name = "arenaSectionHeader_" + section.mapId };
            header.AddToClassList("settings-arena-header");
            var title = new Label { name = "arenaSectionTitle_" + section.mapId, pickingMode = PickingMode.Ignore };
            title.AddToClassList("settings-arena-title");
            var chevron = new VisualElement { name = "arenaSectionChevron_" + section.mapId, pickingMode = PickingMode.Ignore };
            chevron.AddToClassList("settings-arena-chevron");
            header.Add(title);
            header.Add(chevron);

            var body = new VisualElement { name = "arenaSectionBody_" + section.mapId };
            body.AddToClassList("settings-arena-body");

            root.Add(header);
            root.Add(body);
            section.root = root;
            section.header = header;
            section.title = title;

            header.clicked += () => ToggleArenaSection(section);
            if (section.themes != null) body.Add(BuildThemeCard(section));
            if (section.fireflies) body.Add(BuildFirefliesCard());
            ExpandArenaSection(section, PlayerPrefs.GetInt(ArenaSectionKey(section.mapId), 0) != 0);
            return root;
        }

        void ExpandArenaSection(ArenaSection section, bool on)
        {
            section.root.EnableInClassList("is-expanded", on);
            section.header.EnableInClassList("is-expanded", on);
        }

        /// <summary>
        /// Each toggle is written and saved to PlayerPrefs at once, under the map's own key.
        /// </summary>
        void ToggleArenaSection(ArenaSection section)
        {
            bool on = !section.Expanded;
            ExpandArenaSection(section, on);
            PlayerPrefs.SetInt(ArenaSectionKey(section.mapId), on ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Both checks use Unity object truthiness, so a destroyed or missing lighting object never
        /// matches.
        /// </summary>
        static bool OnScreen(ArenaSection section) =>
            WorldArt.RequestedLighting && section.lighting == WorldArt.RequestedLighting;

        /// <summary>
        /// Runs on each Open. The arena whose lighting is the one currently requested is forced
        /// open, without writing its preference. The others follow their saved state.
        /// </summary>
        void ResetArenaSections()
        {
            foreach (var section in arenaSections)
                ExpandArenaSection(section, OnScreen(section) || PlayerPrefs.GetInt(ArenaSectionKey(section.mapId), 0) != 0);
        }

        /// <summary>
        /// The title is bound with the section number and the content name of the map, which falls
        /// back to fallbackName. A tile is marked selected when its theme id matches the effective
        /// id for that arena.
        /// </summary>
        void RefreshArenaSections()
        {
            foreach (var section in arenaSections)
            {
                localization.Bind(section.title, "settings.graphics.arena_section", "text",
                    section.number, RiftText.Content("map." + section.mapId, "name", section.fallbackName));
                string effective = ArenaThemes.EffectiveIdFor(section.themes);
                foreach (var (tile, theme) in section.tiles)
                    tile.EnableInClassList("is-selected", theme && theme.id == effective);
            }
        }

        /// <summary>
        /// One tile per non-null theme, each with a preview and a name. The tiles are recorded in
        /// section.tiles in display order for RefreshArenaSections. The card's note uses the
        /// entry's noteKey, or the shared theme note when that is empty.
        /// </summary>
        SettingsCard BuildThemeCard(ArenaSection section)
        {
            var entry = section.themes;
            var choices = new VisualElement { name = "themeChoices_" + section.mapId };
            choices.AddToClassList("settings-themes");
            foreach (var theme in entry.themes)
            {
                if (!theme) continue;
                // A per-iteration copy for the click closure, so each tile selects its own theme.
                var chosen = theme;
                var button = new Button(() =>
                {
                    // Stays picked only here, in this arena's section; every other section
                    // keeps (and shows) its own.
                    ArenaThemes.SelectFor(entry, chosen.id);
                    Refresh();
                }) { name = "theme_" + theme.id };
                button.AddToClassList("settings-theme");

                var preview = new VisualElement { name = "themePreview_" + section.mapId + "_" + theme.id, pickingMode = PickingMode.Ignore };
                preview.AddToClassList("settings-theme-preview");
                // The preview is optional; without one the tile keeps its stylesheet background.
                if (theme.preview) preview.style.backgroundImage = new StyleBackground(theme.preview);

                var name = new Label { name = "themeName_" + section.mapId + "_" + theme.id, pickingMode = PickingMode.Ignore };
                name.AddToClassList("settings-theme-label");
                // A theme with a nameKey gets a localized label; otherwise its plain name is
                // shown.
                if (!string.IsNullOrEmpty(theme.nameKey)) localization.Bind(name, theme.nameKey);
                else name.text = theme.name;

                button.Add(preview);
                button.Add(name);
                choices.Add(button);
                section.tiles.Add((button, theme));
            }

            string noteKey = string.IsNullOrEmpty(entry.noteKey)
                ? "settings.graphics.theme_note" : entry.noteKey;
            SettingsCard card = Card("brush", "", "", choices, out Label note);
            var title = card.Q<Label>(className: "settings-card-title");
            // Element names carry the map id, so each arena's theme card has distinct title and
            // note names.
            title.name = "settings_graphics_theme_title_" + section.mapId;
            note.name = "settings_graphics_theme_description_" + section.mapId;
            localization.Bind(title, "settings.graphics.theme");
            localization.Bind(note, noteKey);
            card.name = "themeCard_" + section.mapId;
            card.AddToClassList("settings-card--stacked");
            return card;
        }

        SettingsCard BuildFirefliesCard()
        {
            // The click is ignored when fireflies are unavailable at the current quality level.
            var fireflies = new Switch("firefliesSwitch", () =>
            {
                if (!GraphicsQuality.FirefliesAvailable(GraphicsQuality.Level)) return;
                GraphicsQuality.SetFireflies(!GraphicsQuality.FirefliesSetting);
                Refresh();
            }, localization, "common.on", "common.off");
            SettingsCard card = LocalizedCard("star", "settings.graphics.fireflies", null, fireflies, out Label note);
            card.name = "firefliesCard";
            refreshers.Add(() =>
            {
                // The level is clamped to 0..3 before the availability check. An unavailable
                // switch shows off, is disabled, and its card gets the low-quality note.
                int level = Mathf.Clamp(GraphicsQuality.Level, 0, 3);
                bool available = GraphicsQuality.FirefliesAvailable(level);
                fireflies.Show(available && GraphicsQuality.FirefliesSetting);
                ((VisualElement)fireflies).SetEnabled(available);
                card.EnableInClassList("is-disabled", !available);
                localization.Bind(note, available ? "settings.graphics.fireflies_note" : "settings.graphics.fireflies_note_low");
            });
            return card;
        }

        /// <summary>
        /// Set by Open and cleared by Close. Escape, Back and the dialog focus returns all check
        /// it.
        /// </summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// True only during the frame Open first showed the window. The Escape handlers use it to
        /// ignore an Escape in that frame.
        /// </summary>
        public bool OpenedThisFrame => openedFrame == Time.frameCount;
        public string Current => current;
        public SettingsPlace Place => place;

        // The id of the selected page. A fixed string rather than an index, so a screen
        // added later cannot shift where "graphics" lives.
        public const string GeneralTab = "general";
        public const string SoundTab = "sound";
        public const string GraphicsTab = "graphics";
        public const string TrainingTab = "training";
        public const string FeedbackTab = "feedback";

        /// <summary>
        /// current holds the selected tab id and starts on the general tab; place starts as Menu
        /// until Open or SetPlace set it.
        /// </summary>
        string current = GeneralTab;
        SettingsPlace place = SettingsPlace.Menu;
        /// <summary>
        /// -1 never equals a real frame count, so OpenedThisFrame is false before the first Open.
        /// </summary>
        int openedFrame = -1;

        readonly VisualElement frame = new();
        readonly VisualElement tabs = new();
        readonly VisualElement pages = new();
        readonly ScrollView scroll = new(ScrollViewMode.Vertical);
        /// <summary>
        /// The tooltip is also bound to the localized close key in the constructor.
        /// </summary>
        readonly Button close = new() { name = "settingsClose", tooltip = RiftText.Get("common.close") };
        readonly Dictionary<string, Button> tabButtons = new();
        readonly Dictionary<string, VisualElement> tabPages = new();
        /// <summary>
        /// Filled by the page builders in construction order. Refresh runs them in that same order.
        /// </summary>
        readonly List<Action> refreshers = new();
        readonly BrineTix.Localization.LocalizedUIToolkitScope localization;

        /// <summary>
        /// Loads both stylesheets when present, builds the header and body, adds the tabs in a
        /// fixed order, and hooks Escape, navigation cancel and geometry changes. The window starts
        /// hidden and stays that way until Open.
        /// </summary>
        public SettingsWindow()
        {
            // A missing stylesheet is skipped rather than stopping construction.
            var style = Resources.Load<StyleSheet>("UI/Toolkit/Components/Window");
            if (style != null) styleSheets.Add(style);

            var settings = Resources.Load<StyleSheet>("UI/Toolkit/Components/Settings");
            if (settings != null) styleSheets.Add(settings);

            name = "settingsWindow";
            AddToClassList("settings-shade");
            AddToClassList("is-hidden");
            localization = new BrineTix.Localization.LocalizedUIToolkitScope(this);
            localization.Bind(close, "common.close", "tooltip");

            frame.AddToClassList("settings-frame");
            frame.AddToClassList("rg-keyboard-lift");
            Add(frame);
            frame.Add(new WindowFrame { crested = true });

            var header = new VisualElement();
            header.AddToClassList("settings-header");
            header.Add(Rule(true));
            var title = new Label { name = "settingsTitle" };
            title.AddToClassList("settings-title");
            header.Add(title);
            localization.Bind(title, "settings.title");
            header.Add(Rule(false));
            close.AddToClassList("settings-close");
            close.AddToClassList("rg-close");
            var closeIcon = new RiftIcon { icon = "close" };
            closeIcon.AddToClassList("rg-close-icon");
            close.Add(closeIcon);
            close.clicked += Close;
            header.Add(close);
            frame.Add(header);

            var body = new VisualElement();
            body.AddToClassList("settings-body");
            var content = new VisualElement();
            content.AddToClassList("settings-content");
            scroll.AddToClassList("settings-scroll");
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            pages.AddToClassList("settings-pages");
            scroll.Add(pages);
            content.Add(scroll);
            body.Add(content);
            var hint = ScrollHint.Attach(scroll);
            if (hint != null) hint.Chevron = false;
            tabs.AddToClassList("settings-tabs");
            body.Add(tabs);
            frame.Add(body);

            // The tab column follows these calls in order: general, sound, graphics, then display
            // and controls when available, then training and feedback.
            AddLocalizedTab(GeneralTab, "settings.general", "gear", BuildGeneral());
            AddLocalizedTab(SoundTab, "settings.sound", "speaker", BuildSound());
            AddLocalizedTab(GraphicsTab, "settings.graphics", "monitor", BuildGraphics());
            if (DisplaySettings.Available) AddLocalizedTab(DisplayTab, "settings.display", "expand", BuildDisplay());
            if (Controls.Available)
            {
                AddLocalizedTab(ControlsTab, "settings.controls", "keyboard", BuildControls());
                // While a key is being taken, the device must not also do what the key
                // does. See HoldNavigationWhileCapturing.
                HoldNavigationWhileCapturing();
            }
            AddLocalizedTab(TrainingTab, "settings.training", "swords", BuildTraining());
            AddLocalizedTab(FeedbackTab, "settings.feedback", "mail-painted", BuildFeedback());

            // Registered in the bubble phase. Escape steps back one level only when it is not the
            // opening frame and EscapeKey.Take succeeds. It is stopped from propagating either way
            // while the window is open.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (IsOpen && evt.keyCode == KeyCode.Escape)
                {
                    if (!OpenedThisFrame && EscapeKey.Take()) Back();
                    evt.StopPropagation();
                }
            });
            // Escape can also arrive as a navigation cancel; it is handled the same way.
            RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (IsOpen) { if (!OpenedThisFrame && EscapeKey.Take()) Back(); evt.StopPropagation(); }
            });
            // Every geometry change re-runs ApplySafeArea, which returns early unless the safe
            // area or the panel size has changed.
            RegisterCallback<GeometryChangedEvent>(_ => ApplySafeArea());
        }

        /// <summary>
        /// The rule to the left of the title puts its line before the diamond; the rule to the
        /// right puts the diamond first.
        /// </summary>
        static VisualElement Rule(bool left)
        {
            var rule = new VisualElement();
            rule.AddToClassList("settings-rule");
            rule.AddToClassList(left ? "settings-rule--left" : "settings-rule--right");
            var line = new VisualElement();
            line.AddToClassList("settings-rule-line");
            var diamond = new VisualElement();
            diamond.AddToClassList("settings-rule-diamond");
            if (left)
            {
                rule.Add(line);
                rule.Add(diamond);
            }
            else
            {
                rule.Add(diamond);
                rule.Add(line);
            }
            return rule;
        }

        /// <summary>One tab button plus its page. The page element already holds the page's content.</summary>
        public void AddTab(string id, string title, string icon, VisualElement page)
        {
            // The button's name carries the tab id, for example settingsTab_general. A click
            // selects the tab.
            var tab = new Button { name = "settingsTab_" + id };
            tab.AddToClassList("settings-tab");
            var painted = new RiftIcon { icon = icon };
            painted.AddToClassList("settings-tab-icon");
            var label = new Label(title);
            label.AddToClassList("settings-tab-label");
            var arrow = new VisualElement();
            arrow.AddToClassList("settings-tab-arrow");
            arrow.pickingMode = PickingMode.Ignore;
            tab.Add(painted);
            tab.Add(label);
            tab.Add(arrow);
            tab.clicked += () => Select(id);
            tabs.Add(tab);
            tabButtons[id] = tab;

            page.AddToClassList("settings-page");
            // Every page starts hidden; Select shows exactly one.
            page.AddToClassList("is-hidden");
            pages.Add(page);
            tabPages[id] = page;
        }

        /// <summary>
        /// Adds the tab with an empty title, then names its label after the id and binds the label
        /// to the key, so the tab title follows the language.
        /// </summary>
        public void AddLocalizedTab(string id, string key, string icon, VisualElement page)
        {
            AddTab(id, "", icon, page);
            var label = tabButtons[id].Q<Label>(className: "settings-tab-label");
            label.name = "settingsTabLabel_" + id;
            localization.Bind(label, key);
        }

        /// <summary>
        /// Element names come from the title key with dots replaced, so "settings.display.mode"
        /// gives settings_display_mode_title and settings_display_mode_description. A null
        /// descriptionKey leaves the description empty for the caller to bind.
        /// </summary>
        SettingsCard LocalizedCard(string icon, string titleKey, string descriptionKey, VisualElement control, out Label description)
        {
            SettingsCard card = Card(icon, "", "", control, out description);
            var title = card.Q<Label>(className: "settings-card-title");
            title.name = titleKey.Replace('.', '_') + "_title";
            description.name = titleKey.Replace('.', '_') + "_description";
            localization.Bind(title, titleKey);
            if (descriptionKey != null) localization.Bind(description, descriptionKey);
            return card;
        }

        SettingsCard LocalizedCard(string icon, string titleKey, string descriptionKey, VisualElement control)
            => LocalizedCard(icon, titleKey, descriptionKey, control, out _);

        Label LocalizedNote(string key)
        {
            Label note = Note("");
            note.name = key.Replace('.', '_');
            localization.Bind(note, key);
            return note;
        }

        /// <summary>
        /// True only for tabs that were actually added, which excludes display and controls when
        /// those are unavailable.
        /// </summary>
        public bool Has(string id) => tabPages.ContainsKey(id);

        public void Select(string id)
        {
            // An unknown id, including a tab that was never added, selects the general tab.
            if (!tabPages.ContainsKey(id)) id = GeneralTab;
            // Switching to another tab abandons a rebind that is under way.
            if (current != id) StopKeyCapture();
            // The display screen is synced just below, each time the display tab is chosen.
            current = id;
            // Read at the moment it becomes visible, not at build time.
            if (id == DisplayTab) SyncDisplay();
            foreach (var page in tabPages)
            {
                page.Value.EnableInClassList("is-hidden", page.Key != id);
                tabButtons[page.Key].EnableInClassList("is-selected", page.Key == id);
            }
            // Each tab change, and each Open through Select, scrolls the pages back to the top.
            scroll.scrollOffset = Vector2.zero;
            Refresh();
            TabChanged?.Invoke(id);
        }

        public void Open(SettingsPlace where, string tab = GeneralTab)
        {
            place = where;
            RemoveFromClassList("is-hidden");
            BringToFront();
            // Compared before IsOpen is set, so the frame stamp, the cleared message and Opened
            // happen only on the transition from closed.
            bool opened = !IsOpen;
            IsOpen = true;
            if (opened)
            {
                openedFrame = Time.frameCount;
                // A notice from the last time it was open is stale; the binding still in
                // progress, if any, is not, and is left exactly as it was.
                controlsMessage = null;
            }
            // Resetting the cached panel size makes ApplySafeArea recompute instead of returning
            // early.
            lastPanel = Vector2.zero;
            ApplySafeArea();
            ResetArenaSections();
            Select(tab);
            // Focus lands on the close button after the tab is selected.
            close.Focus();
            if (opened) Opened?.Invoke();
        }

        /// <summary>
        /// Lets the host change the place while the window stays open; the refresh re-applies the
        /// place-dependent locks and card visibility.
        /// </summary>
        public void SetPlace(SettingsPlace where)
        {
            place = where;
            Refresh();
        }

        /// <summary>
        /// Handles one level per call. A display change pending or on screen is reverted first,
        /// then the quit dialog closes, then the HD dialog is cancelled, and only with none of
        /// these does the window close.
        /// </summary>
        public void Back()
        {
            // Esc always steps back one level; the dialogs outrank the window itself.
            if (DisplayConfirmOpen || DisplaySettings.Confirming) { RevertDisplay(); return; }
            if (QuitConfirmOpen) { CloseQuitConfirm(); return; }
            if (HdDialogOpen) { CancelHdDialog(); return; }
            Close();
        }

        /// <summary>
        /// Does nothing when already closed.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;
            // Everything is undone in this order: the rebind in progress, an unconfirmed display
            // change, then the quit question and the HD dialog. Closed is raised only after IsOpen
            // is false and the window is hidden.
            StopKeyCapture();
            CloseDisplayConfirm();
            // The quit shade is hidden directly, without CloseQuitConfirm's focus move, because
            // the window is about to hide.
            if (QuitConfirmOpen) quitShade.AddToClassList("is-hidden");
            if (HdDialogOpen) CancelHdDialog();
            IsOpen = false;
            AddToClassList("is-hidden");
            Closed?.Invoke();
        }

        // ------------------------------------------------------------------ rows

        /// <summary>Repaints every control from the preference stores. Cheap; safe to call any frame.</summary>
        public void Refresh()
        {
            // Runs every registered closure in order; each one reads its store and repaints its
            // own controls.
            foreach (var refresh in refreshers) refresh();
        }

        /// <summary>
        /// The last safe area and panel size that were applied, used to skip repeat work.
        /// </summary>
        Rect lastSafe;
        Vector2 lastPanel;

        /// <summary>Keeps the window inside the screen's safe area.</summary>
        /// <remarks>
        /// Runs on geometry changes and on Open rather than every frame; the safe area is
        /// converted from screen pixels to panel units, plus a fixed margin.
        /// </remarks>
        void ApplySafeArea()
        {
            // Returns early when the element is not on a panel or the screen size is zero, which
            // also rules out division by zero below.
            var root = panel?.visualTree;
            if (root == null || Screen.width == 0 || Screen.height == 0) return;

            // Headless runs report NaNs until the panel has lived a frame.
            var panelSize = new Vector2(root.resolvedStyle.width, root.resolvedStyle.height);
            if (float.IsNaN(panelSize.x) || float.IsNaN(panelSize.y)) return;
            if (Screen.safeArea == lastSafe && panelSize == lastPanel) return;
            lastSafe = Screen.safeArea;
            lastPanel = panelSize;

            // Converts screen pixels to panel units on each axis. For example, a 1920-unit panel
            // on a 3840-pixel screen gives 0.5, so a safe area starting at 88 px gives 24 + 44 =
            // 68 units of left padding.
            float unitsPerPixelX = panelSize.x / Screen.width;
            float unitsPerPixelY = panelSize.y / Screen.height;
            const float sideMargin = 24f;
            const float edgeMargin = 20f;

            style.paddingLeft = sideMargin + lastSafe.xMin * unitsPerPixelX;
            style.paddingRight = sideMargin + (Screen.width - lastSafe.xMax) * unitsPerPixelX;
            // Screen.safeArea has its origin at the bottom left, so the top inset is the height
            // minus yMax and the bottom inset is yMin.
            style.paddingTop = edgeMargin + (Screen.height - lastSafe.yMax) * unitsPerPixelY;
            style.paddingBottom = edgeMargin + lastSafe.yMin * unitsPerPixelY;
        }

        /// <summary>A named setting card: painted mark, title, one-line description, control.</summary>
        public static SettingsCard Card(string icon, string title, string description,
                                 VisualElement control, out Label descriptionLabel)
        {
            // The icon sits in a badge, the title and description are stacked, and the control,
            // when given, is added last with the control class.
            var card = new SettingsCard();
            var badge = new VisualElement();
            badge.AddToClassList("settings-card-badge");
            var mark = new RiftIcon { icon = icon };
            mark.AddToClassList("settings-card-icon");
            badge.Add(mark);

            var text = new VisualElement();
            text.AddToClassList("settings-card-text");
            var titleLabel = new Label(title);
            titleLabel.AddToClassList("settings-card-title");
            descriptionLabel = new Label(description);
            descriptionLabel.AddToClassList("settings-card-description");
            text.Add(titleLabel);
            text.Add(descriptionLabel);

            card.Add(badge);
            card.Add(text);
            if (control != null)
            {
                control.AddToClassList("settings-card-control");
                card.Add(control);
            }
            return card;
        }

        public static SettingsCard Card(string icon, string title, string description, VisualElement control)
            => Card(icon, title, description, control, out _);

        /// <summary>
        /// A page is a plain empty element; the settings-page class is added later by AddTab.
        /// </summary>
        static VisualElement Page() => new();

        static Label Note(string text)
        {
            var note = new Label(text);
            note.AddToClassList("settings-note");
            return note;
        }

        // --- General, sound, graphics and training pages ---

        static readonly string[] QualityKeys = { "low", "medium", "high", "ultra" };
        /// <summary>
        /// Each key array is indexed by the setting's int value: EffectKeys by AbilityEffects,
        /// RiftPulseKeys by the rift pulse choice 0 to 2, and QualityKeys by quality level 0 to 3.
        /// </summary>
        static readonly string[] EffectKeys = { "all", "ults", "minimum" };
        static readonly string[] RiftPulseKeys = { "off", "portal", "full" };
        /// <summary>
        /// SoundIcons and SoundKeys are indexed by the audio group number that BuildSound loops
        /// over. Both have six entries.
        /// </summary>
        static readonly string[] SoundIcons = { "speaker", "tap", "helmet", "swords", "music", "music" };
        static readonly string[] SoundKeys = { "master", "interface", "heroes", "battle", "menu_music", "battle_music" };

        /// <summary>
        /// The general page holds the language picker, the two emote switches, the ping switch, the
        /// tutorial and patch-notes buttons, the mobile-data switch and the quit card. Two
        /// refreshers repaint the switches and hide cards by place, by host handlers and by
        /// download size.
        /// </summary>
        VisualElement BuildGeneral()
        {
            VisualElement page = Page();

            page.Add(LocalizedCard("globe", "settings.language.title", "settings.language.description", new RiftLanguagePicker(true)));

            var others = new Switch("emotesSwitch", () =>
            {
                BattlePreferences.ShowOthersEmotes = !BattlePreferences.ShowOthersEmotes;
                Refresh();
                EmotesChanged?.Invoke();
            }, localization, "common.show", "common.hidden");
            var edge = new Switch("edgeEmotesSwitch", () =>
            {
                BattlePreferences.ShowEdgeEmotes = !BattlePreferences.ShowEdgeEmotes;
                Refresh();
                EmotesChanged?.Invoke();
            }, localization, "common.show", "common.hidden");
            page.Add(LocalizedCard("emote", "settings.emotes.title", "settings.emotes.description", others));
            SettingsCard edgeCard = LocalizedCard("emote", "settings.edge_emotes.title", "settings.edge_emotes.description", edge);
            page.Add(edgeCard);

            var ping = new Switch("pingSwitch", () =>
            {
                BattlePreferences.ShowPing = !BattlePreferences.ShowPing;
                Refresh();
            }, localization, "common.on", "common.off");
            page.Add(LocalizedCard("signal", "settings.ping.title", "settings.ping.description", ping));

            var replay = new StandardButton { name = "tutorialReplay" };
            localization.Bind(replay, "settings.tutorial.replay");
            replay.AddToClassList("settings-tutorial-replay");
            replay.clicked += () => TutorialRequested?.Invoke();
            SettingsCard tutorialCard = LocalizedCard("tutorial", "settings.tutorial.title", "settings.tutorial.description", replay);
            page.Add(tutorialCard);

            var notes = new StandardButton { name = "patchNotesOpen" };
            localization.Bind(notes, "settings.patch_notes.open");
            notes.AddToClassList("settings-tutorial-replay");
            notes.clicked += () => PatchNotesRequested?.Invoke();
            SettingsCard notesCard = LocalizedCard("list-painted", "settings.patch_notes.title", "settings.patch_notes.description", notes);
            page.Add(notesCard);

            // Allow becomes Deny, and any other value becomes Allow.
            var mobile = new Switch("mobileDownloadsSwitch", () =>
            {
                ContentPacks.MobileData = ContentPacks.MobileData == MobileDataChoice.Allow
                    ? MobileDataChoice.Deny : MobileDataChoice.Allow;
                Refresh();
            }, localization, "common.on", "common.off");
            SettingsCard mobileCard = LocalizedCard("download-painted", "settings.downloads.mobile", null, mobile, out Label mobileNote);
            page.Add(mobileCard);

            refreshers.Add(() =>
            {
                mobile.Show(ContentPacks.MobileData == MobileDataChoice.Allow);
                long bytes = ContentPacks.PreviewTotalBytes() + ContentPacks.MusicTotalBytes();
                localization.Bind(mobileNote, "settings.downloads.mobile_hint", "text", ContentPacks.FormatSize(bytes));
                // With no preview or music bytes to fetch, the mobile-data card is hidden.
                mobileCard.EnableInClassList("is-hidden", bytes <= 0);
            });
            refreshers.Add(() =>
            {
                bool showOthers = BattlePreferences.ShowOthersEmotes;
                others.Show(showOthers);
                edge.Show(BattlePreferences.ShowEdgeEmotes);
                ping.Show(BattlePreferences.ShowPing);
                // The edge emote switch is disabled while other players' emotes are hidden.
                edge.SetEnabled(showOthers);
                edgeCard.EnableInClassList("is-disabled", !showOthers);
                // The tutorial card shows only in the menu and only when a host has subscribed to
                // TutorialRequested. The patch-notes card also needs PatchNotesAvailable set and
                // returning true.
                tutorialCard.EnableInClassList("is-hidden", place != SettingsPlace.Menu || TutorialRequested == null);
                notesCard.EnableInClassList("is-hidden", place != SettingsPlace.Menu || PatchNotesRequested == null
                    || PatchNotesAvailable == null || !PatchNotesAvailable());
            });

            AddQuitCard(page);
            return page;
        }

        /// <summary>
        /// One stepped volume slider per audio group. Each change sets that group's volume and
        /// plays a preview, and each group has a refresher that moves its slider to the stored
        /// volume.
        /// </summary>
        VisualElement BuildSound()
        {
            VisualElement page = Page();
            for (int i = 0; i < GameAudio.Titles.Length; i++)
            {
                var group = (GameAudio.Group)i;
                // The slider's name is the sound tab id followed by the group's enum name.
                var steps = new Steps(SoundTab + group, GameAudio.VolumeSteps,
                    _ => "",
                    percent =>
                    {
                        GameAudio.SetVolume(group, percent);
                        GameAudio.Preview(group);
                    },
                    (label, percent) =>
                    {
                        // A volume of 0 reads as off; any other step shows its percentage.
                        if (percent == 0)
                        {
                            localization.Bind(label, "common.off");
                            return;
                        }
                        localization.Bind(label, "settings.sound.percent", "text", percent);
                    });
                page.Add(LocalizedCard(SoundIcons[i], "settings.sound." + SoundKeys[i], "settings.sound." + SoundKeys[i] + "_note", steps));
                refreshers.Add(() => steps.Show(GameAudio.Volume(group)));
            }
            page.Add(LocalizedNote("settings.sound.saved"));
            return page;
        }

        /// <summary>
        /// The graphics page has the quality choice, the HD card, switches for shadows,
        /// post-processing and wind, a rift pulse choice, a frame-rate choice, an ability effects
        /// choice, an enemy status switch and the arena sections. A single refresher repaints them
        /// all from the current quality level.
        /// </summary>
        VisualElement BuildGraphics()
        {
            VisualElement page = Page();

            var levels = new int[4];
            for (int i = 0; i < levels.Length; i++) levels[i] = i;
            var quality = new Choice("graphicsQuality", levels, _ => "", ChooseQuality,
                (button, level) => localization.Bind(button, "settings.graphics." + QualityKeys[level]));
            quality.AddToClassList("settings-choices--quality");
            page.Add(LocalizedCard("monitor", "settings.graphics.quality", null, quality, out Label qualityNote));
            page.Add(BuildHdCard());

            var shadows = new Switch("shadowsSwitch", () =>
            {
                // Shadows cannot be toggled at level 0, which the refresher also shows as
                // disabled.
                if (GraphicsQuality.Level == 0) return;
                GraphicsQuality.SetShadows(!GraphicsQuality.ShadowsSetting);
                Refresh();
            }, localization, "common.on", "common.off");
            SettingsCard shadowsCard = LocalizedCard("sun", "settings.graphics.shadows", null, shadows, out Label shadowsNote);
            page.Add(shadowsCard);

            var post = new Switch("postProcessingSwitch", () =>
            {
                // Post-processing is locked when the level does not allow it or when the theme
                // forbids it.
                if (!GraphicsQuality.PostProcessingAvailable(GraphicsQuality.Level) || GraphicsQuality.ThemeForbidsPostProcessing) return;
                GraphicsQuality.SetPostProcessing(!GraphicsQuality.PostProcessingSetting(GraphicsQuality.Level));
                Refresh();
            }, localization, "common.on", "common.off");
            SettingsCard postCard = LocalizedCard("brush", "settings.graphics.postfx", null, post, out Label postNote);
            postCard.name = "postProcessingCard";
            page.Add(postCard);

            var wind = new Switch("windSwitch", () =>
            {
                if (!GraphicsQuality.WindAvailable(GraphicsQuality.Level)) return;
                GraphicsQuality.SetWind(!GraphicsQuality.WindSetting);
                Refresh();
            }, localization, "common.on", "common.off");
            SettingsCard windCard = LocalizedCard("wind", "settings.graphics.wind", null, wind, out Label windNote);
            windCard.name = "windCard";
            page.Add(windCard);

            var pulse = new Choice("riftPulse", new[] { 0, 1, 2 },
                _ => "",
                value =>
                {
                    GraphicsQuality.SetRiftPulse(value);
                    Refresh();
                },
                (button, value) => localization.Bind(button, "settings.graphics.rift_pulse_" + RiftPulseKeys[value]));
            SettingsCard pulseCard = LocalizedCard("rift-pulse", "settings.graphics.rift_pulse", null, pulse, out Label pulseNote);
            pulseCard.name = "riftPulseCard";
            pulseCard.AddToClassList("settings-card--stacked");
            pulseCard.AddToClassList("settings-card--choices");
            pulse.AddToClassList("settings-choices--wide");
            page.Add(pulseCard);

            bool desktopRates = DisplaySettings.Available;
            // Desktop uses a fixed list; other platforms build theirs from the maximum refresh
            // rate.
            int[] rates = desktopRates ? FrameRateChoice.DesktopOptions : FrameRateChoice.Options(GraphicsQuality.MaxRefreshHz);
            var rate = new Choice("graphicsRate", rates,
                fps => fps == 0 ? "" : fps.ToString(),
                fps =>
                {
                    // On desktop the frame rate cannot change while vsync is on.
                    if (desktopRates && DisplaySettings.VSync) return;
                    GraphicsQuality.SetFrameRate(fps);
                    Refresh();
                },
                (button, fps) =>
                {
                    if (fps == 0) localization.Bind(button, "settings.graphics.fps_unlimited");
                });
            SettingsCard rateCard = LocalizedCard("gauge", "settings.graphics.fps", "settings.graphics.fps_note", rate, out Label rateNote);
            rateCard.name = "frameRateCard";
            if (desktopRates)
            {
                rateCard.AddToClassList("settings-card--stacked");
                rateCard.AddToClassList("settings-card--choices");
                rate.AddToClassList("settings-choices--wide");
                rate.AddToClassList("settings-choices--rates");
            }
            page.Add(rateCard);

            var effects = new Choice("abilityEffects", BattlePreferences.AbilityEffectOptions,
                _ => "",
                value =>
                {
                    BattlePreferences.AbilityEffects = (AbilityEffects)value;
                    Refresh();
                },
                (button, value) => localization.Bind(button, "settings.graphics.effects_" + EffectKeys[value]));
            page.Add(LocalizedCard("star", "settings.graphics.effects", null, effects, out Label effectsNote));

            var status = new Switch("enemyStatusSwitch", () =>
            {
                BattlePreferences.ShowEnemyStatus = !BattlePreferences.ShowEnemyStatus;
                Refresh();
            }, localization, "common.on", "common.off");
            page.Add(LocalizedCard("eye", "settings.graphics.status", "settings.graphics.status_note", status));

            BuildArenaSections(page);

            refreshers.Add(() =>
            {
                // Clamped so the QualityKeys lookup stays within its four entries.
                int level = Mathf.Clamp(GraphicsQuality.Level, 0, 3);
                quality.Show(level);
                // At level 3 with downloadable HD textures the note uses a dedicated text;
                // otherwise it uses the note for that level.
                localization.Bind(qualityNote, level == 3 && HdTextures.Downloadable
                    ? "settings.graphics.note.ultra_mobile" : "settings.graphics.note." + QualityKeys[level]);
                RefreshHd();

                bool low = level == 0;
                shadows.Show(GraphicsQuality.ShadowsEnabled(level));
                shadows.SetEnabled(!low);
                shadowsCard.EnableInClassList("is-disabled", low);
                localization.Bind(shadowsNote, low ? "settings.graphics.shadows_note_low" : "settings.graphics.shadows_note");

                // A theme that forbids post-processing overrides the level, and it has its own
                // note.
                bool themeForbids = GraphicsQuality.ThemeForbidsPostProcessing;
                bool postAvailable = GraphicsQuality.PostProcessingAvailable(level) && !themeForbids;
                post.Show(postAvailable && GraphicsQuality.PostProcessingSetting(level));
                post.SetEnabled(postAvailable);
                postCard.EnableInClassList("is-disabled", !postAvailable);
                localization.Bind(postNote, themeForbids ? "settings.graphics.postfx_note_theme"
                    : postAvailable ? "settings.graphics.postfx_note" : "settings.graphics.postfx_note_low");

                bool windAvailable = GraphicsQuality.WindAvailable(level);
                wind.Show(windAvailable && GraphicsQuality.WindSetting);
                wind.SetEnabled(windAvailable);
                windCard.EnableInClassList("is-disabled", !windAvailable);
                localization.Bind(windNote, windAvailable ? "settings.graphics.wind_note" : "settings.graphics.wind_note_low");

                pulse.Show(GraphicsQuality.RiftPulse);
                localization.Bind(pulseNote, windAvailable ? "settings.graphics.rift_pulse_note" : "settings.graphics.rift_pulse_note_low");

                rate.Show(GraphicsQuality.FrameRate);
                // Only the desktop list is locked by vsync; other platforms leave the rate choice
                // enabled.
                if (desktopRates)
                {
                    bool vsync = DisplaySettings.VSync;
                    rate.SetEnabled(!vsync);
                    rateCard.EnableInClassList("is-disabled", vsync);
                    localization.Bind(rateNote, vsync ? "settings.graphics.fps_note_vsync" : "settings.graphics.fps_note_desktop");
                }

                int effect = (int)BattlePreferences.AbilityEffects;
                effects.Show(effect);
                // The effects value indexes EffectKeys for its note.
                localization.Bind(effectsNote, "settings.graphics.effects_note_" + EffectKeys[effect]);
                status.Show(BattlePreferences.ShowEnemyStatus);
            });
            return page;
        }

        /// <summary>
        /// The training page has a scope note, a speed choice and a preparation slider. When place
        /// is OnlineMatch both controls are disabled and their callbacks return early; otherwise
        /// the note tells whether the change applies to the current training or the next one.
        /// </summary>
        VisualElement BuildTraining()
        {
            VisualElement page = Page();

            Label note = Note("");
            note.name = "trainingScopeNote";
            note.AddToClassList("settings-note--lead");
            page.Add(note);

            var speed = new Choice("trainingSpeed", BattlePreferences.TrainingSpeeds,
                _ => "",
                value =>
                {
                    // Ignored during an online match, where the setting cannot change.
                    if (place == SettingsPlace.OnlineMatch) return;
                    BattlePreferences.TrainingSpeed = value;
                    Refresh();
                    TrainingSpeedChanged?.Invoke(value);
                },
                (button, value) => localization.Bind(button, "settings.training.speed_value", "text", value));
            SettingsCard speedCard = LocalizedCard("speed", "settings.training.speed", "settings.training.speed_note", speed);

            var preparation = new Steps("trainingPreparation", BattlePreferences.PreparationTimes,
                _ => "",
                value =>
                {
                    if (place == SettingsPlace.OnlineMatch) return;
                    // Unlike speed, a preparation change writes the preference and raises its
                    // event without calling Refresh.
                    BattlePreferences.TrainingPreparation = value;
                    TrainingPreparationChanged?.Invoke(value);
                },
                (label, value) => localization.Bind(label, "settings.training.seconds", "text", value));
            SettingsCard preparationCard = LocalizedCard("hourglass", "settings.training.preparation", "settings.training.preparation_note", preparation);

            page.Add(speedCard);
            page.Add(preparationCard);

            refreshers.Add(() =>
            {
                bool locked = place == SettingsPlace.OnlineMatch;
                // locked gives the locked note, a training place gives the note for the current
                // session, and any other place gives the note for the next session.
                localization.Bind(note, locked ? "settings.training.locked"
                    : place == SettingsPlace.Training ? "settings.training.only" : "settings.training.next");
                speed.Show(BattlePreferences.TrainingSpeed);
                preparation.Show(BattlePreferences.TrainingPreparation);
                foreach (var card in new[] { speedCard, preparationCard })
                    card.EnableInClassList("is-disabled", locked);
                speed.SetEnabled(!locked);
                preparation.SetEnabled(!locked);
            });
            return page;
        }

        /// <summary>A yes/no pill kept for targeted toggle instances.</summary>
        public sealed class Switch : Button
        {
            /// <summary>
            /// The caption shows onKey or offKey according to the last Show call; the switch does
            /// not track its own state.
            /// </summary>
            readonly Label caption = new();
            readonly LocalizedUIToolkitScope localization;
            readonly string onKey;
            readonly string offKey;

            /// <summary>
            /// Every click plays the toggle sound and then calls toggled. The owner flips its
            /// preference there and calls Refresh, which comes back to Show.
            /// </summary>
            public Switch(string id, Action toggled, LocalizedUIToolkitScope localized, string onCaption = "common.show", string offCaption = "common.hidden")
            {
                localization = localized;
                onKey = onCaption;
                offKey = offCaption;
                caption.name = id + "Caption";
                name = id;
                AddToClassList("settings-switch");
                // Plays its own toggle sound instead of the shared click.
                AddToClassList("rg-sound-none");
                caption.AddToClassList("settings-switch-label");
                Add(caption);
                var knob = new VisualElement();
                knob.AddToClassList("settings-switch-knob");
                knob.pickingMode = PickingMode.Ignore;
                Add(knob);
                clicked += () =>
                {
                    GameAudio.Play("ui_toggle", 1f);
                    toggled();
                };
            }

            /// <summary>
            /// Sets the is-on class and rebinds the caption to the matching key.
            /// </summary>
            public void Show(bool on)
            {
                EnableInClassList("is-on", on);
                localization.Bind(caption, on ? onKey : offKey);
            }
        }

        /// <summary>An exclusive row of buttons, one per discrete value.</summary>
        sealed class Choice : VisualElement
        {
            readonly int[] options;
            readonly List<Button> buttons = new();

            /// <summary>
            /// One button per value, named id plus the value, for example graphicsQuality3. The
            /// caption is set first and localize, when given, can then rebind it.
            /// </summary>
            public Choice(string id, int[] values, Func<int, string> caption, Action<int> chosen, Action<Button, int> localize = null)
            {
                options = values;
                AddToClassList("settings-choices");
                foreach (int value in values)
                {
                    int option = value;
                    // A per-iteration copy, so each button reports its own value.
                    var button = new Button(() => chosen(option)) { name = id + option };
                    button.text = caption(option);
                    button.AddToClassList("settings-choice");
                    Add(button);
                    buttons.Add(button);
                    localize?.Invoke(button, option);
                }
            }

            /// <summary>
            /// Marks the button whose value equals value. A value not in the list leaves every
            /// button unselected.
            /// </summary>
            public void Show(int value)
            {
                for (int i = 0; i < buttons.Count; i++)
                    buttons[i].EnableInClassList("is-selected", options[i] == value);
            }
        }

        /// <summary>A slider that only rests on the given values.</summary>
        /// <remarks>
        /// A fill strip sits under the dragger so a held value reads as a level.
        /// </remarks>
        sealed class Steps : VisualElement
        {
            readonly SliderInt slider;
            readonly int[] options;
            readonly Func<int, string> caption;
            readonly Action<Label, int> localize;
            readonly Label value = new();
            readonly VisualElement fill = new();

            /// <summary>
            /// The slider runs over positions 0 to n-1, and changed is called with the option at
            /// the new position. A localize callback takes precedence over caption when painting
            /// the value label.
            /// </summary>
            public Steps(string id, int[] values, Func<int, string> text, Action<int> changed, Action<Label, int> localized = null)
            {
                options = values;
                caption = text;
                localize = localized;
                value.name = id + "Value";
                AddToClassList("settings-steps");
                // Positions, not option values, so options need not be evenly spaced.
                slider = new SliderInt(0, values.Length - 1) { name = id };
                slider.AddToClassList("settings-slider");
                // No shared click sound while dragging.
                slider.AddToClassList("rg-sound-none");
                fill.AddToClassList("settings-slider-fill");
                fill.pickingMode = PickingMode.Ignore;
                // The fill goes inside the slider's tracker when that element is found.
                slider.Q("unity-base-slider__tracker")?.Add(fill);
                // Fires only on user changes, because Show uses SetValueWithoutNotify.
                slider.RegisterValueChangedCallback(evt =>
                {
                    Paint(evt.newValue);
                    changed(options[evt.newValue]);
                });
                value.AddToClassList("settings-steps-value");
                Add(slider);
                Add(value);
            }

            /// <summary>
            /// Moves the slider to the position of current without calling changed. A value that is
            /// not in the list shows the last position.
            /// </summary>
            public void Show(int current)
            {
                int at = Array.IndexOf(options, current);
                if (at < 0) at = options.Length - 1;
                slider.SetValueWithoutNotify(at);
                Paint(at);
            }

            /// <summary>
            /// The fill width is the position's share of the track. With five options, position 2
            /// gives 100 × 2 / 4 = 50%; a single option fills 100%.
            /// </summary>
            void Paint(int at)
            {
                if (localize != null) localize(value, options[at]);
                else value.text = caption(options[at]);
                fill.style.width = Length.Percent(options.Length > 1 ? 100f * at / (options.Length - 1) : 100f);
            }
        }
    }
}
