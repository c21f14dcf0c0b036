/*
 * Runs the battle pass page of the home screen. BindPass wires clicks and geometry callbacks once.
 * OpenPass and ShowPass switch the home view to the pass page and ask the account for pass data,
 * and the reward helpers turn each BattlePassRewardView into a cell, a tooltip or a message
 * dialog. Layout follows geometry events: PlacePassSide moves the timer and the rules button
 * between their first parents and the side panel, ApplyPassColumnWidth resizes the reward columns,
 * and FitPassPerks toggles a compact class on the upgrade panel. Fields such as passContentWidth,
 * passColumnWidth and passPerksNeed carry measurements from one callback to the next.
 */
using System;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController
    {
        /// <summary>
        /// Wires every pass control and layout callback. The geometry callbacks fire only after
        /// layout, so the home parents stored below are set before PlacePassSide first reads them.
        /// </summary>
        private void BindPass()
        {
            // The nav button and the home card run the same OnlineFeature path, with the pass
            // title and OpenPass as the action.
            Click("navPass", () => OnlineFeature(RiftText.Get("pass.title"), OpenPass));
            Click("passCard", () => OnlineFeature(RiftText.Get("pass.title"), OpenPass));
            Click("passClaimAll", ClaimAllPass);
            // Retry reloads the pass from the account and redraws it straight away with whatever
            // state the account now holds.
            Click("passRetry", () => OnlineFeature(RiftText.Get("pass.title"), () => { account.LoadPass(); RefreshPass(); }));
            Click("passFinal", () =>
            {
                // Scrolls only when columns have been built; with an empty track there is nothing
                // to scroll to.
                if (Find<VisualElement>("passColumns").childCount > 0)
                    passDrag.ScrollToEnd();
            });
            Click("passMore", () =>
            {
                // Shows the rules built by PassRulesText in the shared message dialog.
                // PhonePassMessageFrame runs after it, so it acts on the dialog just opened.
                ShowMessage(RiftText.Get("pass.title"), RiftText.Get("menu.battlepass.s06535ae367"), PassRulesText(), null, null, false);
                PhonePassMessageFrame();
            });
            Click("passBuyPlus", () => { });
            Click("passBuyPremium", () => { });
            Find<Button>("passBuyPlus").SetEnabled(false);
            Find<Button>("passBuyPremium").SetEnabled(false);
            // Toggles pass-narrow on the page using PassSideMinPage, the same threshold that
            // decides in PlacePassSide whether the side panel is shown.
            Find<VisualElement>("passPage").RegisterCallback<GeometryChangedEvent>(evt =>
                Find<VisualElement>("passPage").EnableInClassList("pass-narrow", evt.newRect.width < PassSideMinPage), TrickleDown.NoTrickleDown);
            // Column width follows the visible viewport width of the scroll view, not the width of
            // its content.
            Find<ScrollView>("passScroll").contentViewport.RegisterCallback<GeometryChangedEvent>(evt => ApplyPassColumnWidth(evt.newRect.width), TrickleDown.NoTrickleDown);
            // passDrag is kept so the final-prize button can scroll to the end.
            passDrag = DragScroll.Attach(Find<ScrollView>("passScroll"));

            // Запомнить родные места таймера и описания до первого переноса в боковую панель.
            passTimerHome = Find<VisualElement>("passTimerBox").parent;
            passMoreHome = Find<VisualElement>("passMore").parent;
            // Stores the track row width for PlacePassSide to read, then re-places the timer and
            // rules button at once.
            Find<VisualElement>("passTrackRow").RegisterCallback<GeometryChangedEvent>(evt =>
            {
                passContentWidth = evt.newRect.width;
                PlacePassSide();
            }, TrickleDown.NoTrickleDown);

            // A size change in either offer or either perk list reruns the overflow check.
            foreach (string id in new[] { "passOfferPlus", "passOfferPremium", "passPlusPerks", "passPremiumPerks" })
                Find<VisualElement>(id).RegisterCallback<GeometryChangedEvent>(_ => FitPassPerks(), TrickleDown.NoTrickleDown);
        }

        // Перенести таймер и описание в боковую панель, когда страница достаточно широкая, или вернуть на место.
        private void PlacePassSide()
        {
            float width = passContentWidth;
            // A width of 1 px or less means layout has not run yet. A null home parent means
            // BindPass has not recorded where the moved elements belong.
            if (width <= 1f || passTimerHome == null)
                return;
            VisualElement track = Find<VisualElement>("passTrackPanel");
            VisualElement side = Find<VisualElement>("passSide");
            VisualElement timer = Find<VisualElement>("passTimerBox");
            VisualElement more = Find<VisualElement>("passMore");
            // The side panel is used only when the page is wide enough, the track panel is visible
            // and the phone layout does not forbid it.
            bool beside = width >= PassSideMinPage && !track.ClassListContains("is-hidden") && !PhonePassNoSide;
            // The side panel takes a quarter of the width, clamped to 320–380, plus a 16 px gap.
            // At width 1400 the side gets 350 and the track 1400−16−350 = 1034. At width 1000 the
            // quarter (250) is raised to 320, leaving 664.
            float trackWidth = beside ? Mathf.Max(0f, width - 16f - Mathf.Clamp(width * 0.25f, 320f, 380f)) : width;
            // Writes the width only when it differs by more than half a pixel, or when the inline
            // style still holds a keyword. This stops the callback that runs this method from
            // restyling on every layout pass.
            if (Mathf.Abs(track.resolvedStyle.width - trackWidth) > 0.5f || track.style.width.keyword != StyleKeyword.Undefined)
                track.style.width = trackWidth;
            side.EnableInClassList("is-hidden", !beside);
            if (beside)
            {
                // Insert at index 0 puts the timer first in the side panel, and Add puts the rules
                // button last.
                if (timer.parent != side)
                    side.Insert(0, timer);
                if (more.parent != side)
                    side.Add(more);
            }
            else
            {
                // Moving back uses Add, so each element returns to the end of its first parent
                // rather than its earlier index.
                if (timer.parent != passTimerHome)
                    passTimerHome.Add(timer);
                if (more.parent != passMoreHome)
                    passMoreHome.Add(more);
            }
        }

        // Колонка подстраивается под видимую полоску: не меньше пяти колонок в ряд и не уже 130px.
        private void ApplyPassColumnWidth(float visible)
        {
            // Skips the call made before the viewport has a real width.
            if (visible <= 1f)
                return;
            // Uses at least five columns, and more when the strip is wider than five maximum-width
            // columns. A 600 px strip with five columns gives 120 px each, then raised to
            // PassColumnMin if that is larger.
            int target = Mathf.Max(5, Mathf.CeilToInt(visible / PassColumnMax));
            float width = Mathf.Max(PassColumnMin, visible / target);
            // A positive phone width replaces the computed one.
            float exact = PhonePassColumnWidth(visible);
            if (exact > 0f)
                width = exact;
            // An exact phone width is reapplied for changes above 0.01 px. Other widths need a
            // change above half a pixel before the columns are restyled.
            if (Mathf.Abs(width - passColumnWidth) < (exact > 0f ? 0.01f : 0.5f))
                return;
            // Only columns that exist now are resized. The cached value is what the next call
            // compares against.
            passColumnWidth = width;
            foreach (VisualElement column in Find<VisualElement>("passColumns").Children())
                column.style.width = width;
        }

        // Если перечень преимуществ не помещается по высоте, панель переходит в компактный вид;
        // один раз через 250 мс пробуем вернуть обычный.
        private void FitPassPerks()
        {
            VisualElement panel = Find<VisualElement>("passUpgrade");
            // Skips the check while the upgrade panel is hidden or a phone pass card is in use.
            if (panel.ClassListContains("is-hidden") || phonePassCard != null)
                return;
            float limit = float.MaxValue;
            float need = 0f;
            float width = float.MaxValue;
            // Takes the tightest limits across both perk lists: the smallest parent height and
            // width, and the largest bottom edge including margin.
            foreach (string id in new[] { "passPlusPerks", "passPremiumPerks" })
            {
                VisualElement column = Find<VisualElement>(id);
                VisualElement parent = column.parent;
                // If either parent has no height yet, or either list is empty, the method returns
                // with the compact state unchanged.
                if (parent.layout.height <= 1f || column.childCount == 0)
                    return;
                limit = Mathf.Min(limit, parent.layout.height);
                need = Mathf.Max(need, column.layout.yMax + column.resolvedStyle.marginBottom);
                width = Mathf.Min(width, parent.layout.width);
            }
            bool kept = panel.ClassListContains("pass-upgrade-compact");
            // Goes compact only on a real overflow of more than half a pixel, and only from the
            // normal state.
            if (!kept && need > limit + 0.5f)
            {
                // Records the height and width at the time of overflow. The exit check below
                // compares against them.
                passPerksNeed = need;
                passPerksWidth = width;
                panel.AddToClassList("pass-upgrade-compact");
                // passPerksRetried is never cleared here, so the timed retry happens once over the
                // controller's life.
                if (!passPerksRetried)
                {
                    passPerksRetried = true;
                    // After 250 ms the class is removed and the recorded need reset. The geometry
                    // change that follows reruns this check, and if the lists still overflow the
                    // panel goes compact again with no further retry.
                    panel.schedule.Execute(() =>
                    {
                        passPerksNeed = 0f;
                        panel.RemoveFromClassList("pass-upgrade-compact");
                    }).StartingIn(250);
                }
                return;
            }
            // Leaves compact when the parent is now at least as tall as the recorded need, or more
            // than 1 px wider than when it overflowed.
            if (kept && (limit >= passPerksNeed || width > passPerksWidth + 1f))
                panel.RemoveFromClassList("pass-upgrade-compact");
        }

        private void OpenPass()
        {
            // Resets passScrolled and calls the phone hook only when the page is not already open,
            // so reopening an open page keeps its scroll state.
            if (!passOpen)
            {
                passScrolled = false;
                PhonePassOpened();
            }
            // Shows the page before LoadPass, so RefreshPass first draws the pass state the
            // account already holds.
            ShowPass();
            account.LoadPass();
        }

        public void ShowPass()
        {
            // Closes the dialog and hides every other home page, then marks the pass as the
            // selected nav item.
            CloseDialog();
            HideEvent();
            HideCollection();
            HideShop();
            HideQuests();
            HideAchievements();
            profileOpen = false;
            passOpen = true;
            root.RemoveFromClassList("profile-active");
            root.AddToClassList("pass-active");
            Find<VisualElement>("profilePage").AddToClassList("is-hidden");
            Find<VisualElement>("passPage").RemoveFromClassList("is-hidden");
            Find<VisualElement>("homeArenaStage").AddToClassList("is-hidden");
            Find<VisualElement>("homeActivityRail").AddToClassList("is-hidden");
            Find<Button>("navHome").RemoveFromClassList("is-selected");
            Find<Button>("navProfile").RemoveFromClassList("is-selected");
            Find<Button>("navPass").AddToClassList("is-selected");
            // RefreshPass and SyncArenaBackground run after passOpen and the root classes are set,
            // so both see the pass page as active.
            RefreshPass();
            SyncArenaBackground();
        }

        /// <summary>
        /// Clears only the pass state and nav selection. Whichever page opens next sets its own
        /// classes.
        /// </summary>
        private void HidePass()
        {
            passOpen = false;
            root.RemoveFromClassList("pass-active");
            Find<VisualElement>("passPage").AddToClassList("is-hidden");
            Find<Button>("navPass").RemoveFromClassList("is-selected");
            SyncArenaBackground();
        }

        private string PassRulesText()
        {
            BattlePassState pass = account.Pass;
            // With no pass loaded, the daily-repeat sentence is empty and the XP per level falls
            // back to 1000. Both numbers are formatted as N0 with the UI culture.
            string repeats = pass != null ? RiftText.Get("menu.battlepass.s2259baf779", pass.dailyLimit.ToString("N0", RiftText.Culture)) : "";
            return RiftText.Get("menu.battlepass.s8ddabb2292", repeats, (pass != null ? pass.xpPerLevel : 1000).ToString("N0", RiftText.Culture));
        }

        /// <summary>
        /// Returns null for a null or empty path without calling Resources.Load.
        /// </summary>
        private static Texture2D PassTexture(string path) => string.IsNullOrEmpty(path) ? null : Resources.Load<Texture2D>(path);

        // Путь к картинке награды в ресурсах.
        private static string PassArt(string type, string id) => type switch
        {
            "coins" => "UI/Battle/tavern-coin",
            "crystals" => "UI/Battle/crystal-gem",
            "fragments" => "UI/Profile/Fragments/" + (id ?? "").Replace("fragment_", ""),
            "chest" => "UI/Home/chest-" + ChestLoot.QualityOf(id),
            "emotion" => "UI/Profile/Emotions/" + id,
            "avatar" => "UI/Profile/" + id,
            "banner" => "UI/Profile/" + id,
            _ => null,
        };

        // Имя косметики: скин по каталогу скинов, остальное по общему каталогу.
        private static string PassCosmeticName(string type, string id) => type == "skin" ? SkinName(id) : CosmeticName(type, id);

        // Короткая подпись ячейки ленты.
        private static string PassCaption(BattlePassRewardView v) => v.type switch
        {
            "coins" => v.coins.ToString("N0", RiftText.Culture),
            "crystals" => v.amount.ToString("N0", RiftText.Culture),
            "fragments" => "×" + v.amount.ToString("N0", RiftText.Culture),
            "chest" => LocalizedQuality(ChestLoot.QualityOf(v.id)),
            "avatar" => RiftText.Get("profile.avatar"),
            "emotion" => RiftText.Get("term.emote"),
            "banner" => RiftText.Get("profile.banner"),
            "title" => RiftText.Get("profile.title_label"),
            "skin" => RiftText.Get("term.skin"),
            "music" => RiftText.Get("menu.battlepass.sae40b9ef6e"),
            _ => v.type,
        };

        // Полное название награды с количеством на языке интерфейса.
        private static string PassRewardName(string type, string id, long amount, long coins = 0, int arena = 0) => type switch
        {
            "coins" => PhoneAmounts(RiftText.Get("menu.amount.coins", coins)),
            "crystals" => PhoneAmounts(RiftText.Get("menu.amount.crystals", amount)),
            "fragments" => RewardName(id, amount > 1) + " ×" + Number(amount),
            "chest" => RiftText.Get("menu.battlepass.s38c3aceb2f", LocalizedChest(ChestLoot.QualityOf(id)), amount > 1 ? " ×" + Number(amount) : "", arena > 0 ? RiftText.Get("menu.battlepass.sad0461d6a4") + arena : ""),
            "avatar" => RiftText.Get("menu.battlepass.s45e096f3b4", PassCosmeticName(type, id)),
            "emotion" => RiftText.Get("menu.battlepass.s06f5796ef7", PassCosmeticName(type, id)),
            "banner" => RiftText.Get("menu.battlepass.s91f97db286", PassCosmeticName(type, id)),
            "title" => RiftText.Get("menu.battlepass.sf1e3ef1528", PassCosmeticName(type, id)),
            "skin" => RiftText.Get("menu.battlepass.sa65e33aa98", PassCosmeticName(type, id)),
            "music" => RiftText.Get("menu.battlepass.sf922e14364", MusicName(id)),
            _ => type,
        };

        // Вид награды: аватар в окружности, титул надписью, кристаллы и музыка глифом,
        // остальное картинкой.
        private void FillPassArt(VisualElement host, string type, string id, bool large = false)
        {
            // Clears the host first, so refilling a cell or the dialog art replaces what was
            // there. Title, skin, crystals and music are drawn without a texture and return early.
            host.Clear();
            if (type == "title")
            {
                Label title = new Label(PassCosmeticName(type, id)) { pickingMode = PickingMode.Ignore };
                title.AddToClassList("pass-cell-title");
                host.Add(title);
                return;
            }
            if (type == "skin")
            {
                VisualElement portrait = new VisualElement { pickingMode = PickingMode.Ignore };
                portrait.AddToClassList("pass-cell-portrait");
                host.Add(portrait);
                FillSkinArt(portrait, new CollectionEntry { id = id, category = "skin", skin = SkinCatalog.Find(id) });
                return;
            }
            if (type == "crystals")
            {
                MenuGlyph crystal = new MenuGlyph { symbol = MenuSymbol.Crystal };
                crystal.AddToClassList("pass-cell-glyph");
                host.Add(crystal);
                return;
            }
            if (type == "music")
            {
                RiftIcon note = new RiftIcon { icon = "music" };
                note.AddToClassList("pass-cell-glyph");
                note.AddToClassList("pass-cell-music");
                host.Add(note);
                return;
            }
            Texture2D texture = PassTexture(PassArt(type, id));
            // A type with no art path or no loaded texture leaves the host empty.
            // ShowPassRewardArt hides the art box in that case.
            if (texture == null)
                return;
            if (type == "avatar")
            {
                VisualElement portrait = new VisualElement { pickingMode = PickingMode.Ignore };
                portrait.AddToClassList("pass-cell-portrait");
                // An avatar is cropped to fill its portrait frame. Other textures below are scaled
                // to fit.
                Image image = new Image { image = texture, scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
                image.AddToClassList("pass-cell-portrait-image");
                portrait.Add(image);
                host.Add(portrait);
                return;
            }
            Image flat = new Image { image = texture, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            flat.AddToClassList("pass-cell-image");
            host.Add(flat);
        }

        // Главный приз без номера и статуса ленты, с подписью награды под крупным видом.
        private void FillPassFinal(VisualElement host, BattlePassRewardView v)
        {
            // Titles are already shown as text by FillPassArt, so they get no second caption.
            FillPassArt(host, v.type, v.id);
            if (v.type == "title")
                return; // титул уже показан надписью
            Label caption = new Label(PassCaption(v)) { pickingMode = PickingMode.Ignore };
            caption.AddToClassList("pass-final-name");
            host.Add(caption);
        }

        // Та же картинка, что у ячейки ленты; платная и повторная дорожки отмечаются классом.
        private void ShowPassRewardArt(BattlePassRewardView v)
        {
            // Fills the dialog's shared art element. For a title it is cleared and hidden instead,
            // because the title already appears as text.
            VisualElement art = Find<VisualElement>("messageArt");
            if (v.type == "title")
            {
                art.Clear();
                art.AddToClassList("is-hidden");
                return;
            }
            FillPassArt(art, v.type, v.id);
            art.EnableInClassList("message-art-paid", v.track == "paid");
            art.EnableInClassList("message-art-repeat", v.track == "repeat");
            // Hides the art box when FillPassArt added nothing.
            art.EnableInClassList("is-hidden", art.childCount == 0);
        }

        private VisualElement PassCell(BattlePassRewardView v, BattlePassState pass)
        {
            // The name joins track and level, so it is unique per reward slot.
            Button cell = new Button { name = "passCell_" + v.track + "_" + v.level };
            cell.AddToClassList("pass-cell");
            cell.EnableInClassList("pass-cell-paid", v.track == "paid");
            cell.EnableInClassList("is-claimed", v.claimed);
            cell.EnableInClassList("is-available", v.available);
            // A claimed reward is never marked locked, even if its locked flag is set. is-future
            // applies only to unclaimed, unavailable levels above the player's level.
            cell.EnableInClassList("is-locked", v.locked && !v.claimed);
            cell.EnableInClassList("is-future", !v.claimed && !v.available && v.level > pass.level);
            VisualElement art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.AddToClassList("pass-cell-art");
            cell.Add(art);
            FillPassArt(art, v.type, v.id);
            Label amount = new Label(PassCaption(v)) { pickingMode = PickingMode.Ignore };
            amount.AddToClassList("pass-cell-amount");
            amount.EnableInClassList("pass-cell-amount-chest", v.type == "chest");
            cell.Add(amount);
            cell.EnableInClassList("pass-cell-repeat", v.track == "repeat");
            // Claimed shows a check mark, otherwise a locked reward shows a padlock. A reward gets
            // at most one of the two.
            if (v.claimed)
            {
                RiftIcon check = new RiftIcon { icon = "check" };
                check.AddToClassList("pass-cell-mark");
                cell.Add(check);
            }
            else if (v.locked)
            {
                RiftIcon padlock = new RiftIcon { icon = "lock" };
                padlock.AddToClassList("pass-cell-lock");
                cell.Add(padlock);
            }
            if (v.owned)
            {
                Label owned = new Label(RiftText.Get("menu.battlepass.s747f78e5a0")) { pickingMode = PickingMode.Ignore };
                owned.AddToClassList("pass-cell-badge");
                cell.Add(owned);
            }
            // The arena is passed only for chests, so other types never get an arena suffix.
            cell.tooltip = PassRewardName(v.type, v.id, v.amount, v.coins, v.type == "chest" ? v.arena : 0);
            cell.clicked += () =>
            {
                // An available reward is claimed on tap. Otherwise the phone hook may absorb the
                // tap before the details dialog opens.
                if (v.available)
                    ClaimPassReward(v);
                else if (!PhonePassQuietTap(v))
                    ShowPassReward(v);
            };
            PhonePassCell(cell, v);
            // While a claim is in progress, claimable cells are disabled so a second claim cannot
            // start from them.
            if (v.available && passClaiming)
                cell.SetEnabled(false);
            return cell;
        }

        private void ShowPassReward(BattlePassRewardView v)
        {
            BattlePassState pass = account.Pass;
            string reward = PassRewardName(v.type, v.id, v.amount, v.coins, v.type == "chest" ? v.arena : 0);
            // Repeat-track rewards use their own status text and fall back to 60 levels when no
            // pass is loaded.
            if (v.track == "repeat")
            {
                string repeatStatus = v.claimed
                        ? RiftText.Get("menu.achievements.s0e6b61e787")
                        : pass != null && v.level > pass.level
                            ? RiftText.Get("menu.battlepass.unlocks_at_level", v.level)
                            : RiftText.Get("menu.battlepass.s6988fe7e85");
                ShowMessage(PassRewardName(v.type, v.id, v.amount, v.coins, v.type == "chest" ? v.arena : 0), RiftText.Get("menu.battlepass.s0798946a08", v.level), RiftText.Get("menu.battlepass.s2d905d3610", repeatStatus, pass != null ? pass.levels : 60), null, null, false);
                ShowPassRewardArt(v);
                PhonePassMessageFrame();
                return;
            }
            string status = v.claimed ? RiftText.Get("menu.achievements.s0e6b61e787")
                    : v.locked ? RiftText.Get("menu.battlepass.scc9b198c0b")
                    : pass != null && v.level > pass.level ? RiftText.Get("menu.battlepass.s0c5a800921", v.level, ((long)v.level * pass.xpPerLevel - pass.xp).ToString("N0", RiftText.Culture))
                    : RiftText.Get("menu.battlepass.s6988fe7e85");
            // The first matching case wins: unowned music, then coins, then chest, then owned. Any
            // other reward gets no note.
            string note = v.type == "music" && !v.owned ? RiftText.Get("menu.battlepass.sf6e3acfca0")
                : v.type == "coins" ? RiftText.Get("menu.battlepass.sbf47b45295", v.coins.ToString("N0", RiftText.Culture), v.arena)
                : v.type == "chest" ? RiftText.Get("menu.battlepass.s02e4dbfbac")
                : v.owned ? PhoneAmounts(RiftText.Get("menu.battlepass.owned_coins", v.coins)) : "";
            // The subtitle names the paid or free track with the level, and the note is appended
            // directly after the status.
            ShowMessage(reward, RiftText.Get("menu.battlepass.sf15606dbba", v.track == "paid" ? RiftText.Get("menu.battlepass.s5f2c1ab1d3") : RiftText.Get("menu.battlepass.sa937278e6a"), v.level), status + note, null, null, false);
            ShowPassRewardArt(v);
            PhonePassMessageFrame();
        }

        private void PassDefaults()
        {
            // Fills the season title with season number 1 and the localized season name until pass
            // data replaces it.
            LocalizeValue("passSeasonTitle", "battlepass.season.title", 1, RiftText.Get("season.path_guardian"));
            LocalizeValue("passTimerCaption", "battlepass.time_remaining");
            LocalizeValue("passPaidCaption", "battlepass.paid_caption");
        }
    }
}
