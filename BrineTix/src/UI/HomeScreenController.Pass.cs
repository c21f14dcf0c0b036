/*
 * Shows the battle-pass page and the home-screen pass card from the account's pass state, and
 * sends reward claims to the account. RefreshPass rebuilds the page on each call: buttons and
 * captions, the two perk lists, and the level track, whose first display schedules a delayed
 * scroll that also measures the column width. TickPass advances the countdown through
 * TickPassTimer and replays a claim that was queued while the account was busy. ClaimPassReward
 * and ClaimAllPass set passClaiming, refresh the page, and pass the server reply to PassClaimed,
 * which refreshes the account and shows a summary. The fields passPerksText, passScrolled,
 * passColumnWidth, passTimerSecond and passClaimQueued carry state from one call to the next.
 */
namespace BrineTix.UI {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using UnityEngine.UIElements;
    using BrineTix.Core;
    using BrineTix.Localization;

    public sealed partial class HomeScreenController {
    /// <summary>
    /// The card is refreshed first because it sits on the home screen and must update even while
    /// the page is closed. The rest of the method runs only when the page is open and root exists.
    /// </summary>
    void RefreshPass() {
        RefreshPassCard();
        if (!passOpen || root == null) return;
        var s = account.Pass;
        Label status = Find<Label>("passStatus");
        // Claim-all is enabled only with loaded state, unclaimed rewards, a ready and idle
        // account, no chest opening and no claim in flight. The claim methods set passClaiming and
        // then call RefreshPass, and that call is what disables this button during a request.
        Find<Button>("passClaimAll").SetEnabled(s != null && s.unclaimed > 0 && account.Ready && !account.Busy
            && !chestOpening && !passClaiming);
        Find<VisualElement>("passLevelPanel").EnableInClassList("is-hidden", s == null);
        Find<VisualElement>("passTrackPanel").EnableInClassList("is-hidden", s == null);
        PlacePassSide();
        Find<VisualElement>("passUpgrade").EnableInClassList("is-hidden", s == null);
        PhonePassLoaded(s != null);
        // Retry is shown only when there is no pass state and no load is under way.
        Find<Button>("passRetry").EnableInClassList("is-hidden", s != null || account.PassLoading);
        if (s != null && s.unclaimed > 0) LocalizeValue("passClaimAll", "battlepass.claim_all.count", s.unclaimed);
        else LocalizeValue("passClaimAll", "battlepass.claim_all");
        // The caption is rebuilt from the same keys and count that LocalizeValue used just above,
        // so the value TextEm measures matches the label. Above 8.5 the button gets the long-text
        // class.
        Find<Button>("passClaimAll").EnableInClassList("pass-claim-all-long",
            TextEm(s != null && s.unclaimed > 0
                ? RiftText.Get("battlepass.claim_all.count", s.unclaimed)
                : RiftText.Get("battlepass.claim_all")) > 8.5f);
        // With no state the page falls back to defaults, shows either the loading text or the load
        // error, empties the track and stops there.
        if (s == null) {
            PassDefaults();
            status.RemoveFromClassList("is-hidden");
            status.text = account.PassLoading
                ? RiftText.Get("menu.battlepass.sd95041a103") : RiftText.Error(account.PassError);
            Find<VisualElement>("passColumns").Clear(); return;
        }
        LocalizeValue("passSeasonTitle", "battlepass.season.title", s.season,
            RiftText.Content("season." + s.season, "name", s.seasonName));
        Find<Label>("passLevel").text = s.level.ToString();
        Find<Label>("passXpValue").text = s.xpInLevel.ToString("N0", RiftText.Culture)
            + " / " + s.xpPerLevel.ToString("N0", RiftText.Culture);
        // Math.Max(1, ...) keeps a zero xpPerLevel from dividing by zero. For example, 250 of 1000
        // XP gives a width of 25%.
        Find<VisualElement>("passXpFill").style.width =
            new StyleLength(Length.Percent(100f * s.xpInLevel / Math.Max(1, s.xpPerLevel)));
        Find<Label>("passXpHint").text = RiftText.Get("menu.battlepass.sd3624799b7", s.xpToNext.ToString("N0", RiftText.Culture));
        // The daily line appears only for an active season. Its bonus suffix is added only when
        // xpBonusPercent is above 0.
        Find<Label>("passToday").text = s.status == "active"
            ? RiftText.Get("menu.battlepass.s9b0f0ea861", s.todayXp.ToString("N0", RiftText.Culture), s.dailyLimit.ToString("N0", RiftText.Culture), s.xpBonusPercent > 0
                    ? RiftText.Get("menu.battlepass.sc46a5ebb08") + s.xpBonusPercent + " %" : "") : "";
        bool paid = BattlePassRules.HasPaid(s.tier);
        // Tier "premium" and tier "plus" each pick their own unlocked caption, and any other tier
        // uses the generic paid caption.
        LocalizeValue("passPaidCaption", s.tier == "premium" ? "battlepass.premium.unlocked"
            : s.tier == "plus" ? "battlepass.plus.unlocked" : "battlepass.paid_caption");
        Find<VisualElement>("passPaidLabel").EnableInClassList("is-open", paid);
        // The status label is hidden for an active season. When the season is upcoming it shows
        // the start date. When it has ended, an extra part is added while rewards are still
        // unclaimed.
        status.EnableInClassList("is-hidden", s.status == "active");
        status.text = s.status == "upcoming" ? RiftText.Get("menu.battlepass.se9dd53da65", PassDate(s.startsAt))
            : s.status == "ended" ? RiftText.Get("menu.battlepass.s54db154a06", s.unclaimed > 0 ? RiftText.Get("menu.battlepass.s625f66ff29") : "") : "";
        // force=true skips the once-per-second check, so the timer is redrawn together with the
        // page.
        TickPassTimer(true);
        var aw = s.access.Select(a => PassRewardName(a.type, a.id, a.amount, a.coins)).ToList();
        // Plus rows are built as a heading, one row per access reward name, a second heading, and
        // then the plus track's own perks.
        var plusRows = new[] { RiftText.Get("menu.battlepass.s6ce0427d5b") }.Concat(aw.Select(a => RiftText.Get("menu.battlepass.sa45ea2302e", a)))
            .Concat(new[] { RiftText.Get("menu.battlepass.s4719742336") }).Concat(AccessPerks(s.plus)).ToList();
        var premiumRows = new[] { RiftText.Get("menu.battlepass.sbd1f39a61d") }.Concat(AccessPerks(s.premium)).ToList();
        // PhonePassPerks can return replacement lists. A null result keeps the rows built above.
        plusRows = PhonePassPerks(s, false) ?? plusRows;
        premiumRows = PhonePassPerks(s, true) ?? premiumRows;
        // Both lists are joined into one string, which is compared with the previous refresh. Only
        // a real change resets passPerksNeed and passPerksRetried and removes the compact class.
        string perksText = string.Join("|", plusRows) + "||" + string.Join("|", premiumRows);
        if (perksText != passPerksText) {
            passPerksText = perksText; passPerksNeed = 0; passPerksRetried = false;
            Find<VisualElement>("passUpgrade").RemoveFromClassList("pass-upgrade-compact");
        }
        // Rebuilds one perk list. The fixed height style is cleared only when the number of rows
        // changes, so an unchanged count keeps the height it had.
        void perks(string name, List<string> rows) {
            var list = Find<VisualElement>(name);
            if (list.childCount != rows.Count)
                list.style.height = StyleKeyword.Null;
            list.Clear();
            foreach (string row in rows) {
                var perk = new VisualElement();
                perk.AddToClassList("pass-upgrade-perk");
                // A row starting with "+" gets ▸. A row containing the localized text or either
                // literal substring gets ✦, and only the "renda" check ignores case. Every other
                // row gets ◇.
                string icon = row.StartsWith("+") ? "▸"
                    : row.Contains(RiftText.Get("menu.battlepass.s6b5478233c")) || row.Contains("Fortbelohnungen")
                        || row.IndexOf("renda", StringComparison.CurrentCultureIgnoreCase) >= 0 ? "✦" : "◇";
                var mark = new Label(icon); mark.AddToClassList("pass-upgrade-mark");
                perk.Add(mark);
                var text = new Label(row); text.AddToClassList("pass-upgrade-text"); perk.Add(text);
                list.Add(perk);
            }
        }
        perks("passPlusPerks", plusRows); perks("passPremiumPerks", premiumRows);
        Find<Label>("passPlusOwned").EnableInClassList("is-hidden", s.tier != "plus");
        Find<Label>("passPremiumOwned").EnableInClassList("is-hidden", s.tier != "premium");
        var track = Find<ScrollView>("passScroll");
        // The scroll offset is saved before the columns are cleared. It is put back at the end
        // whenever no first-time scroll is scheduled, so a rebuild does not jump the track.
        Vector2 keep = track.scrollOffset;
        var columns = Find<VisualElement>("passColumns"); columns.Clear();
        VisualElement current = null;
        var rep = s.repeat ?? new List<BattlePassRewardView>();
        // The highest repeat level marks the last line segment, or s.levels when there are no
        // repeat rewards. For example, 50 levels with repeat levels 51 to 53 gives 53.
        int passMaxLevel = rep.Count > 0 ? rep.Max(v => v.level) : s.levels;
        // Columns are created for levels 1 to s.levels, then one for each repeat reward in list
        // order.
        foreach (int i in Enumerable.Range(1, s.levels).Concat(rep.Select(v => v.level))) {
            var col = new VisualElement { name = "passColumn_" + i };
            col.AddToClassList("pass-column");
            col.style.width = passColumnWidth;
            bool reached = i <= s.level;
            bool repeat = i > s.levels;
            // Level 0 counts as level 1 here. When the level is past s.levels and there are no
            // repeat rewards, the last regular column is marked current instead. For example, with
            // 50 levels and level 52, column 50 is marked.
            bool here = i == Math.Max(1, s.level) || !repeat && i == s.levels && s.level > s.levels && rep.Count == 0;
            col.EnableInClassList("is-current", here);
            col.EnableInClassList("pass-column-repeat", repeat);
            var nodeRow = new VisualElement { pickingMode = PickingMode.Ignore };
            nodeRow.AddToClassList("pass-node-row");
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("pass-line");
            // A segment counts as reached only below the current level, while a node counts as
            // reached at the current level too. This leaves the segment after the current node
            // unreached.
            line.EnableInClassList("is-reached", i < s.level);
            line.EnableInClassList("pass-line-first", i == 1);
            line.EnableInClassList("pass-line-last", i == passMaxLevel);
            nodeRow.Add(line);
            var node = new VisualElement { pickingMode = PickingMode.Ignore };
            node.AddToClassList("pass-node");
            node.EnableInClassList("is-reached", reached);
            node.EnableInClassList("is-current", reached && i == s.level);
            nodeRow.Add(node);
            var number = new Label(i.ToString()) { pickingMode = PickingMode.Ignore };
            number.AddToClassList("pass-node-number");
            nodeRow.Add(number);
            PhonePassNodeRow(nodeRow, i, s);
            col.Add(nodeRow);
            if (repeat) {
                // The level i comes from rep itself, so First always finds it. The label under it
                // uses PickingMode.Position so that its tooltip receives the pointer.
                col.Add(PassCell(rep.First(v => v.level == i), s));
                var no = new Label(RiftText.Get("menu.battlepass.repeat_no_paid"))
                    { pickingMode = PickingMode.Position };
                no.tooltip = RiftText.Get("menu.battlepass.s7c770006ea", s.levels); no.AddToClassList("pass-cell-none"); no.AddToClassList("pass-cell-none-text");
                col.Add(no);
            } else {
                // A regular column adds a free or paid cell only when the list has a reward at
                // that level. Otherwise the column holds just its node row.
                var free = s.free.FirstOrDefault(v => v.level == i);
                if (free != null) col.Add(PassCell(free, s));
                var paidR = s.paid.FirstOrDefault(v => v.level == i);
                if (paidR != null) col.Add(PassCell(paidR, s));
            }
            columns.Add(col);
            if (here) current = col;
        }
        // The final rewards are the last entries of the free and paid lists, whatever their level.
        // FillPassFinal runs only for entries that exist, while PhonePassFinal also receives null.
        var finalFree = s.free.LastOrDefault(); var finalPaid = s.paid.LastOrDefault();
        Find<Label>("passFinalLevel").text = s.levels.ToString();
        if (finalFree != null) FillPassFinal(Find<VisualElement>("passFinalFree"), finalFree);
        if (finalPaid != null) FillPassFinal(Find<VisualElement>("passFinalPaid"), finalPaid);
        PhonePassFinal(Find<VisualElement>("passFinalFree"), finalFree);
        PhonePassFinal(Find<VisualElement>("passFinalPaid"), finalPaid);
        // The first scroll happens once per passScrolled reset and only when a current column
        // exists. Layout is read 60 ms later because resolvedStyle values are not computed right
        // after the columns are built.
        if (!passScrolled && current != null) {
            passScrolled = true;
            // The first visible column is two levels before the current one when that column
            // exists, otherwise s.levels - 2.
            int first = columns.Children().Select(c => c.name).Contains("passColumn_" + Math.Max(1, s.level - 2)) ? Math.Max(1, s.level - 2) : s.levels - 2;
            track.schedule.Execute(() => {
                var target = current.ChangeCoordinatesTo(columns, new Rect(current.resolvedStyle.left, current.resolvedStyle.top, current.resolvedStyle.width, current.resolvedStyle.height));
                first = columns.Children().Any(c => c.name == "passColumn_" + Math.Max(1, s.level - 2)) ? Math.Max(1, s.level - 2) : s.levels - 2;
                // When the current column's bottom lies past 72% of the track height, the
                // neighbour used for measuring is the column before first rather than the one
                // after.
                bool sideRows = target.y + target.height > track.resolvedStyle.height * .72f;
                var first1 = columns.Children().FirstOrDefault(c => c.name == "passColumn_" + first);
                var first2 = columns.Children().FirstOrDefault(c => c.name == "passColumn_" + (sideRows ? Math.Max(1, first - 1) : Math.Min(passMaxLevel, first + 1)));
                if (first1 == null || first2 == null) return;
                float width = first2.ChangeCoordinatesTo(columns, new Rect(first2.resolvedStyle.left, first2.resolvedStyle.top, first2.resolvedStyle.width, first2.resolvedStyle.height)).x
                    - first1.ChangeCoordinatesTo(columns, new Rect(first1.resolvedStyle.left, first1.resolvedStyle.top, first1.resolvedStyle.width, first1.resolvedStyle.height)).x;
                // The x distance between the two measured columns, rounded and at least 8, becomes
                // passColumnWidth. It is then applied to every column.
                passColumnWidth = Math.Max(8f, (float)Math.Round(width));
                current = columns.Children().First(c => c.name == current.name);
                foreach (var col in columns.Children()) col.style.width = passColumnWidth;
                var coords = current.ChangeCoordinatesTo(columns, new Rect(current.resolvedStyle.left, current.resolvedStyle.top, current.resolvedStyle.width, current.resolvedStyle.height));
                // The ratio is (first - 1) divided by the larger of s.levels and the highest
                // repeat level, clamped to 0..1. For example, first 8 with 50 levels and no repeat
                // rewards gives 0.14.
                float ratio = (float)Math.Max(0, Math.Min(1, (first - 1d) / Math.Max(s.levels, Math.Max(rep.Count == 0 ? 1 : rep.Max(v => v.level), 1))));
                // The offset is the current column's x minus 8, plus ratio times the spare column
                // width. It is clamped between 0 and the distance the content can actually scroll.
                track.scrollOffset = new Vector2(Math.Max(0, Math.Min(Mathf.Max(0, columns.resolvedStyle.width - track.resolvedStyle.width), coords.x - 8f + ratio * (columns.resolvedStyle.width - passColumnWidth))), 0);
            }).StartingIn(60);
        } else track.scrollOffset = keep;
    }
    // A paid track's own perks: its bonus levels and its XP bonus, each only when it has one.
    static IEnumerable<string> AccessPerks(BattlePassAccess access) {
        // A missing access entry yields no perks.
        if (access == null) yield break;
        if (access.bonusLevels > 0) yield return RiftText.Get("menu.battlepass.bonus_levels", access.bonusLevels);
        if (access.xpBonusPercent > 0) yield return RiftText.Get("menu.battlepass.xp_bonus_short", access.xpBonusPercent);
    }
    /// <summary>
    /// The string is read as UTC with the invariant culture and shown as a short date in
    /// RiftText.Culture. If it cannot be parsed, it is returned unchanged.
    /// </summary>
    static string PassDate(string iso) {
        return DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var t)
            ? t.ToString("d", RiftText.Culture) : iso;
    }
    static string PassLeft(TimeSpan left) {
        // At least a day shows days, hours and minutes, for example 1, 3 and 5. At least an hour
        // shows hours and minutes. Anything shorter shows minutes, with a floor of 1, so 30
        // seconds shows 1.
        return PhoneUnits(left.TotalDays >= 1 ? RiftText.Get("menu.battlepass.s79c0b704e8", (int)left.TotalDays, left.Hours, left.Minutes)
            : left.TotalHours >= 1 ? RiftText.Get("menu.battlepass.s4287039381", (int)left.TotalHours, left.Minutes)
            : RiftText.Get("menu.battlepass.s885a6975a5", Math.Max(1, left.Minutes)));
    }
    // Вызывается кадром проверки связи: докатывает награду, которую капкан отбил, когда сеть освободилась.
    void TickPass() {
        if (passOpen) TickPassTimer(false);
        // A queued claim waits until the account is idle. It is cleared before lookup, so it is
        // tried only once.
        if (passClaimQueued == null || account.Busy) return;
        var q = passClaimQueued; passClaimQueued = null;
        var s = account.Pass;
        // Track "repeat" reads the repeat list and "paid" reads the paid list, and any other track
        // reads the free list. The reward is looked up again in the current state, and it is
        // claimed only if it is still available.
        var v = s == null ? null : (q.track == "repeat" ? s.repeat : q.track == "paid" ? s.paid : s.free)
            ?.FirstOrDefault(x => x.level == q.level);
        if (passOpen && account.Ready && v != null && v.available) ClaimPassReward(v);
    }
    /// <summary>Часы страницы сверяются с окончанием сезона, но не чаще раза в секунду.</summary>
    void TickPassTimer(bool force) {
        var s = account.Pass;
        if (s == null) return;
        bool upcoming = s.status == "upcoming", ended = s.status == "ended";
        if (!DateTime.TryParse(upcoming ? s.startsAt : s.endsAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var target)) return;
        // The countdown is whole seconds to the start of an upcoming season, or otherwise to its
        // end, so the label is rewritten only when that second changes or when forced.
        var left = target - MenuNow();
        int sec = (int)left.TotalSeconds;
        if (!force && sec == passTimerSecond)
            return;
        passTimerSecond = sec;
        LocalizeValue("passTimerCaption", ended ? "battlepass.season.ended"
            : upcoming ? "battlepass.season.upcoming" : "battlepass.time_remaining");
        // An ended season shows its end date instead of a countdown.
        if (ended) {
            Find<Label>("passTimer").text = PassDate(s.endsAt);
            return;
        }
        // Once the target has passed, a fixed text is shown. While the account is idle, a reload
        // is requested when sec is divisible by 30, for example at 0, -30 and -60.
        if (left <= TimeSpan.Zero) {
            Find<Label>("passTimer").text = RiftText.Get("menu.battlepass.sd7e9afb28f");
            if (!account.PassLoading && account.Ready && !account.Busy && sec % 30 == 0)
                account.LoadPass();
            return;
        }
        Find<Label>("passTimer").text = PassLeft(left);
    }
    void RefreshPassCard() {
        if (root == null) return;
        var card = Find<Button>("passCard");
        // The card uses the summary only when the account is ready. A summary with an empty status
        // counts as unknown.
        var s = account.Ready ? account.PassSummary : null;
        bool known = s != null && !String.IsNullOrEmpty(s.status);
        bool active = known && s.status == "active";
        card.EnableInClassList("pass-card-off", !active);
        if (known) {
            // For a known season the title's localization entry is cleared before the season name
            // is written directly. The unknown case binds the title to a key instead.
            homeLocalization.Clear("passCardTitle", "text");
            Find<Label>("passCardTitle").text = RiftText.Content("season." + s.season, "name", s.seasonName);
        } else {
            LocalizeValue("passCardTitle", "season.path_guardian");
        }
        // The season number falls back to 1 when the season is unknown.
        LocalizeValue("passCardSeason", "common.season.number", known ? s.season : 1);
        var note = Find<Label>("passCardNote");
        note.EnableInClassList("is-hidden", active);
        // The note is checked in this order: not ready, unknown, upcoming, unclaimed rewards, then
        // the remaining case.
        note.text = !account.Ready ? RiftText.Get("menu.battlepass.sed23d774d6")
            : !known ? RiftText.Get("menu.battlepass.s27f5747c1e")
            : s.status == "upcoming" ? RiftText.Get("menu.battlepass.s4c36aadbfc")
            : s.unclaimed > 0 ? RiftText.Get("menu.battlepass.ended_claimable", s.unclaimed)
            : RiftText.Get("menu.battlepass.s852de1837e", "");
        // Level, XP and badge details are filled only for an active season.
        if (!active) return;
        Find<Label>("passCardLevel").text = s.level.ToString();
        Find<Label>("passCardXp").text = Number(s.xpInLevel) + " / " + Number(s.xpPerLevel);
        Find<VisualElement>("passCardFill").style.width =
            new StyleLength(Length.Percent(100f * s.xpInLevel / Math.Max(1, s.xpPerLevel)));
        LocalizeValue("passCardHint", "battlepass.xp.next", Number(s.xpToNext));
        Find<VisualElement>("passCardBadge").EnableInClassList("is-hidden", s.unclaimed <= 0);
        LocalizeValue("passCardUnclaimed", "battlepass.rewards.unclaimed", s.unclaimed);
    }

