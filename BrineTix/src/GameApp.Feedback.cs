using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix {
  public sealed partial class GameApp {
    // Match context for a feedback report: mode, map, wave and phase only.
    string FeedbackMatchContext() {
      // Empty outside a battle.
      if (home || state == null) return "";
      // A map index out of range is reported as the raw number.
      var map = mapIndex >= 0 && mapIndex < Catalog.Maps.Length
        ? Catalog.Maps[mapIndex].id : mapIndex.ToString();
      var mode = online ? "online room=" + roomCode
        : IsTraining ? "training" : "local";
      return mode + " map=" + map + " wave=" + state.wave + " phase=" + state.phase;
    }
    // An open login screen takes precedence over the menu and the battle.
    string ErrorScreenContext() {
      if (loginScreen && loginScreen.gameObject.activeSelf) return "login";
      if (home || state == null) return "menu";
      return online ? "battle/online" : IsTraining ? "battle/training" : "battle/local";
    }
  }
}
