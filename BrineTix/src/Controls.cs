using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;
using BrineTix.Localization;

namespace BrineTix {

// Keyboard shortcuts. Hotkeys are unavailable on a mobile platform. Settings
// live in PlayerPrefs; a missing key means the default binding:
//
//   controls.<HotkeyAction enum name> -> int keycode (UnityEngine.KeyCode)
//   controls.hints                    -> 0|1 (hint plates on buttons)
public static class Controls {
  public const string Prefix = "controls.";
  public const string HintsPreference = Prefix + "hints";

  // Test override: null = the real platform (Application.isMobilePlatform).
  public static bool? MobileOverride;
  public static bool Available => !(MobileOverride ?? Application.isMobilePlatform);

  public static readonly HotkeyAction[] Actions =
    (HotkeyAction[])Enum.GetValues(typeof(HotkeyAction));

  // The default bindings. The hero keys run from "1" upward.
  public static KeyCode Default(HotkeyAction action) {
    switch (action) {
      case HotkeyAction.Guild:         return KeyCode.F;
      case HotkeyAction.Backpack:      return KeyCode.B;
      case HotkeyAction.Camera:        return KeyCode.C;
      case HotkeyAction.Damage:        return KeyCode.Tab;
      case HotkeyAction.Ready:         return KeyCode.Space;
      case HotkeyAction.TavernRefresh: return KeyCode.R;
      case HotkeyAction.HeroBook:      return KeyCode.H;
      case HotkeyAction.Emotes:        return KeyCode.T;
      case HotkeyAction.Pause:         return KeyCode.P;
      case HotkeyAction.SpeedUp:       return KeyCode.Equals;
      case HotkeyAction.SpeedDown:     return KeyCode.Minus;
      // Hero actions follow Player1 in the enum: Player1 maps to "1", and Player1 + 2
      // maps to "3".
      default:                         return KeyCode.Alpha1 + ((int)action - (int)HotkeyAction.Player1);
    }
  }

  // -1 for non-hero actions; 0 and up for the hero actions.
  public static int PlayerIndex(HotkeyAction action) =>
    action >= HotkeyAction.Player1 ? (int)action - (int)HotkeyAction.Player1 : -1;

  static readonly Dictionary<HotkeyAction, KeyCode> cache = new();
  // The defaults are cached too, so PlayerPrefs is read once per action.
  public static KeyCode Get(HotkeyAction action) {
    if (cache.TryGetValue(action, out var key))
      return key;
    var pref = Prefix + action;
    // A stored None (written by Clear) passes the check below and keeps the action unbound.
    key = PlayerPrefs.HasKey(pref) ? (KeyCode)PlayerPrefs.GetInt(pref) : Default(action);
    // In case something stored a key we will not bind, fall back.
    if (key != KeyCode.None && !Bindable(key))
      key = Default(action);
    return cache[action] = key;
  }

  static void Store(HotkeyAction action, KeyCode key) {
    PlayerPrefs.SetInt(Prefix + action, (int)key);
    cache[action] = key;
  }

  public static HotkeyAction? Owner(KeyCode key) {
    // Keypad keys are looked up as their main-row equivalent. None never has an owner, so unbound
    // actions never count as holding it.
    key = Normalize(key);
    if (key == KeyCode.None)
      return null;
    foreach (var action in Actions)
      if (Get(action) == key)
        return action;
    return null;
  }

  // Bind a key to an action. The occupant (if any) trades its key to us — the
  // result tells the caller what was swapped.
  public struct Change {
    public HotkeyAction action;
    public KeyCode key;
    public HotkeyAction? swapped;
    public KeyCode swappedKey;
  }

  public static Change Assign(HotkeyAction action, KeyCode key) {
    key = Normalize(key);
    var change = new Change { action = action, key = key };
    var previous = Get(action);
    var occupied = Owner(key);
    // This is a swap. The occupant takes our previous key, which may be None and so leave it
    // unbound. Rebinding an action to its own key swaps nothing.
    if (occupied is HotkeyAction other && other != action) {
      Store(other, previous);
      change.swapped = other;
      change.swappedKey = previous;
    }
    Store(action, key);
    PlayerPrefs.Save();
    Notify();
    return change;
  }

  // Leaves the action without a key.
  public static void Clear(HotkeyAction action) {
    Store(action, KeyCode.None);
    PlayerPrefs.Save();
    Notify();
  }

  public static void ResetDefaults() {
    foreach (var action in Actions)
      PlayerPrefs.DeleteKey(Prefix + action);
    // Without this the cache would keep serving the old bindings.
    cache.Clear();
    PlayerPrefs.Save();
    Notify();
  }

  public static bool IsDefault {
    get {
      foreach (var action in Actions)
        if (Get(action) != Default(action))
          return false;
      return true;
    }
  }

