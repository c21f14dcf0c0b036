/*
 * Adapts the home screen's visual tree to the phone layout and then keeps the added pieces in step
 * with the rest of the screen. BindPhoneHome first clears every phone-only reference and, only
 * when PhoneLayout.Active and the rail and arena stage exist, reshapes the existing tree. It adds
 * attention marks and dividers to the tiles, a bottom dock, a tappable arena heading, a mode
 * button, a back button with a page heading, tutorial and menu buttons, and a menu shade that
 * takes over the utility buttons. TickPhoneHome and PhonePassLine later read those fields to set
 * visibility, titles and badge counts. Any field left null by an early return is skipped there.
 */
using System;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        private void BindPhoneHome()
        {
            // Clearing every phone reference first means a non-phone layout or an early return
            // leaves them null. The null checks in TickPhoneHome, TogglePhoneMenu and
            // PhonePassLine then skip the phone work instead of touching stale elements.
            phoneMenuShade = null;
            phoneMenu = null;
            phoneMenuButton = null;
            phoneMenuBadge = phoneMailBadge = phoneFriendsBadge = phonePassLevel = passLevelSource = null;
            passMark = questsMark = profileMark = null;
            passBadgeSource = questsBadgeSource = null;
            phoneTutorialButton = phoneBackButton = null;
            phoneBackTitle = phonePageTitle = null;
            phonePageHeading = null;
            if (!PhoneLayout.Active)
                return;
            var rail = root.Q<VisualElement>("homeActivityRail");
            var arenaStage = root.Q<VisualElement>("homeArenaStage");
            // If the rail already holds a phone-dock element, the tree was adapted before.
            // Returning here keeps a second call from adding a second dock, duplicate marks and
            // duplicate dividers.
            if (rail == null || arenaStage == null || rail.Q<VisualElement>(null, "phone-dock") != null)
                return;
            var passCard = root.Q<Button>("passCard");
            if (passCard != null)
            {
                // Живой уровень пропуска на тайле.
                phonePassLevel = new Label { pickingMode = PickingMode.Ignore };
                // The label is empty at first; PhonePassLine fills it from passLevelSource or
                // passNoteSource. Ignore picking lets taps fall through to the card button.
                phonePassLevel.AddToClassList("phone-pass-level");
                passCard.Add(phonePassLevel);
                passLevelSource = root.Q<Label>("passCardLevel");
                passNoteSource = root.Q<Label>("passCardNote");
            }
            // Значок на щите тайла Пропуска.
            var shield = passCard?.Q<VisualElement>(null, "pass-card-shield");
            // The icon check keeps an icon already on the shield from being stacked with another
            // one.
            if (shield != null && shield.Q<VisualElement>(null, "phone-pass-shield-icon") == null)
            {
                var icon = new RiftIcon { icon = "pass" };
                icon.AddToClassList("phone-pass-shield-icon");
                shield.Add(icon);
            }
            if (passCard != null)
            {
                // The mark only becomes visible in TickPhoneHome, which copies the hidden state of
                // passBadgeSource and also hides it when the pass tile carries pass-card-off.
                passMark = new AttentionMark();
                passCard.Add(passMark);
                passBadgeSource = root.Q<VisualElement>("passCardBadge");
            }
            var weeklyCard = root.Q<Button>("weeklyCard");
            if (weeklyCard != null)
            {
                questsMark = new AttentionMark();
                weeklyCard.Add(questsMark);
                questsBadgeSource = root.Q<VisualElement>("questsCardBadge");
            }
            var profileButton = root.Q<Button>("profileButton");
            if (profileButton != null)
            {
                // The mark starts hidden; TickPhoneHome shows it only while the account reports
                // more than zero claimable achievements.
                profileMark = new AttentionMark { name = "phoneProfileMark" };
                profileMark.AddToClassList("phone-profile-mark");
                profileMark.AddToClassList("is-hidden");
                profileButton.Add(profileMark);
            }
            PhoneKeepOneLine(root.Q<Label>("profileRank"), 18f, 15f);
            // Карточке Испытаний основного макета не хватает высоты под фразу.
            foreach (var name in new[] { "dailySubtitle", "questsCardReady", "loc_homescreen_home_events_soon" })
                PhoneKeepOneLine(root.Q<Label>(name), 18f, 15f);
            var eventButton = root.Q<Button>("eventButton");
            if (eventButton != null)
            {
                var eventDebug = new AttentionMark();
                eventDebug.AddToClassList("is-hidden");
                eventButton.Add(eventDebug);
            }
            foreach (var tileName in new[] { "dailyCard", "passCard", "weeklyCard", "eventButton" })
            {
                var tile = root.Q<VisualElement>(tileName);
                if (tile == null)
                    continue;
                var divider = new VisualElement { pickingMode = PickingMode.Ignore };
                divider.AddToClassList("phone-tile-divider");
                // Mathf.Min keeps the insert index valid: a tile with three children gets the
                // divider at index 1, right after its first child, and an empty tile gets it at
                // index 0.
                tile.Insert(Mathf.Min(1, tile.childCount), divider);
            }
            var dock = new VisualElement { name = "phoneDock" };
            dock.AddToClassList("phone-dock");
            // Home is the only dock item that drops online-control and starts selected. Collection
            // and Shop instead route through OnlineFeature with their localized titles.
            var homeItem = PhoneDockButton("phoneDockHome", MenuSymbol.Home, "home.nav.home", ShowHomePage);
            homeItem.RemoveFromClassList("online-control");
            homeItem.AddToClassList("is-selected");
            dock.Add(homeItem);
            dock.Add(PhoneDockButton("phoneDockCollection", MenuSymbol.Collection, "home.nav.collection", () => OnlineFeature(RiftText.Get("content.ui.collection"), OpenCollection)));
            dock.Add(PhoneDockButton("phoneDockShop", MenuSymbol.Shop, "home.nav.shop", () => OnlineFeature(RiftText.Get("shop.title"), OpenShop)));
            // The grow element is added before the dock, so it sits between the rail's existing
            // content and the dock at its end.
            var rise = new VisualElement { pickingMode = PickingMode.Ignore };
            rise.AddToClassList("phone-rail-grow");
            rail.Add(rise);
            rail.Add(dock);

            var arenaName = root.Q(null, "arena-heading");
            if (arenaName != null)
            {
                // Position picking lets the heading receive pointer events, so the Clickable can
                // open ShowArenaInfo.
                arenaName.pickingMode = PickingMode.Position;
                arenaName.AddToClassList("phone-arena-link");
                arenaName.AddManipulator(new Clickable(ShowArenaInfo));
            }
            var modeLine = root.Q(null, "play-mode-line");
            if (modeLine != null && modeLine.parent != null)
            {
                // The lambda reads the mode field when clicked, not when bound. The button is
                // inserted at the mode line's old index and the line is then moved inside it, so
                // the button takes the line's place in the same parent.
                var modeButton = new Button(() => ShowModes(mode)) { name = "phoneModeButton" };
                modeButton.AddToClassList("phone-mode-button");
                modeLine.parent.Insert(modeLine.parent.IndexOf(modeLine), modeButton);
                modeButton.Add(modeLine);
                var arrow = new RiftIcon { icon = "arrow", pickingMode = PickingMode.Ignore };
                arrow.AddToClassList("phone-mode-arrow");
                modeButton.Add(arrow);
            }

            var utilities = root.Q(null, "utility-cluster");
            var topBar = root.Q(null, "top-bar");
            // Past this point everything needs the top bar. When it or the utility cluster is
            // missing, the dock and tile changes remain, but the back, tutorial and menu fields
            // stay null and TickPhoneHome skips them.
            if (utilities == null || topBar == null)
                return;
            // While the profile is open, PhoneProfileBack gets the first chance to handle back.
            // The button falls back to ShowHomePage when that returns false or when no profile is
            // open.
            phoneBackButton = new Button(() => { if (!profileOpen || !PhoneProfileBack()) ShowHomePage(); }) { name = "phoneBackButton" };
            phoneBackButton.AddToClassList("phone-back-button");
            var chevron = new PhoneBackChevron();
            chevron.AddToClassList("phone-back-chevron");
            phoneBackButton.Add(chevron);
            phoneBackTitle = new Label { pickingMode = PickingMode.Ignore };
            phoneBackTitle.AddToClassList("phone-back-title");
            phoneBackButton.Add(phoneBackTitle);
            // Кнопка возврата встает вместо плашки уровня; плашка скрыта на телефоне.
            var profilePlate = topBar.Q<Button>("profileButton");
            // Inserting at the plate's index puts the back button just before the profile plate,
            // or first in the bar when no plate is found.
            topBar.Insert(profilePlate != null ? topBar.IndexOf(profilePlate) : 0, phoneBackButton);
            var pageSpacer = topBar.Q(null, "top-spacer");
            if (pageSpacer != null)
            {
                phonePageHeading = new VisualElement { name = "phonePageHeading", pickingMode = PickingMode.Ignore };
                phonePageHeading.AddToClassList("phone-page-heading");
                phonePageHeading.AddToClassList("is-hidden");
                phonePageTitle = new Label { name = "phonePageTitle", pickingMode = PickingMode.Ignore };
                phonePageTitle.AddToClassList("phone-page-title");
                phonePageHeading.Add(phonePageTitle);
                phonePageHeading.Add(PhoneGoldRule("phone-page-rule"));
                pageSpacer.Add(phonePageHeading);
            }
            var topActions = new VisualElement { name = "phoneTopActions" };
            topActions.AddToClassList("phone-top-actions");
            var walletShield = topBar.Q(null, "wallet");
            // The action group goes just before the wallet, or at the end of the bar when no
            // wallet element exists.
            topBar.Insert(walletShield != null ? topBar.IndexOf(walletShield) : topBar.childCount, topActions);

            phoneTutorialButton = new Button(RequestTutorial) { name = "phoneTutorialButton" };
            phoneTutorialButton.AddToClassList("phone-tutorial-button");
            var tutorialIcon = new RiftIcon { icon = "book-painted", pickingMode = PickingMode.Ignore };
            tutorialIcon.AddToClassList("phone-tutorial-icon");
            phoneTutorialButton.Add(tutorialIcon);
            // The caption is copied once at bind time from the main layout's label and is not
            // bound for later language changes. It is empty if that label is missing.
            var tutorialLabel = new Label(root.Q<Label>("locHomeHomeScreen24")?.text ?? "") { pickingMode = PickingMode.Ignore };
            tutorialLabel.AddToClassList("phone-tutorial-label");
            phoneTutorialButton.Add(tutorialLabel);
            topActions.Add(phoneTutorialButton);
            // Adding the existing downloads button here moves it out of its old parent into the
            // top actions.
            if (downloadsButton != null)
                topActions.Add(downloadsButton);

            phoneMenuButton = new Button(TogglePhoneMenu) { name = "phoneMenuButton", tooltip = RiftText.Get("settings.title") };
            phoneMenuButton.AddToClassList("phone-menu-button");
            for (var bar = 0; bar < 3; bar++)
            {
                var stroke = new VisualElement { pickingMode = PickingMode.Ignore };
                stroke.AddToClassList("phone-menu-bar");
                phoneMenuButton.Add(stroke);
            }
            phoneMenuBadge = new Label { pickingMode = PickingMode.Ignore };
            phoneMenuBadge.AddToClassList("phone-menu-badge");
            phoneMenuBadge.AddToClassList("is-hidden");
            phoneMenuButton.Add(phoneMenuBadge);
            // The menu button takes the place just before the utility cluster, which is hidden at
            // the end once its buttons have moved into the menu.
            topBar.Insert(topBar.IndexOf(utilities), phoneMenuButton);

            phoneMenuShade = new VisualElement { name = "phoneMenuShade" };
            phoneMenuShade.AddToClassList("phone-menu-shade");
            phoneMenuShade.AddToClassList("is-hidden");
            // Only a press whose target is the shade itself closes the menu. Presses on the menu
            // panel or its rows have another target and leave it open.
            phoneMenuShade.RegisterCallback<PointerDownEvent>(e => { if (e.target == phoneMenuShade) ClosePhoneMenu(); }, TrickleDown.NoTrickleDown);
            phoneMenu = new VisualElement { name = "phoneMenu" };
            phoneMenu.AddToClassList("phone-menu");
            phoneMenuShade.Add(phoneMenu);
            // These badges stay inside their buttons as they move into the menu. The references
            // let TickPhoneHome add their counts onto the menu button's badge.
            phoneMailBadge = root.Q<Label>("mailButtonBadge");
            phoneFriendsBadge = root.Q<Label>("friendsButtonBadge");
            var connection = topBar.Q(null, "connection-status");
            if (connection != null)
                phoneMenu.Add(connection);
            // Each call moves an existing button into the menu and skips any that is missing, so
            // the call order here sets the row order.
            PhoneMenuRow(root.Q<Button>("mailButton"), "chat.title");
            PhoneMenuRow(root.Q<Button>("notificationsButton"), "home.nav.notifications");
            PhoneMenuRow(root.Q<Button>("friendsButton"), "friends.title");
            // The codex has no existing button to reuse, so one is built with the utility classes
            // and glyph the other rows already carry. The null-conditional invoke makes it a no-op
            // when no codex callback is set.
            var codexButton = new Button(() => OnlineFeature(RiftText.Get("home.nav.codex"), () => codex?.Invoke())) { name = "phoneMenuCodex" };
            codexButton.AddToClassList("utility-button");
            codexButton.AddToClassList("online-control");
            var codexIcon = new MenuGlyph { symbol = MenuSymbol.Codex, pickingMode = PickingMode.Ignore };
            codexIcon.AddToClassList("utility-glyph");
            codexButton.Add(codexIcon);
            PhoneMenuRow(codexButton, "home.nav.codex");
            PhoneMenuRow(root.Q<Button>("settingsButton"), "settings.title");
            // Hiding the cluster matters because its buttons now live in the menu. The shade is
            // then attached beside the safe area, or to root, rather than inside the top bar.
            utilities.AddToClassList("is-hidden");
            (root.Q<VisualElement>("homeSafeArea")?.parent ?? root).Add(phoneMenuShade);
        }

        /// <summary>
        /// Builds one dock item: a glyph, a label bound through homeLocalization so it follows
        /// language changes, and an offline-lock icon. The returned button is not yet added to any
        /// parent.
        /// </summary>
        private Button PhoneDockButton(string name, MenuSymbol symbol, string key, Action action)
        {
            var button = new Button(action) { name = name };
            button.AddToClassList("phone-dock-item");
            button.AddToClassList("online-control");
            var glyph = new MenuGlyph { symbol = symbol, pickingMode = PickingMode.Ignore };
            glyph.AddToClassList("phone-dock-glyph");
            button.Add(glyph);
            var label = new Label(RiftText.Get(key)) { name = name + "Label", pickingMode = PickingMode.Ignore };
            label.AddToClassList("phone-dock-label");
            button.Add(label);
            homeLocalization.Bind(label, key, "text");
            var lock2 = new RiftIcon { icon = "lock-painted", pickingMode = PickingMode.Ignore };
            lock2.AddToClassList("offline-lock");
            button.Add(lock2);
            return button;
        }

        private void PhoneMenuRow(Button button, string key)
        {
            if (button == null)
                return;
            button.AddToClassList("phone-menu-item");
            // Naming the label after its button keeps each row's label name distinct. phoneMenu
            // must already exist, so this is only called after the menu panel is created.
            var label = new Label(RiftText.Get(key)) { name = "phoneMenuLabel_" + button.name, pickingMode = PickingMode.Ignore };
            label.AddToClassList("phone-menu-label");
            button.Add(label);
            homeLocalization.Bind(label, key, "text");
            // Строка шторки закрывает ее и выполняет действие исходного контрола.
            button.clicked += ClosePhoneMenu;
            phoneMenu.Add(button);
        }

        /// <summary>
        /// The shade's is-hidden class is the only open/closed state. A null shade means the menu
        /// was never built, so the toggle does nothing.
        /// </summary>
        private void TogglePhoneMenu()
        {
            if (phoneMenuShade == null)
                return;
            if (phoneMenuShade.ClassListContains("is-hidden"))
                phoneMenuShade.RemoveFromClassList("is-hidden");
            else
                ClosePhoneMenu();
        }

        private void ClosePhoneMenu()
        {
            phoneMenuShade?.AddToClassList("is-hidden");
        }

        /// <summary>
        /// Any one of these page classes on root counts as an open page. TickPhoneHome uses the
        /// result to show the back button and hide the profile plate.
        /// </summary>
        private bool PhonePageOpen()
        {
            return root.ClassListContains("profile-active")
                || root.ClassListContains("collection-active")
                || root.ClassListContains("shop-active")
                || root.ClassListContains("pass-active")
                || root.ClassListContains("quests-active")
                || root.ClassListContains("achievements-active")
                || root.ClassListContains("event-active");
        }

        /// <summary>
        /// Builds a divider of two horizontal gradients mirrored around a diamond. Each fades from
        /// fully transparent at its outer end to 0.85 alpha next to the diamond.
        /// </summary>
        private static VisualElement PhoneGoldRule(string className)
        {
            var rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.AddToClassList("phone-gold-rule");
            rule.AddToClassList(className);
            var left = new RiftGradient { horizontal = true, startColor = new Color(0.84f, 0.67f, 0.33f, 0f), endColor = new Color(0.89f, 0.76f, 0.45f, 0.85f) };
            left.AddToClassList("phone-gold-line");
            rule.Add(left);
            var diamond = new VisualElement { pickingMode = PickingMode.Ignore };
            diamond.AddToClassList("phone-gold-diamond");
            rule.Add(diamond);
            var right = new RiftGradient { horizontal = true, startColor = new Color(0.89f, 0.76f, 0.45f, 0.85f), endColor = new Color(0.84f, 0.67f, 0.33f, 0f) };
            right.AddToClassList("phone-gold-line");
            rule.Add(right);
            return rule;
        }

        private void TickPhoneHome()
        {
            // When localized text is not ready, the titles keep their current text, and the page
            // heading and pass line text are not touched at all.
            var ready = RiftText.IsReady;
            if (phoneBackButton != null)
            {
                var phonePage = PhonePageOpen();
                var editing = profileOpen && phoneProfileEdit;
                phoneBackButton.EnableInClassList("is-hidden", !phonePage);
                root.Q<Button>("profileButton")?.EnableInClassList("phone-plate-hidden", phonePage);
                // The back label reads "profile.title" while the profile is being edited and the
                // lobby key otherwise. The text is only written while a page is open and it
                // actually differs.
                var wantedTitle = ready ? RiftText.Get(editing ? "profile.title" : "menu.authored.lobby") : phoneBackTitle.text;
                if (phonePage && phoneBackTitle.text != wantedTitle)
                    phoneBackTitle.text = wantedTitle;
                if (phonePageHeading != null && ready)
                {
                    // The heading is chosen by priority: profile first, then pass, quests, shop
                    // and collection. Each counts only when its phone element exists, and null
                    // hides the heading. For example, pass open with phonePassCard null while the
                    // shop is open with shopTabsScroll set gives the shop title.
                    var wantedHeading = profileOpen
                        ? RiftText.Get(editing ? "menu.profile.edit" : "profile.title")
                        : passOpen && phonePassCard != null
                            ? RiftText.Get("pass.title")
                            : questsOpen && phoneQuestsSummary != null
                                ? RiftText.Get("quests.title")
                                : shopOpen && shopTabsScroll != null
                                    ? RiftText.Get("shop.title")
                                    : collectionOpen && collectionTabsScroll != null
                                        ? RiftText.Get("collection.title")
                                        : null;
                    phonePageHeading.EnableInClassList("is-hidden", wantedHeading == null);
                    if (wantedHeading != null && phonePageTitle.text != wantedHeading)
                        phonePageTitle.text = wantedHeading;
                }
            }
            if (passMark != null)
                passMark.EnableInClassList("is-hidden", passBadgeSource == null || passBadgeSource.ClassListContains("is-hidden") || PassTileOff());
            // The count is 0 while the account is not ready or has no achievement summary. It
            // drives the profile mark and the achievements tab mark, and the tab mark also stays
            // hidden in read-only profiles.
            int profileMarkCount = account.Ready ? account.AchievementSummary?.claimable ?? 0 : 0;
            if (profileMark != null)
                profileMark.EnableInClassList("is-hidden", profileMarkCount <= 0);
            if (achievementsTabMark != null)
                achievementsTabMark.EnableInClassList("is-hidden", profileMarkCount <= 0 || ProfileReadonly);
            if (questsMark != null)
            {
                // The quests mark hides when its source badge is missing or hidden, or when the
                // weekly tile carries quests-card-off.
                var questsTileOff = questsBadgeSource == null || questsBadgeSource.ClassListContains("is-hidden")
                    || root.Q<Button>("weeklyCard")?.ClassListContains("quests-card-off") == true;
                questsMark.EnableInClassList("is-hidden", questsTileOff);
            }
            if (phoneTutorialButton != null)
                phoneTutorialButton.EnableInClassList("is-hidden", tutorialStart == null || AccountClient.TutorialDoneOnDevice);
            PhonePassLine(ready);
            // This early return comes last, so the marks and the pass line above still update when
            // the menu was never built.
            if (phoneMenuBadge == null)
                return;
            // Example: mail showing "3" and friends showing "99+" sum to 3 + 99 = 102, so the menu
            // badge shows "102". A hidden or missing badge adds 0.
            var badge = PhoneBadgeCount(phoneMailBadge) + PhoneBadgeCount(phoneFriendsBadge);
            var text = badge > 0 ? badge.ToString() : "";
            if (phoneMenuBadge.text != text)
                phoneMenuBadge.text = text;
            phoneMenuBadge.EnableInClassList("is-hidden", badge == 0);
        }

        /// <summary>
        /// The number a badge shows: 0 when it is missing or hidden, and 99 for "99+".
        /// </summary>
        private static int PhoneBadgeCount(Label badge)
            => badge == null || badge.ClassListContains("is-hidden") || !int.TryParse(badge.text.TrimEnd('+'), out int count) ? 0 : count;

        /// <summary>
        /// True only when the pass card exists and carries pass-card-off. A missing card counts as
        /// on.
        /// </summary>
        private bool PassTileOff() => root.Q<Button>("passCard")?.ClassListContains("pass-card-off") == true;

        /// <summary>
        /// The texts flag gates only the text update. When the tile is off, the line shows the
        /// tile's note instead of the level formatted into "battle.player.level".
        /// </summary>
        private void PhonePassLine(bool texts)
        {
            if (phonePassLevel == null || passLevelSource == null)
                return;
            if (texts)
            {
                var wanted = PassTileOff()
                    ? passNoteSource?.text ?? ""
                    : RiftText.Get("battle.player.level", passLevelSource.text);
                if (phonePassLevel.text != wanted)
                    phonePassLevel.text = wanted;
            }
            // The fit pass runs on every call, even when the text was left unchanged or text
            // updates were skipped.
            PhonePassLineFit(false);
        }
    }
}