    // Награда боевого пропуска: отметка идёт на сервер, который её выдаёт, кошелёк перечитывается.
    void ClaimPassReward(BattlePassRewardView v) {
        if (passClaiming) return;
        // The stored reward is looked up again and claimed by TickPass once the account is no
        // longer busy.
        if (account.Busy && account.Ready && account.Pass != null) { passClaimQueued = v; return; }   // догонит следующее чтение боевого пропуска
        // passClaiming is set before RefreshPass so claim-all is disabled during the request. It
        // is cleared in the callback before PassClaimed refreshes again.
        passClaiming = true; passClaimQueued = null; RefreshPass();
        account.ClaimPass(v.track, v.level, (reply, error) => {
            passClaiming = false; PassClaimed(reply, error);
        });
    }
    void ClaimAllPass() {
        if (passClaiming) return;
        passClaiming = true; passClaimQueued = null; RefreshPass();
        account.ClaimAllPass((reply, error) => {
            passClaiming = false; PassClaimed(reply, error);
        });
    }
    void PassClaimed(BattlePassReply reply, string error) {
        // On error the page is refreshed without refreshing the account.
        if (error != null) { ShowError(error); RefreshPass(); return; }
        RefreshAccount();
        // An empty grant shows one of two messages, chosen by reply.repeated.
        if (reply.granted.Count == 0) {
            ShowError(reply.repeated ? RiftText.Get("menu.battlepass.sc92a3186f0") : RiftText.Get("menu.battlepass.sb203f136de")); return;
        }
        GameAudio.Play("ui_claim");
        var lines = new List<string>();
        // Coins are summed over every granted entry, whatever its type. Crystals are summed only
        // from entries of type "crystals".
        long coins = reply.granted.Sum(g => g.coins), crystals = reply.granted.Where(g => g.type == "crystals").Sum(g => g.amount);
        if (coins > 0) lines.Add("• " + PassRewardName("coins", "", 0, coins));
        if (crystals > 0) lines.Add("• " + PassRewardName("crystals", "", crystals));
        // Fragments are merged per id and chests per id and arena. Cosmetics are listed one by
        // one, with a duplicate-coins suffix where flagged.
        foreach (var g in reply.granted.Where(g => g.type == "fragments").GroupBy(g => g.id))
            lines.Add("• " + PassRewardName("fragments", g.Key, g.Sum(g => g.amount)));
        foreach (var g in reply.granted.Where(g => g.type == "chest").GroupBy(g => (g.id, g.arena)))
            lines.Add("• " + PassRewardName("chest", g.Key.id, g.Sum(g => g.amount), 0, g.Key.arena));
        foreach (var g in reply.granted.Where(g => BattlePassRules.IsCosmetic(g.type)))
            lines.Add("• " + PassRewardName(g.type, g.id, g.amount) + (g.duplicate ? PhoneAmounts(RiftText.Get("menu.battlepass.duplicate_coins", g.coins)) : ""));
        // When any chest is granted, the message gets a button that closes the dialog. It then
        // opens the pass stack whose reward level equals that chest's arena, if such a stack
        // exists.
        var chest = reply.granted.FirstOrDefault(g => g.type == "chest");
        string body = string.Join("\n", lines) + (chest != null ? RiftText.Get("menu.battlepass.se65a31b7cf") : "");
        // The title is the singular text for one entry, and otherwise a text that includes the
        // count.
        string title = reply.granted.Count == 1 ? RiftText.Get("menu.battlepass.sf27a15f94f")
            : RiftText.Get("menu.battlepass.s6c3405bfbf", reply.granted.Count);
        if (chest != null) {
            var stack = BrineTix.Core.CollectionCatalog.Stacks(account.Progress, chest.id)
                .FirstOrDefault(s => s.source == "pass" && s.rewardLevel == chest.arena);
            ShowMessage(title, RiftText.Get("pass.title"), body,
                () => { CloseDialog(); if (stack != null) OpenChest(stack); }, RiftText.Get("menu.battlepass.s4efb612dbc"));
        } else ShowMessage(title, RiftText.Get("pass.title"), body);
    }
    /// <summary>
    /// "list" and "pick" map to their own view names, and any other value, null included, maps to
    /// chatDialogView.
    /// </summary>
    static string ChatViewName(string view) {
        return view == "list" ? "chatListView"
            : view == "pick" ? "chatPickView" : "chatDialogView";
    }
    }}