  // Per-button hint plates; on unless the player turned them off.
  public static bool ShowHints {
    // Hint plates are on when the preference is absent.
    get => PlayerPrefs.GetInt(HintsPreference, 1) != 0;
    set { PlayerPrefs.SetInt(HintsPreference, value ? 1 : 0); PlayerPrefs.Save(); Notify(); }
  }

  public static bool HintsShown => Available && ShowHints;

  public static event Action Changed;
  // Bumped on every change, for readers that poll instead of subscribing.
  public static int Version { get; private set; }
  static void Notify() {
    Version++;
    Changed?.Invoke();
  }

  // Drops the cache so the next Get reads PlayerPrefs again.
  public static void Reload() {
    cache.Clear();
    Notify();
  }

  // Whether a key may be bound to an action.
  public static bool Bindable(KeyCode key) {
    // Escape is in none of these lists; it is kept for ending a capture.
    if (key >= KeyCode.A && key <= KeyCode.Z) return true;
    if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return true;
    if (key >= KeyCode.Keypad0 && key <= KeyCode.KeypadEquals) return true;
    if (key >= KeyCode.F1 && key <= KeyCode.F12) return true;
    // This KeyCode range covers the four arrows plus Insert, Home, End, PageUp and PageDown.
    if (key >= KeyCode.UpArrow && key <= KeyCode.PageDown) return true;
    switch (key) {
      case KeyCode.Backspace: case KeyCode.Tab: case KeyCode.Return: case KeyCode.Space:
      case KeyCode.Quote: case KeyCode.Plus: case KeyCode.Comma: case KeyCode.Minus:
      case KeyCode.Period: case KeyCode.Slash: case KeyCode.Semicolon: case KeyCode.Equals:
      case KeyCode.LeftBracket: case KeyCode.Backslash: case KeyCode.RightBracket:
      case KeyCode.BackQuote: case KeyCode.Delete: case KeyCode.CapsLock:
      case KeyCode.LeftShift: case KeyCode.RightShift:
      case KeyCode.LeftControl: case KeyCode.RightControl:
        return true;
      default:
        return false;
    }
  }

  public static KeyCode Normalize(KeyCode key) {
    // Keypad digits become main-row digits, so Keypad5 gives Alpha5.
    if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
      return (KeyCode)((int)KeyCode.Alpha0 + (int)key - (int)KeyCode.Keypad0);
    switch (key) {
      case KeyCode.Plus: case KeyCode.KeypadPlus: return KeyCode.Equals;
      case KeyCode.KeypadMinus:   return KeyCode.Minus;
      case KeyCode.KeypadDivide:  return KeyCode.Slash;
      case KeyCode.KeypadPeriod:  return KeyCode.Period;
      case KeyCode.KeypadEnter:   return KeyCode.Return;
      case KeyCode.KeypadEquals:  return KeyCode.Equals;
      default: return key;
    }
  }

  /// <summary>
  /// The reverse of Normalize, so a binding fires from both the main row and the keypad. Keys with
  /// no twin give None, which never reads as pressed.
  /// </summary>
  static KeyCode Twin(KeyCode key) {
    if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
      return (KeyCode)((int)KeyCode.Keypad0 + (int)key - (int)KeyCode.Alpha0);
    switch (key) {
      case KeyCode.Minus:  return KeyCode.KeypadMinus;
      case KeyCode.Slash:  return KeyCode.KeypadDivide;
      case KeyCode.Period: return KeyCode.KeypadPeriod;
      case KeyCode.Return: return KeyCode.KeypadEnter;
    }
    // "=" is also pressed as the keypad "+".
    if (key == KeyCode.Equals)
      return KeyCode.KeypadPlus;
    return KeyCode.None;
  }

  public static string Caption(KeyCode key) {
    if (key == KeyCode.None)
      return "—";
    if (key >= KeyCode.A && key <= KeyCode.Z)
      return key.ToString();
    if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
      return ((int)key - (int)KeyCode.Alpha0).ToString();
    if (key >= KeyCode.F1 && key <= KeyCode.F12)
      return key.ToString();
    switch (key) {
      case KeyCode.Space:       return RiftText.Get("settings.controls.key_space");
      case KeyCode.Return:      return RiftText.Get("settings.controls.key_enter");
      case KeyCode.Tab:         return "Tab";
      case KeyCode.Backspace:   return "Backspace";
      case KeyCode.Delete:      return "Del";
      case KeyCode.Insert:      return "Ins";
      case KeyCode.Home:        return "Home";
      case KeyCode.End:         return "End";
      case KeyCode.PageUp:      return "PgUp";
      case KeyCode.PageDown:    return "PgDn";
      case KeyCode.UpArrow:     return "↑";
      case KeyCode.DownArrow:   return "↓";
      case KeyCode.LeftArrow:   return "←";
      case KeyCode.RightArrow:  return "→";
      // Plus and KeypadPlus normalize to Equals, so Equals is shown as "+".
      case KeyCode.Equals:      return "+";
      case KeyCode.Minus:       return "−";
      case KeyCode.LeftBracket: return "[";
      case KeyCode.RightBracket:return "]";
      case KeyCode.Semicolon:   return ";";
      case KeyCode.Quote:       return "'";
      case KeyCode.BackQuote:   return "`";
      case KeyCode.Comma:       return ",";
      case KeyCode.Period:      return ".";
      case KeyCode.Slash:       return "/";
      case KeyCode.Backslash:   return "\\";
      case KeyCode.CapsLock:    return "Caps";
      case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
      case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
      default: return key.ToString();
    }
  }

