/*
 * Decides what the match result shows for progress and keeps the parsed online progress.
 * NoteGuardianResult parses the raw result and passes any Guardian unlocks to the account.
 * ResultProgressState then picks the column: online ranked or casual matches use that parsed
 * block, and offline runs ask the account about the profile's training run.
 */
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;

namespace BrineTix {
  // Guardian progress shown with the match result.
  public sealed partial class GameApp {
    void NoteGuardianResult(string raw) {
      matchProgress = AccountClient.ParseMatchProgress(raw);
      // Unlocks are noted only when parsing succeeded.
      if (matchProgress != null) account?.NoteUnlocks(matchProgress.guardianXp?.unlocks);
    }
    void ResetGuardianResult() {
      matchProgress = null; guardianAnimKey = null; guardianAnimator = null;
    }
    void OnTrainingProgress() { if (resultOpen) uiKey = ""; }
    ProgressColumn ResultProgressState(ProfileMatch r,
      out MatchProgressBlock block) {
      block = null;
      // Online, only ranked and casual matches can show a block, and only once progress has been
      // parsed.
      if (online) {
        if (r == null || r.mode != "ranked" && r.mode != "casual")
          return ProgressColumn.None;
        block = matchProgress;
        return block == null ? ProgressColumn.None : ProgressColumn.Block;
      }
      // Tutorial, guests, and a run other than the profile's own training show
      // no training progress.
      if (TutorialActive || account == null || !account.HasNickname
        || profileTraining == null || simulation == null
        || simulation != profileTrainingSimulation)
        return ProgressColumn.None;
      // A status other than Pending or Done is shown as Offline, and the block is cleared.
      var status = account.TrainingProgressFor(profileTraining.id, out block);
      if (status == TrainingProgressStatus.Pending) return ProgressColumn.Pending;
      if (status == TrainingProgressStatus.Done) return ProgressColumn.Block;
      block = null;
      return ProgressColumn.Offline;
    }
    // Stars are shown once the Guardian is maxed or at its maximum level.
    static string GuardianLevelText(GuardianStandingInfo s) {
      if (s == null) return "";
      return s.max || (s.level >= s.maxLevel && s.maxLevel > 0)
        ? RiftText.Get("battle.guardian.level_stars", s.level, s.stars)
        : RiftText.Get("battle.guardian.level", s.level);
    }
    /// <summary>
    /// Returns 0 for a zero or negative span instead of dividing, and clamps the result to 0..1.
    /// </summary>
    static float Fraction(long value, long span) => span > 0
      ? Mathf.Clamp01((float)value / span) : 0;
  }
}
