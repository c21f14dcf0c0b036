/*
 * Builds the emote-slot editor and the filters for the collection screen's recolors tab, including
 * the hero picker dialog, and adds the news and privacy consent cards to the account page. The
 * emote editor works on a draft array (`emoteDraft`) and an active slot index. Slot buttons,
 * option buttons and the save path all change these and then call `RefreshEmoteDraft` to rebuild
 * the dialog. The collection filters are kept in fields: hero, ownership index, race and
 * selection. Each selector changes those fields, resets scrolling and calls `RefreshCollection`,
 * and `CollectionMatchesFilters` applies them to each entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI {
    public sealed partial class HomeScreenController : MonoBehaviour {
        /// <summary>
        /// Rebuilds four slot buttons from `slots[0..3]`, so the array needs at least four entries.
        /// An empty string marks an empty slot, which shows a "+" and the empty-slot tooltip.
        /// `slot` is copied per iteration so each click passes its own index. `selected` defaults
        /// to -1, which highlights no slot.
        /// </summary>
        void FillEmoteSlots(VisualElement host, string[] slots, Action<int> clicked, int selected = -1) {
            host.Clear();
            for (var i = 0; i < 4; i++) {
                var slot = i;
                var id = slots[i];
                var button = new Button(() => clicked(slot)) {
                    name = "emoteSlot_" + i,
                    tooltip = ProfileCatalog.Emotions.Any(e => e.id == id)
                        ? RiftText.Content("cosmetic." + id, "name", ProfileCatalog.Emotions.First(e => e.id == id).name)
                        : RiftText.Get("content.ui.empty_slot")
                };
                button.AddToClassList("emote-slot");
                button.EnableInClassList("is-selected", i == selected);
                // An empty id gets no image. Anything else is passed to `EmoteTexture`, even when
                // it is missing from `ProfileCatalog.Emotions`.
                if (id != "") button.Add(new Image { image = EmoteTexture(id), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore });
                else {
                    var plus = new Label("+"); plus.AddToClassList("emote-slot-empty"); button.Add(plus);
                }
                var number = new Label((i + 1).ToString());
                number.AddToClassList("emote-slot-number");
                button.Add(number);
                host.Add(button);
            }
        }
        private void RefreshProfileEmotes() {
            // Does nothing until the root and the profile slot container both exist.
            if (root == null || (object)this.Find<VisualElement>("profileEmoteSlots") == null) return;
            // The read-only state is captured when the slots are built, so clicks on someone
            // else's profile never open the editor.
            var viewing = ProfileReadonly;
            var equipped = ProfileCatalog.EquippedEmotes(ProfileData);
            FillEmoteSlots(this.Find<VisualElement>("profileEmoteSlots"), equipped, slot => { if (!viewing) ShowEmotes(slot); });
            // Counts non-empty ids. For example, ["a", "", "b", ""] shows "2 / 4".
            this.Find<Label>("profileEmoteCount").text = equipped.Count(id => id != "") + " / 4";
        }
        private void ShowEmotes(int slot = 0, string pick = "") {
            if (ProfileReadonly) return;
            // Emote editing needs a ready account. Otherwise the online-feature prompt is shown
            // and the draft stays untouched.
            if (!account.Ready) { OnlineFeature(RiftText.Get("content.ui.emotions")); return; }
            emoteDraft = ProfileCatalog.EquippedEmotes(account.Progress);
            // Out-of-range slot requests are pinned to 0..3, so a slot of 7 opens slot 3.
            emoteSlot = Mathf.Clamp(slot, 0, 3);
            emoteSaveFailed = false;
            ShowDialog("emotePanel", RiftText.Get("content.ui.battle_emotes"), RiftText.Get("content.ui.emote_subtitle"));
            this.Find<Label>("emoteError").text = "";
            // A preset `pick` is assigned straight into the active slot. `SelectEmote` then
            // handles the rebuild.
            if (pick != "") { SelectEmote(pick); return; }
            RefreshEmoteDraft();
        }
        /// <summary>
        /// Keeps each emote in at most one slot by swapping. For example, with draft ["a", "b", "",
        /// ""] and slot 2 active, picking "a" moves slot 2's "" into slot 0 and gives ["", "b",
        /// "a", ""].
        /// </summary>
        private void SelectEmote(string id) {
            var other = Array.IndexOf(emoteDraft, id);
            if (other >= 0 && other != emoteSlot) emoteDraft[other] = emoteDraft[emoteSlot];
            emoteDraft[emoteSlot] = id;
            // Changing the draft clears the failed flag, so closing the dialog may try to save
            // again.
            emoteSaveFailed = false;
            RefreshEmoteDraft();
        }
        /// <summary>
        /// Rebuilds the draft slots and the option list from `emoteDraft` and `emoteSlot`. Every
        /// editor action funnels through here to update highlights and button states.
        /// </summary>
        private void RefreshEmoteDraft() {
            if (emoteDraft == null) return;
            // Clicking a draft slot only moves the active slot. The draft itself is not changed.
            FillEmoteSlots(this.Find<VisualElement>("emoteDraftSlots"), emoteDraft, slot => { emoteSlot = slot; RefreshEmoteDraft(); }, emoteSlot);
            var host = this.Find<VisualElement>("emoteOptions");
            host.Clear();
            // The "many" layout class applies when more than five emotes are visible to this
            // progress.
            host.EnableInClassList("emote-options--many", ProfileCatalog.Emotions.Count(e => ProfileCatalog.Visible(e, account.Progress)) > 5);
            foreach (var emote in ProfileCatalog.Emotions.Where(e => ProfileCatalog.Visible(e, account.Progress))
                .OrderByDescending(e => ProfileCatalog.OwnsEmote(account.Progress, e.id))) {
                var item = emote;
                var button = new Button(() => SelectEmote(item.id)) { name = "chooseEmote_" + item.id };
                button.AddToClassList("emote-option");
                button.EnableInClassList("is-selected", emoteDraft[emoteSlot] == item.id);
                button.Add(new Image { image = EmoteTexture(item.id), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore });
                // Owned emotes show only their name. Unowned ones whose requirement equals the
                // fixed shop text use the shop caption, and all others show the name plus the
                // localized requirement on a second line.
                var text = new Label(ProfileCatalog.OwnsEmote(account.Progress, item.id)
                    ? RiftText.Content("cosmetic." + item.id, "name", item.name)
                    : item.requirement == "Продаётся в магазине за монеты."
                        ? RiftText.Get("content.collection.emote_shop", RiftText.Content("cosmetic." + item.id, "name", item.name))
                        : RiftText.Content("cosmetic." + item.id, "name", item.name) + "\n" + RiftText.Content("cosmetic." + item.id, "requirement", item.requirement));
                button.Add(text);
                EventDotBreak(text, true);
                // Unowned options stay visible but are disabled, so they cannot be selected.
                button.SetEnabled(ProfileCatalog.OwnsEmote(account.Progress, item.id));
                host.Add(button);
            }
            // Save is enabled only when the account is ready and idle and the draft differs from
            // the equipped set.
            this.Find<Button>("saveEmotes").SetEnabled(account.Ready && !account.Busy &&
                !emoteDraft.SequenceEqual(ProfileCatalog.EquippedEmotes(account.Progress)));
            this.Find<Button>("clearEmoteSlot").SetEnabled(emoteDraft[emoteSlot] != "" && !account.Busy);
        }
        /// <summary>
        /// The `emoteSaving` flag blocks a second request while one is in flight. It is cleared
        /// first thing in the callback, whatever the outcome.
        /// </summary>
        private void SaveEmotes() {
            if (ProfileReadonly || emoteSaving) return;
            emoteSaving = true;
            account.EquipEmotes(emoteDraft, error => {
                emoteSaving = false;
                // On failure the dialog stays open with the error shown. `emoteSaveFailed` then
                // stops `EmotesCloseSaves` from retrying automatically.
                if (error != null) {
                    emoteSaveFailed = true;
                    this.Find<Label>("emoteError").text = Err(error);
                    RefreshEmoteDraft();
                    return;
                }
                // The dialog is closed only if it is still the emote panel, since the user may
                // have moved on before the callback arrived.
                if (dialog == "emotePanel") CloseDialog();
                RefreshProfile();
                RefreshCollection();
                ShowNotice(RiftText.Get("menu.collection.emotes_saved"));
            });
        }
        /// <summary>
        /// Tells the caller whether closing the emote panel is being handled by a save. It returns
        /// true while a save is pending, and false when there is nothing to save, the account is
        /// not ready, or the last save failed. Otherwise it starts `SaveEmotes` and reports whether
        /// the save is still running or the panel is still open.
        /// </summary>
        private bool EmotesCloseSaves() {
            if (dialog != "emotePanel" || emoteDraft == null || ProfileReadonly || account?.Progress == null) return false;
            if (emoteSaving) return true;
            if (emoteDraft.SequenceEqual(ProfileCatalog.EquippedEmotes(account.Progress))) return false;
            if (!account.Ready || emoteSaveFailed) return false;
            SaveEmotes();
            return emoteSaving || dialog == "emotePanel";
        }
        /// <summary>
        /// The order defines the filter index: 0 = all, 1 = owned, 2 = unowned. The strings are
        /// rebuilt on each access so they follow the current language.
        /// </summary>
        static string[] CollectionLookChoices => new[] {
            RiftText.Get("content.ui.all_looks"), RiftText.Get("content.ui.owned_looks"), RiftText.Get("content.ui.unowned_looks")
        };
        private void BindCollectionLookFilters() {
            Click("collectionHeroFilter", ShowCollectionHeroPicker);
            Click("collectionResetFilters", ResetCollectionLookFilters);
            Click("collectionEmptyResetFilters", ResetCollectionLookFilters);
            Click("collectionHeroAll", () => SelectCollectionHero(""));
            var ownership = this.Find<DropdownField>("collectionLookOwnership");
            ownership.choices = new List<string>(CollectionLookChoices);
            ownership.SetValueWithoutNotify(CollectionLookChoices[Mathf.Clamp(collectionLookFilter, 0, 2)]);
            // `Array.IndexOf` maps the chosen text back to its index. An unmatched value gives -1,
            // which `SelectCollectionLookFilter` clamps to 0.
            ownership.RegisterValueChangedCallback(evt => SelectCollectionLookFilter(Array.IndexOf(CollectionLookChoices, evt.newValue)));
            var arrow = ownership.Q(null, "unity-base-popup-field__arrow");
            // Adds the custom arrow icon only when the dropdown exposes its built-in arrow
            // element.
            if (arrow != null) { var x = new RiftIcon { icon = "arrow" }; x.AddToClassList("collection-filter-arrow"); arrow.Add(x); }
            // Styling goes through the element's scheduler rather than running inline, so the
            // popup menu exists before it is searched for. This is done for both pointer and
            // submit opening.
            ownership.RegisterCallback<PointerDownEvent>(_ => ownership.schedule.Execute(StyleCollectionOwnershipMenu), TrickleDown.NoTrickleDown);
            ownership.RegisterCallback<NavigationSubmitEvent>(_ => ownership.schedule.Execute(StyleCollectionOwnershipMenu), TrickleDown.NoTrickleDown);
            // Editing the hero search scrolls the grid back to the top before refiltering.
            this.Find<TextField>("collectionHeroSearch").RegisterValueChangedCallback(_ => { this.Find<ScrollView>("collectionHeroScroll").scrollOffset = Vector2.zero; RefreshCollectionHeroPicker(); });
        }
        /// <summary>
        /// Looks for the open dropdown menu in the panel's visual tree, falling back to `root`,
        /// then attaches the stylesheet once. It also fills each empty checkmark with a "✓" label,
        /// and the child-count check keeps repeated openings from stacking duplicates.
        /// </summary>
        private void StyleCollectionOwnershipMenu() {
            var menu = (root.panel?.visualTree ?? root).Q(null, "unity-base-dropdown");
            if (menu == null) return;
            var sheet = Resources.Load<StyleSheet>("UI/Toolkit/Collection/CollectionOwnershipMenu");
            if (sheet && !menu.styleSheets.Contains(sheet)) menu.styleSheets.Add(sheet);
            menu.AddToClassList("collection-ownership-menu");
            menu.style.position = Position.Absolute;
            menu.Query(null, "unity-base-dropdown__checkmark").ForEach(check => {
                if (check.childCount == 0) check.Add(new Label("✓") { pickingMode = PickingMode.Ignore });
            });
        }
        void RefreshCollectionLookFilters() {
            // The hero and ownership filters apply only to the recolors tab. On other tabs they
            // are hidden and nothing else is updated.
            var show = collectionTab == "recolors"; this.Find<VisualElement>("collectionLookFilters").EnableInClassList("is-hidden", !show);
            if (!show) return; var hero = Catalog.Hero(collectionHeroFilter); var selected = hero != null;
            this.Find<Label>("collectionHeroFilterName").text = selected ? RiftText.Content("hero." + hero.id, "name", hero.name) : RiftText.Get("content.ui.all_heroes");
            this.Find<Button>("collectionHeroFilter").EnableInClassList("is-filtered", selected);
            var portrait = this.Find<Image>("collectionHeroFilterPortrait"); portrait.EnableInClassList("is-hidden", !selected);
            if (selected) FillCollectionHeroPortrait(portrait, hero.id);
            var ownership = this.Find<DropdownField>("collectionLookOwnership"); ownership.choices = new List<string>(CollectionLookChoices);
            // The ownership dropdown is marked as filtered whenever it is not on "all" (index 0).
            ownership.SetValueWithoutNotify(CollectionLookChoices[Mathf.Clamp(collectionLookFilter, 0, 2)]); ownership.EnableInClassList("is-filtered", collectionLookFilter != 0);
            PhoneCollectionFilters(selected);
        }
        /// <summary>
        /// Normalises text for matching by removing U+2060 word joiners and turning non-breaking
        /// spaces into ordinary spaces. Null or empty input becomes "".
        /// </summary>
        static string SearchText(string text) => string.IsNullOrEmpty(text) ? "" : text
            .Replace("\u2060", "")
            .Replace('\u00A0', ' ');
        /// <summary>
        /// Checks, in order, the category, a case-insensitive substring search, and the tab rules.
        /// The recolors tab also filters by hero and by ownership index (1 keeps owned, 2 keeps
        /// unowned). The resources tab ignores ownership, and other tabs use `collectionFilter`
        /// with the same 0/1/2 meaning.
        /// </summary>
        private bool CollectionMatchesFilters(CollectionEntry entry, string search) {
            if (collectionCategory != AllAchievements && entry.category != collectionCategory) return false;
            if (search != "" && SearchText(entry.name).IndexOf(SearchText(search), StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (collectionTab == "recolors") {
                if (collectionHeroFilter != "" && entry.skin?.heroId != collectionHeroFilter) return false;
                return collectionLookFilter == 0 || CollectionOwned(entry) == (collectionLookFilter == 1);
            }
            return collectionTab == "resources" || collectionFilter == 0 || CollectionOwned(entry) == (collectionFilter == 1);
        }
        private void SelectCollectionLookFilter(int filter) {
            collectionLookFilter = Mathf.Clamp(filter, 0, 2);
            // Clearing the selection and scroll stops a now-filtered-out entry from staying
            // selected.
            collectionSelection = "";
            this.Find<ScrollView>("collectionScroll").scrollOffset = Vector2.zero;
            RefreshCollection();
        }
        private void ResetCollectionLookFilters() {
            collectionHeroFilter = "";
            collectionLookFilter = 0;
            collectionHeroRace = -1;
            collectionSelection = "";
            // Both search boxes are cleared without notification, so their change callbacks do not
            // trigger extra refreshes before the single `RefreshCollection`.
            this.Find<TextField>("collectionSearch").SetValueWithoutNotify("");
            this.Find<TextField>("collectionHeroSearch").SetValueWithoutNotify("");
            this.Find<ScrollView>("collectionScroll").scrollOffset = Vector2.zero;
            RefreshCollection();
        }
        private void ShowCollectionHeroPicker() {
            // Opens only while the collection is showing the recolors tab. Each opening resets the
            // race filter and the search.
            if (!collectionOpen || collectionTab != "recolors") return;
            collectionHeroRace = -1;
            this.Find<TextField>("collectionHeroSearch").SetValueWithoutNotify("");
            var races = this.Find<VisualElement>("collectionHeroRaces");
            races.Clear();
            var raceNames = Catalog.Races;
            // Race -1 is the "all" button and is listed first, followed by one button per race
            // index.
            foreach (var race in new[] { -1 }.Concat(Enumerable.Range(0, raceNames.Length))) {
                var selected = race;
                var button = new Button(() => SelectCollectionHeroRace(selected)) {
                    name = "collectionHeroRace_" + (race < 0 ? AllAchievements : race.ToString()),
                    text = race < 0 ? RiftText.Get("content.ui.all") : RiftText.Content("race." + Balance.Data.races[race].id, "name", raceNames[race])
                };
                button.AddToClassList("collection-hero-race");
                races.Add(button);
            }
            // Panels shorter than 800 pixels get the compact layout class.
            this.Find<VisualElement>("collectionHeroPanel").EnableInClassList("collection-hero-short", root.resolvedStyle.height < 800f);
            ShowDialog("collectionHeroPanel", RiftText.Get("content.ui.choose_hero"), "");
            this.Find<ScrollView>("collectionHeroScroll").scrollOffset = Vector2.zero;
            RefreshCollectionHeroPicker();
            // The search box is focused only outside the phone layout.
            if (!PhoneLayout.Active) this.Find<TextField>("collectionHeroSearch").Focus();
        }
        private void SelectCollectionHeroRace(int race) {
            // Any index outside the race list falls back to -1 ("all").
            collectionHeroRace = race >= 0 && race < Catalog.Races.Length ? race : -1;
            this.Find<ScrollView>("collectionHeroScroll").scrollOffset = Vector2.zero;
            RefreshCollectionHeroPicker();
        }
        private void SelectCollectionHero(string heroId) {
            // Ids not found in the catalog are ignored. An empty id clears the hero filter.
            if (heroId != "" && Catalog.Hero(heroId) == null) return;
            collectionHeroFilter = heroId;
            collectionSelection = "";
            this.Find<ScrollView>("collectionScroll").scrollOffset = Vector2.zero;
            if (dialog == "collectionHeroPanel") CloseDialog();
            RefreshCollection();
        }
        /// <summary>
        /// Clears both `image` and `sprite` first so an earlier portrait cannot linger. A resolved
        /// sprite wins, then a resolved texture, and otherwise the `skinPortrait` delegate is used
        /// when one is set.
        /// </summary>
        private void FillCollectionHeroPortrait(Image image, string heroId) {
            var asset = BalanceAssetLibrary.Find(heroId)?.portrait;
            var art = CardArt.Resolve(asset);
            image.image = null;
            image.sprite = null;
            if (art is Sprite sprite && sprite) { image.sprite = sprite; return; }
            image.image = art is Texture2D texture && texture ? texture : skinPortrait?.Invoke(heroId, "");
        }
        private void RefreshCollectionHeroPicker() {
            var grid = this.Find<VisualElement>("collectionHeroGrid");
            if (grid == null) return;
            // Keeps heroes in the selected race (or all races when the race is -1) whose localized
            // name contains the trimmed search text.
            var search = this.Find<TextField>("collectionHeroSearch").value.Trim();
            var heroes = Catalog.Heroes.Where(h =>
                (collectionHeroRace < 0 || h.race == collectionHeroRace) &&
                (search == "" || SearchText(RiftText.Content("hero." + h.id, "name", h.name)).IndexOf(SearchText(search), StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
            // Race buttons are highlighted by matching their generated names, so this depends on
            // the naming scheme used in `ShowCollectionHeroPicker`.
            this.Find<VisualElement>("collectionHeroRaces").Query<Button>().ForEach(b => b.EnableInClassList("is-selected", b.name == "collectionHeroRace_" + (collectionHeroRace < 0 ? AllAchievements : collectionHeroRace.ToString())));
            grid.Clear();
            foreach (var hero in heroes) {
                var heroId = hero.id;
                var button = new Button(() => SelectCollectionHero(heroId)) {
                    name = "collectionHero_" + heroId,
                    tooltip = RiftText.Content("hero." + hero.id, "name", hero.name)
                };
                button.AddToClassList("collection-hero-choice");
                button.EnableInClassList("is-selected", collectionHeroFilter == heroId);
                // The phone portrait element is used when `PhoneHeroPortrait` returns one.
                // Otherwise a standard cropped image is built.
                var portrait = PhoneHeroPortrait(heroId);
                if (portrait == null) {
                    var image = new Image { scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
                    image.AddToClassList("collection-hero-portrait");
                    FillCollectionHeroPortrait(image, heroId);
                    portrait = image;
                }
                button.Add(portrait);
                var text = new Label(RiftText.Content("hero." + hero.id, "name", hero.name)) { pickingMode = PickingMode.Ignore };
                text.AddToClassList("collection-hero-name");
                button.Add(text);
                grid.Add(button);
            }
            this.Find<Label>("collectionHeroEmpty").EnableInClassList("is-hidden", heroes.Length != 0);
            // Shows the filtered count against the catalog total, for example 3 of 40 heroes.
            this.Find<Label>("collectionHeroCount").text = RiftText.Get("content.collection.shown", heroes.Length, Catalog.Heroes.Length);
            this.Find<Button>("collectionHeroAll").EnableInClassList("is-selected", collectionHeroFilter == "");
        }

        /// <summary>
        /// The local `account` here is the page element, not the account service used by
        /// `ToggleNews`. The news and privacy cards are inserted at positions 1 and 2, directly
        /// after the page's first child.
        /// </summary>
        void BindConsent() {
            var account = this.Find<VisualElement>("accountPage");
            newsSwitch = new SettingsWindow.Switch("newsSwitch", ToggleNews, homeLocalization, "common.on", "common.off");
            var newsCard = SettingsWindow.Card("mail-painted", "", "", newsSwitch, out newsHint);
            newsCard.name = "accountNewsCard";
            var newsTitle = newsCard.Q<Label>(null, "settings-card-title");
            newsTitle.name = "accountNewsTitle"; newsHint.name = "accountNewsHint";
            homeLocalization.Bind(newsTitle, "settings.account.news", "text");
            privacyButton = new StandardButton { name = "accountPrivacy", compact = true };
            var actions = new VisualElement();
            actions.AddToClassList("settings-account-actions");
            actions.Add(privacyButton);
            var privacyCard = SettingsWindow.Card("book-painted", "", "", actions, out var privacyHint);
            privacyCard.name = "accountPrivacyCard";
            var privacyTitle = privacyCard.Q<Label>(null, "settings-card-title");
            privacyTitle.name = "accountPrivacyTitle"; privacyHint.name = "accountPrivacyHint";
            homeLocalization.Bind(privacyTitle, "privacy.title", "text");
            homeLocalization.Bind(privacyHint, "settings.account.privacy_hint", "text");
            homeLocalization.Bind(privacyButton, "consent.read", "text");
            privacyButton.clicked += OpenPrivacy;
            account.Insert(1, newsCard);
            account.Insert(2, privacyCard);
            RefreshConsent();
        }
        /// <summary>
        /// When the privacy viewer's callback runs, focus goes back to the privacy button if it
        /// still exists.
        /// </summary>
        void OpenPrivacy() => RiftPrivacyViewer.Open(root, () => privacyButton?.Focus());
        /// <summary>
        /// Flips the stored marketing consent, sends it through the account when one exists, and
        /// redraws the consent cards.
        /// </summary>
        void ToggleNews() {
            PrivacyConsent.SetMarketing(!PrivacyConsent.Marketing);
            account?.SendConsent();
            RefreshConsent();
        }
    }
}