  public static string Caption(HotkeyAction action) => Caption(Get(action));

  // ---- All reading goes through the helpers below. ----
  // Inject lets automated tests press keys on a machine without a keyboard;
  // injected keys count as pressed for one frame.
  public static void Inject(params KeyCode[] keys) {
    injected.Clear();
    foreach (var key in keys)
      injected.Add(key);
    // Injected keys are read on the next frame, not on this one.
    injectedFrame = Time.frameCount + 1; // visible to the Update right after this one
  }

  /// <summary>
  /// Injected keys count only on their own frame, and only while the set is non-empty.
  /// </summary>
  static bool Injected => injectedFrame == Time.frameCount && injected.Count > 0;

  public static bool AnyKeyDown => Input.anyKeyDown || Injected;

  public static bool KeyDown(KeyCode key) =>
    key != KeyCode.None && (Input.GetKeyDown(key) || (Injected && injected.Contains(key)));

  public static bool Pressed(HotkeyAction action) {
    var key = Get(action);
    return key != KeyCode.None && (KeyDown(key) || KeyDown(Twin(key)));
  }

  // True while a text field (uGUI or UI Toolkit) has the focus.
  public static bool TextInputFocused() {
    var current = EventSystem.current;
    var go = current ? current.currentSelectedGameObject : null;
    if (go && go.TryGetComponent<InputField>(out var field) && field.isFocused)
      return true;
    foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)) {
      if (!doc.isActiveAndEnabled)
        continue;
      // Focus may sit on an inner element of a TextField, hence the ancestor check.
      if (doc.rootVisualElement?.panel?.focusController?.focusedElement is VisualElement focused
        && (focused is TextField || focused.GetFirstAncestorOfType<TextField>() != null))
        return true;
    }
    return false;
  }

  // ---- Rebind capture ----
  public static HotkeyAction? Capturing { get; private set; }

  // While a rebind is listening, and on the frame it ends, the keyboard belongs
  // to the capture.
  public static bool KeyboardTaken => Capturing != null || captureEndedFrame == Time.frameCount;

  public static void BeginCapture(HotkeyAction action, Action<KeyCode> done) {
    Capturing = action;
    captured = done;
    // Creates the poller on first use; PollCapture runs only from it.
    ControlsInput.Ensure();
  }

  public static void CancelCapture() {
    if (Capturing == null)
      return;
    Capturing = null;
    captured = null;
    // Marks the frame so the key read on it is not also taken as a hotkey.
    captureEndedFrame = Time.frameCount;
  }

  internal static void PollCapture() {
    if (Capturing == null || !AnyKeyDown)
      return;
    var key = KeyCode.None;
    var canceled = false;
    // Escape is checked first, so pressing it together with another key cancels instead of
    // binding.
    if (KeyDown(KeyCode.Escape)) {
      // Escape ends the listen with no key; it is never bound.
      canceled = true;
    } else {
      // When several keys go down together, the first bindable one in KeyCode order wins. The raw
      // code is passed on, keypad keys included.
      foreach (KeyCode code in Enum.GetValues(typeof(KeyCode))) {
        if (Bindable(code) && KeyDown(code)) {
          key = code;
          // Here canceled means the listen is over, with or without a key.
          canceled = true;
          break;
        }
      }
    }
    if (!canceled)
      return; // an unbindable key — keep listening
    // State is cleared before the callback, so done may begin a new capture.
    var done = captured;
    Capturing = null;
    captured = null;
    captureEndedFrame = Time.frameCount;
    // Consumes this frame's Escape so no screen also answers the press.
    EscapeKey.Spend();
    done?.Invoke(key);
  }

  static readonly HashSet<KeyCode> injected = new();
  static int injectedFrame = -1;
  /// <summary>
  /// The starting value matches no frame count, so KeyboardTaken stays false until a capture ends.
  /// </summary>
  static int captureEndedFrame = -10;
  static Action<KeyCode> captured;
}
}
