/*
 * Builds the collection screen and acts on the item chosen in it. RefreshCollection syncs the tab
 * buttons and filters, rebuilds the fragment wallet and the card grid from the filtered entries,
 * and picks the selection. It stores the selected entry in collectionItem for
 * RefreshCollectionDetail, which fills the side panel. FillCollectionArt draws both card art and
 * detail art. ApplyCollectionItem opens chests, applies skins, opens the emote slot picker or
 * toggles an appearance slot, then refreshes again after the account confirms.
 */
using System;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController
    {
        /// <summary>
        /// Clears the host first so repeated calls replace the old art. Categories are then checked
        /// in a fixed order, and any category not handled earlier falls through to generic art
        /// loaded from entry.art.
        /// </summary>
        private void FillCollectionArt(VisualElement host, CollectionEntry entry)
        {
            // Skins are handed to FillSkinArt before the host is cleared or its classes are
            // touched, so that method gets the host exactly as it was.
            if (entry.skin != null) { FillSkinArt(host, entry); return; }
            host.Clear();
            // Both classes are set on or off on every call, so a host reused for a different
            // category drops any stale portrait or banner class.
            host.EnableInClassList("collection-art-portrait", entry.category == "avatar");
            host.EnableInClassList("collection-art-banner", entry.category == "banner");
            if (entry.category == "title")
            {
                var title = new Label(entry.name);
                title.AddToClassList("collection-art-title");
                // Names whose TextEm value is above 5.4 get the long-title class. Titles show only
                // text, never an image.
                title.EnableInClassList("collection-art-title-long", TextEm(entry.name) > 5.4f);
                host.Add(title);
                return;
            }
            if (entry.category == "music")
            {
                var disc = new VisualElement { pickingMode = PickingMode.Ignore };
                disc.AddToClassList("collection-music-disc");
                var note = new RiftIcon { icon = "music" };
                note.AddToClassList("collection-music-icon");
                disc.Add(note);
                host.Add(disc);
                return;
            }
            if (entry.category == "fragments")
            {
                // Replace strips every "fragment_" substring, so the id "fragment_epic" loads
                // "UI/Profile/Fragments/epic", the same texture path the wallet pills use.
                var fragmentKey = entry.id.Replace("fragment_", "");
                var fragmentArt = new Image
                {
                    image = Resources.Load<Texture2D>("UI/Profile/Fragments/" + fragmentKey),
                    scaleMode = ScaleMode.ScaleToFit,
                    pickingMode = PickingMode.Ignore
                };
                fragmentArt.AddToClassList("collection-art-image");
                host.Add(fragmentArt);
                return;
            }
            // An empty art string is treated like null, so Resources.Load is never called with an
            // empty path.
            var path = string.IsNullOrEmpty(entry.art) ? null : entry.art;
            var texture = path == null ? null : Resources.Load<Texture2D>(path);
            // Avatars with a loaded texture sit inside a circle container. ScaleAndCrop fills the
            // circle instead of letterboxing the image.
            if (texture != null && entry.category == "avatar")
            {
                var portrait = new VisualElement { pickingMode = PickingMode.Ignore };
                portrait.AddToClassList("collection-portrait-circle");
                var image = new Image { image = texture, scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
                image.AddToClassList("collection-portrait-image");
                portrait.Add(image);
                host.Add(portrait);
                return;
            }
            if (texture != null)
            {
                var image = new Image { image = texture, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                image.AddToClassList("collection-art-image");
                host.Add(image);
            }
            else
            {
                // Fallback when there is no art path or the texture failed to load.
                var icon = new RiftIcon { icon = "collection" };
                icon.AddToClassList("collection-art-image");
                host.Add(icon);
            }
        }

        /// <summary>
        /// Any name longer than 20 characters is long. Otherwise code points from U+2E80 up (where
        /// the CJK blocks start) count 1 and all others count 0.5, and a total above 9 is long. For
        /// example, 18 Latin letters give 9.0 (not long), 19 give 9.5 (long), and 10 CJK characters
        /// give 10 (long).
        /// </summary>
        private static bool LongCardName(string name)
        {
            if (name.Length > 20) return true;
            float width = 0f;
            foreach (var character in name) width += character >= 0x2e80 ? 1f : 0.5f;
            return width > 9f;
        }

        /// <summary>
        /// At most one "rarity-i" class stays on. A negative rarity hides the label and blanks its
        /// text. A rarity past the table gets no rarity class but is clamped to the last label's
        /// text.
        /// </summary>
        private static void SetRarity(Label label, int rarity)
        {
            for (var i = 0; i < RarityLabels.Length; i++) label.EnableInClassList("rarity-" + i, rarity == i);
            label.EnableInClassList("is-hidden", rarity < 0);
            label.text = rarity < 0 ? "" : RarityLabels[Mathf.Clamp(rarity, 0, RarityLabels.Length - 1)];
        }

        /// <summary>
        /// The emote and hero-picker refreshes run before the collectionOpen check, so they update
        /// even while the collection page is closed.
        /// </summary>
        private void RefreshCollection()
        {
            RefreshProfileEmotes();
            if (dialog == "emotePanel") RefreshEmoteDraft();
            if (dialog == "collectionHeroPanel") RefreshCollectionHeroPicker();
            if (!collectionOpen) return;
            // Button names use the capitalized tab id, and collectionTab holds the lowercase form,
            // e.g. "collectionRecolors" is selected when collectionTab is "recolors".
            foreach (var tab in new[] { "Recolors", "Cosmetics", "Resources", "Music" })
                Find<Button>("collection" + tab).EnableInClassList("is-selected", collectionTab == tab.ToLowerInvariant());
            Find<VisualElement>("collectionMusicPage").EnableInClassList("is-hidden", collectionTab != "music");
            Find<VisualElement>("collectionFragmentWallet").EnableInClassList("fragment-wallet-concealed", collectionTab != "recolors");
            RefreshCollectionLookFilters();
            // The music tab returns early, so the wallet, grid and detail panel are not rebuilt
            // while it is shown.
            if (collectionTab == "music") { RefreshMusic(); PhoneCollectionRefreshed(); return; }
            Find<VisualElement>("collectionCategories").Query<Button>().ForEach(b => b.EnableInClassList("is-selected", b.name == "collectionCategory_" + collectionCategory));
            // collectionFilter 0 means all items, 1 means owned, and any other value means
            // unobtained.
            Find<Button>("collectionOwnedFilter").text = collectionFilter == 0 ? RiftText.Get("content.ui.all_items") : collectionFilter == 1 ? RiftText.Get("content.ui.owned") : RiftText.Get("content.ui.unobtained");
            var recolorTab = collectionTab == "recolors";
            var resourceTab = collectionTab == "resources";
            Find<Button>("collectionOwnedFilter").EnableInClassList("is-hidden", resourceTab);
            Find<VisualElement>("collectionToolbar").EnableInClassList("is-hidden", recolorTab);
            Find<VisualElement>("collectionLoadoutBar").EnableInClassList("is-hidden", collectionTab != "cosmetics" || collectionCategory != "emotion");
            FillEmoteSlots(Find<VisualElement>("collectionLoadout"), ProfileCatalog.EquippedEmotes(account.Progress), slot => ShowEmotes(slot, ""), -1);
            var wallet = Find<VisualElement>("collectionFragmentWallet");
            // The wallet is rebuilt from scratch on each refresh, so the counts always reflect the
            // current account progress.
            wallet.Clear();
            var fragmentKeys = new[] { "rare", "epic", "legendary" };
            var fragmentLabels = new[] { RiftText.Get("content.ui.rare_plural"), RiftText.Get("content.ui.epic_plural"), RiftText.Get("content.ui.legendary_plural") };
            for (var i = 0; i < fragmentKeys.Length; i++)
            {
                var key = fragmentKeys[i];
                var count = CollectionCatalog.Count(account.Progress, "fragment_" + key);
                // Each of the three fragment ids must exist in CollectionCatalog.Resources,
                // because First throws when nothing matches. The catalog name is passed as the
                // third argument to RiftText.Content.
                var pill = new VisualElement { tooltip = RiftText.Content("resource." + "fragment_" + key, "name", CollectionCatalog.Resources.First(d => d.id == "fragment_" + key).name) };
                pill.AddToClassList("fragment-pill");
                pill.AddToClassList("fragment-" + key);
                pill.Add(new Image { image = Resources.Load<Texture2D>("UI/Profile/Fragments/" + key), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore });
                var copy = new VisualElement();
                copy.AddToClassList("fragment-copy");
                var kind = new Label(fragmentLabels[i]);
                kind.AddToClassList("fragment-name");
                copy.Add(kind);
                var wordLabel = new Label(RiftText.Get("content.ui.fragments_lower"));
                wordLabel.AddToClassList("fragment-caption");
                copy.Add(wordLabel);
                // Shows shard progress for "shard_" plus the key against a fixed target of 10.
                var progress = new Label(RiftText.Get("menu.shards.progress", Shards.Count(account.Progress, "shard_" + key), 10)) { name = "fragmentShards_" + key };
                progress.AddToClassList("fragment-caption");
                progress.style.fontSize = PhoneLayout.FontSize(12);
                progress.style.opacity = 0.8f;
                // The shard coin and its progress belong together under the fragment name — the shards are what assemble a fragment.
                var shardRow = new VisualElement();
                shardRow.style.flexDirection = FlexDirection.Row;
                shardRow.style.alignItems = Align.Center;
                var shardCoin = new Image { image = RewardTexture("shard_" + key), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                shardCoin.style.width = 18f;
                shardCoin.style.height = 18f;
                shardCoin.style.marginLeft = -2f;
                shardCoin.style.marginRight = 2f;
                shardCoin.style.marginTop = -1f;
                shardCoin.style.marginBottom = -1f;
                shardRow.Add(shardCoin);
                shardRow.Add(progress);
                copy.Add(shardRow);
                pill.Add(copy);
                // N0 in RiftText.Culture gives a whole number with group separators, e.g. 1234
                // becomes "1,234" in an English culture.
                var counter = new Label(count.ToString("N0", RiftText.Culture));
                counter.AddToClassList("fragment-count");
                pill.Add(counter);
                wallet.Add(pill);
            }
            PhoneFragmentWallet(wallet);
            // Entries are materialized once. The summary counts use the unfiltered entries, while
            // the grid and the empty state use the filtered set.
            var entries = CollectionEntries().ToArray();
            var search = Find<TextField>("collectionSearch").value.Trim();
            var all = entries.Where(e => CollectionMatchesFilters(e, search)).ToArray();
            Find<Label>("collectionSummary").text = recolorTab ? SkinSummary(entries.Count(CollectionOwned), entries.Length) : collectionTab == "cosmetics" ? RiftText.Get("content.collection.available", entries.Count(CollectionOwned), entries.Length) : RiftText.Get("content.ui.account_resources");
            Find<VisualElement>("collectionEmpty").EnableInClassList("is-hidden", all.Length > 0);
            Find<VisualElement>("collectionBody").EnableInClassList("is-hidden", all.Length == 0);
            // Tells "this tab has no resources at all" apart from "the filters removed every
            // result", so each case gets its own empty-state text.
            var resourceEmpty = resourceTab && entries.Length == 0;
            Find<Label>("collectionEmptyTitle").text = recolorTab ? RiftText.Get("content.ui.no_looks") : resourceEmpty ? RiftText.Get("content.ui.no_resources") : RiftText.Get("content.ui.no_results");
            Find<Label>("collectionEmptyCopy").text = recolorTab ? RiftText.Get("content.ui.change_hero_filter") : resourceEmpty ? RiftText.Get("content.ui.resources_hint") : RiftText.Get("content.ui.change_filter");
            Find<Button>("collectionEmptyResetFilters").EnableInClassList("is-hidden", !recolorTab);
            // The selection is kept while it is still in the filtered list. Otherwise it moves to
            // the first visible entry, or to "" when nothing is left; collectionItem then becomes
            // null and the detail refresh returns early.
            if (!all.Any(entry => entry.Key == collectionSelection)) collectionSelection = all.FirstOrDefault()?.Key ?? "";
            collectionItem = all.FirstOrDefault(entry => entry.Key == collectionSelection);
            var grid = Find<VisualElement>("collectionGrid");
            // The offset is read before grid.Clear and written back after the rebuild, so the
            // user's scroll position survives clicks that rebuild the grid.
            var scrollOffset = Find<ScrollView>("collectionScroll").scrollOffset;
            grid.Clear();
            var templateAsset = Resources.Load<VisualTreeAsset>("UI/Toolkit/Collection/CollectionCard");
            foreach (var entry in all)
            {
                var card = templateAsset.Instantiate();
                card.AddToClassList("collection-card-template");
                var button = card.Q<Button>("collectionItem");
                button.name = "collectionItem_" + entry.id;
                // Each card captures its own entry. A click stores the key and reruns this whole
                // method, which rebuilds every card and the detail panel.
                button.clicked += () => { collectionSelection = entry.Key; RefreshCollection(); };
                var equipped = CollectionEquipped(entry);
                var owned = CollectionOwned(entry);
                button.EnableInClassList("is-selected", entry.Key == collectionSelection);
                button.EnableInClassList("is-equipped", equipped);
                // Only cosmetics and skins can show as locked; resources never get the lock
                // styling.
                button.EnableInClassList("is-locked", (entry.cosmetic != null || entry.skin != null) && !owned);
                FillCollectionArt(card.Q<VisualElement>("itemArt"), entry);
                card.Q<Label>("itemName").text = entry.name;
                card.Q<Label>("itemName").EnableInClassList("collection-card-name-long", LongCardName(entry.name));
                card.Q<Label>("itemType").text = entry.baseSkin ? RiftText.Get("content.ui.base_look") : CategoryName(entry.category);
                card.Q<Label>("itemType").EnableInClassList("is-hidden", entry.category == "title");
                card.Q<VisualElement>("itemSelected").EnableInClassList("is-hidden", !equipped);
                card.Q<VisualElement>("itemLock").EnableInClassList("is-hidden", (entry.cosmetic == null && entry.skin == null) || owned);
                SetRarity(card.Q<Label>("itemRarity"), entry.rarity);
                // Only resources show a quantity, e.g. "×1,234"; other cards leave it blank.
                card.Q<Label>("itemQuantity").text = entry.resource == null ? "" : "×" + ResourceCount(entry).ToString("N0", RiftText.Culture);
                // Resources always read as owned. Skins go selected, then free for base looks,
                // crafted, uncrafted if craftable, else locked. Other items go equipped, obtained,
                // else locked.
                card.Q<Label>("itemStatus").text = entry.resource != null ? RiftText.Get("content.ui.owned") : entry.skin != null ? equipped ? RiftText.Get("content.ui.selected") : entry.baseSkin ? RiftText.Get("content.ui.free") : owned ? RiftText.Get("content.ui.crafted") : entry.skin.craftable ? RiftText.Get("content.ui.uncrafted") : RiftText.Get("content.ui.locked") : equipped ? RiftText.Get("content.ui.equipped") : owned ? RiftText.Get("content.ui.obtained") : RiftText.Get("content.ui.locked");
                PhoneCollectionCard(card, button, entry);
                grid.Add(card);
            }
            Find<ScrollView>("collectionScroll").scrollOffset = scrollOffset;
            RefreshCollectionDetail();
            PhoneCollectionRefreshed();
        }

        /// <summary>
        /// Reads collectionItem as set by RefreshCollection, so it shows stale or no data unless
        /// that method has run first.
        /// </summary>
        private void RefreshCollectionDetail()
        {
            var entry = collectionItem;
            if (entry == null) return;
            Find<VisualElement>("collectionDetail").EnableInClassList("collection-detail-resource", entry.skin == null && entry.resource != null);
            // Skins use their own detail layout and skip all the fields below.
            if (entry.skin != null) { RefreshSkinDetail(entry); PhoneCollectionDetail(entry); return; }
            Find<Button>("collectionSource").EnableInClassList("is-hidden", false);
            Find<Button>("collectionPreview").EnableInClassList("is-hidden", true);
            Find<Button>("collectionExpand").EnableInClassList("is-hidden", false);
            FillCollectionArt(Find<VisualElement>("collectionDetailArt"), entry);
            Find<Label>("collectionDetailType").text = CategoryName(entry.category);
            Find<Label>("collectionDetailName").text = entry.name;
            SetRarity(Find<Label>("collectionDetailRarity"), entry.rarity);
            Find<Label>("collectionDetailDescription").text = entry.description;
            Find<Label>("collectionDetailCount").EnableInClassList("is-hidden", entry.resource == null);
            // Resources show their owned count, plus shard progress out of 10 when
            // Shards.OfFragment finds a fragment for the id. Cosmetics show only whether they are
            // owned.
            Find<Label>("collectionDetailCount").text = entry.resource != null ? RiftText.Get("content.collection.owned_count", ResourceCount(entry).ToString("N0", RiftText.Culture)) + (Shards.OfFragment(entry.id) == null ? "" : " · " + RiftText.Get("menu.shards.progress", ShardCount(entry.id), 10)) : CollectionOwned(entry) ? RiftText.Get("content.ui.available") : RiftText.Get("content.ui.not_yet_owned");
            var apply = Find<Button>("collectionApply");
            var equipped = CollectionEquipped(entry);
            // An entry counts as an openable chest when ChestLoot has a quality for its id. This
            // check takes precedence over every other label choice below.
            var openable = ChestLoot.QualityOf(entry.id) != null;
            // Resources that are not chests get no action button.
            apply.EnableInClassList("is-hidden", entry.resource != null && !openable);
            apply.text = openable ? RiftText.Get("content.ui.open") : entry.category == "emotion" ? RiftText.Get("content.ui.choose_slot") : !CollectionOwned(entry) ? RiftText.Get("content.ui.locked") : equipped ? entry.category == "avatar" ? RiftText.Get("content.ui.equipped") : RiftText.Get("content.ui.remove") : RiftText.Get("content.ui.use");
            // An equipped avatar stays disabled, because avatars can only be swapped and not
            // removed. Its label reads "equipped" instead of "remove".
            apply.SetEnabled(account.Ready && !account.Busy && !chestOpening && CollectionOwned(entry) && (entry.category != "avatar" || !equipped));
            Find<Label>("collectionDetailFootnote").text = openable ? ChestStackNote(entry) : entry.resource != null ? RiftText.Get("content.ui.appearance_later") : RiftText.Get("content.ui.appearance_balance");
            PhoneCollectionDetail(entry);
        }

        private void ApplyCollectionItem()
        {
            var entry = collectionItem;
            if (entry != null && ChestLoot.QualityOf(entry.id) != null)
            {
                // With entry.level at 0 or below, every stack matches. Otherwise a stack's
                // rewardLevel is raised to at least 1 before comparing, so level 1 matches stacks
                // at rewardLevel 0 and 1.
                var stacks = CollectionCatalog.Stacks(account.Progress, entry.id).Where(s => entry.level <= 0 || Math.Max(1, s.rewardLevel) == entry.level).ToList();
                var first = stacks.FirstOrDefault();
                // Only stacks with exactly the first stack's rewardLevel are summed. With stacks
                // at levels 0 (qty 2) and 1 (qty 3) and the level-0 stack first, the series opens
                // 2. With no stacks, nothing opens.
                if (first != null) OpenChestSeries(new CollectionResourceStack { id = first.id, rewardLevel = first.rewardLevel, source = "" }, stacks.Where(s => s.rewardLevel == first.rewardLevel).Sum(s => s.quantity));
                return;
            }
            if (entry?.skin != null) { ApplySkin(entry); return; }
            // A null entry or a non-chest resource, which has no cosmetic, does nothing.
            if (entry?.cosmetic == null) return;
            // Emotes don't equip directly; the slot picker opens at slot 0 with this emote
            // preselected.
            if (entry.category == "emotion") { ShowEmotes(0, entry.id); return; }
            var appearance = account.Progress.appearance.Copy();
            // Toggles the slot: an equipped item is cleared with "", and any other item is set by
            // its id.
            SetAppearanceId(appearance, entry.category, CollectionEquipped(entry) ? "" : entry.id);
            // The collection and profile are redrawn only after the account reports success. On an
            // error, only the message is shown.
            account.EquipAppearance(appearance, error => { if (error != null) ShowError(error); else { RefreshProfile(); RefreshCollection(); } });
        }
    }
}
