/*
 * Runs the chest reveal, ends a chest opening, and builds the collection page. AnimateReward is
 * called every frame for each RewardView. It waits until that card's start time, then plays its
 * sound and effects once. Next it moves the card from the chest opening into its slot and hands
 * over to LandReward, which sets the final state. SkipReveal does the same for every card that has
 * not landed. CollectChest and FailChest use chestPhase and the series counters to choose between
 * StartNextChest, the series summary and FinishChest, which clears the chest state and refreshes
 * the collection. On the collection side, BindCollection wires the controls, tab and category
 * changes reset the selection state, and CollectionEntries builds the entries for each tab from
 * account.Progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Localization;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Plays one card's reveal from its own clock: view.elapsed builds up dt, and time is
        /// measured from view.start. For example, with start 0.4 and elapsed 0.3, time is -0.1, so
        /// the card stays invisible.
        /// </summary>
        private void AnimateReward(RewardView view, float dt)
        {
            // Once a card has landed, LandReward has fixed its final values, and animating it
            // again would overwrite them.
            if (view.landed) return;
            view.elapsed += dt;
            var time = view.elapsed - view.start;
            if (time < 0f)
            {
                view.card.style.opacity = 0f;
                return;
            }

            // Runs once per card. view.from is the world-space offset from the card's laid-out
            // centre to the chest opening. Lerping from it to zero therefore starts the card on
            // the chest and ends it in its own slot.
            if (!view.started)
            {
                view.started = true;
                GameAudio.Play(view.rarity >= 3 ? "chest_item_epic" : "chest_item_common");
                var cardCenter = view.card.parent.LocalToWorld(view.card.layout.center);
                var sealCenter = chestSprite.LocalToWorld(chestSprite.OpeningCenter);
                view.from = sealCenter - cardCenter;
                if (view.rarity >= 3)
                {
                    // The particle colour is changed only when there is no phone backdrop. The
                    // burst itself always uses the rarity colour.
                    if (phoneChestBackdrop == null) chestFx.color = RarityColors[view.rarity];
                    // Rarity 3 fires 20 particles and rarity 4 fires 40, both at speed 700.
                    chestFx.Burst(view.rarity == 4 ? 40 : 20, 700f, RarityColors[view.rarity]);
                }
                if (view.rarity == 4)
                {
                    // Only rarity 4 triggers the screen flash and the chest shake. The flash fades
                    // again further down while a rarity 4 card is animating.
                    chestFlash.style.opacity = 0.55f;
                    chestShake = 0.35f;
                }
            }

            // t is the normalised card progress, clamped to 0..1. eased is an ease-out cubic: at t
            // = 0.5 it is 1 - 0.125 = 0.875, so most of the travel happens early.
            var t = Mathf.Clamp01(time / CardSeconds);
            var eased = 1f - Mathf.Pow(1f - t, 3f);
            // The item pops out of the chest's opening, overshoots in scale, settles and arcs toward its slot.
            var lift = Mathf.Sin(Mathf.PI * t) * 110f;
            // The lift peaks at 110 at t = 0.5 and returns to 0 at t = 1. Adding Vector2.down
            // lowers y, which raises the card in UI Toolkit's downward y axis.
            var position = Vector2.Lerp(view.from, Vector2.zero, eased) + Vector2.down * lift;
            // Scale grows from 0.2 to 1.12 over IntroSeconds of t, then falls back to 1 over the
            // next 0.3 of t. Mathf.Lerp clamps, so the scale holds at 1 after that.
            var scale = t < IntroSeconds
                ? Mathf.Lerp(0.2f, 1.12f, t / IntroSeconds)
                : Mathf.Lerp(1.12f, 1f, (t - IntroSeconds) / 0.3f);
            view.card.style.translate = new Translate(position.x, position.y);
            view.card.style.scale = new Scale(new Vector3(scale, scale, 1f));
            // The card is fully opaque once t reaches 1/3.
            view.card.style.opacity = Mathf.Clamp01(t * 3f);

            // Coins count up from 0.15 seconds over BurstSeconds. Other rewards jump from 0 to the
            // full amount at the halfway point. For example, 200 coins at progress 0.5 show
            // "+100".
            var displayProgress = view.reward.reward == "coins"
                ? Mathf.Clamp01((time - 0.15f) / BurstSeconds)
                : t > 0.5f ? 1f : 0f;
            view.amount.text = "+" + Mathf.RoundToInt(view.reward.quantity * displayProgress);

            // At 1.6 per second, a flash of 0.55 fades out in about 0.34 seconds.
            if (view.rarity == 4 && chestFlash.resolvedStyle.opacity > 0f)
                chestFlash.style.opacity = Mathf.Max(0f, chestFlash.resolvedStyle.opacity - dt * 1.6f);
            // Coin cards stay at least 0.8 seconds so the count-up can show before the exact
            // amount is written.
            if (time >= Mathf.Max(CardSeconds, view.reward.reward == "coins" ? 0.8f : 0f))
                LandReward(view);
        }

        /// <summary>
        /// Sets a card's final state: the amount is grouped with the N0 format in RiftText.Culture.
        /// Setting translate and scale to StyleKeyword.Null gives control back to the stylesheet.
        /// </summary>
        private void LandReward(RewardView view)
        {
            view.landed = true;
            view.amount.text = "+" + view.reward.quantity.ToString("N0", RiftText.Culture);
            view.card.style.translate = StyleKeyword.Null;
            view.card.style.scale = StyleKeyword.Null;
            view.card.style.opacity = 1f;
        }

        /// <summary>
        /// Lands every card that has not landed yet, and clears the legendary flash so it does not
        /// stay on screen.
        /// </summary>
        private void SkipReveal()
        {
            foreach (var view in rewardViews) if (!view.landed) LandReward(view);
            chestFlash.style.opacity = 0f;
        }

        /// <summary>
        /// A click in Summary closes the chest. Any phase other than Summary or Done is ignored. In
        /// Done, the next chest of the series starts on a fresh snapshot until chestSeriesOpened
        /// reaches chestSeriesTotal. Then the Collect phase starts with its timer at zero and the
        /// collect and skip buttons hidden.
        /// </summary>
        private void CollectChest()
        {
            if (chestPhase == ChestPhase.Summary) { FinishChest(); return; }
            if (chestPhase != ChestPhase.Done) return;
            // Surplus boxes open as a series: pool-decided count, one draw each, rewards replayed.
            if (chestSeriesOpened < chestSeriesTotal)
            {
                account.RefreshSnapshot();
                StartNextChest();
                return;
            }
            chestPhase = ChestPhase.Collect;
            chestTime = 0f;
            chestCollect.AddToClassList("is-hidden");
            chestSkipAll.AddToClassList("is-hidden");
            ShowChestFinish(false);
            account.RefreshSnapshot();
        }

        /// <summary>
        /// If at least one chest in the series has opened, the rewards gathered so far are shown
        /// together with the error instead of closing. Otherwise the chest closes first and the
        /// message is chosen by ChestOpenStatus: 0 or 500 and above, 409, or any other code. Any
        /// other code shows the error text, or a fallback text when error is null.
        /// </summary>
        private void FailChest(string error)
        {
            if (chestSeriesOpened > 0)
            {
                ShowSeriesRewards(error);
                return;
            }
            FinishChest();
            var status = account.ChestOpenStatus;
            if (status == 0 || status >= 500)
            {
                ShowMessage(RiftText.Get("menu.chestopening.lost_title"), RiftText.Get("collection.title"),
                    RiftText.Get("menu.chestopening.lost_text"));
            }
            else if (status == 409)
            {
                ShowMessage(RiftText.Get("menu.chestopening.s54b55071c7"), RiftText.Get("collection.title"),
                    RiftText.Get("menu.chestopening.none_left"));
            }
            else
            {
                ShowMessage(RiftText.Get("menu.chestopening.s54b55071c7"), RiftText.Get("menu.chestopening.sb1fbc5be90"),
                    RiftText.Get("menu.chestopening.sec8385701b", error != null ? RiftText.Error(error) : RiftText.Get("menu.chestopening.sc45d212617")));
            }
        }

        /// <summary>
        /// Resets the chest overlay. It hides the container, turns off the sprite model and drops
        /// the particles, reward views and rewards. The home safe area is enabled again only when
        /// no dialog is open (dialog is ""). The daily chest and the collection are then redrawn
        /// from the refreshed snapshot.
        /// </summary>
        private void FinishChest()
        {
            chestRun++;
            account.RefreshSnapshot();
            chestOpening = false;
            chestContainer.AddToClassList("is-hidden");
            chestSprite.UseModel(false);
            chestFx.Clear();
            rewardViews.Clear();
            chestRewards.Clear();
            this.Find<VisualElement>("homeSafeArea").SetEnabled(dialog == "");
            RefreshDailyChest();
            RefreshCollection();
        }

        /// <summary>
        /// Converts both anchor points into chestFx local space. It blends from the art's centre to
        /// the sprite's opening as open rises, and the weight reaches 1 at open ≈ 0.67. For
        /// example, open 0.4 gives weight 0.6.
        /// </summary>
        private Vector2 ChestCenter()
        {
            var fromArt = chestFx.WorldToLocal(chestArt.parent.LocalToWorld(chestArt.layout.center + chestOffset));
            var fromSprite = chestFx.WorldToLocal(chestSprite.LocalToWorld(chestSprite.OpeningCenter));
            return Vector2.Lerp(fromArt, fromSprite, Mathf.Clamp01(chestSprite.open * 1.5f));
        }

        /// <summary>
        /// Smoothstep on a clamped input. For example, t = 0.25 gives 0.0625 × 2.5 = 0.15625.
        /// </summary>
        private static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Back-out curve with tension 1.9. It maps 0 to 0 and 1 to 1, overshooting in between; for
        /// example, t = 0.7 gives about 1.093.
        /// </summary>
        private static float BackOut(float t)
        {
            const float tension = 1.9f;
            t--;
            return 1f + (tension + 1f) * t * t * t + tension * t * t;
        }

        /// <summary>
        /// Any shake is added on top of chestOffset and defaults to zero.
        /// </summary>
        private void ApplyChestTransform(float scaleX, float scaleY, float rotation, Vector2 shake = default)
        {
            chestArt.style.translate = new Translate(chestOffset.x + shake.x, chestOffset.y + shake.y);
            chestArt.style.scale = new Scale(new Vector3(scaleX, scaleY, 1f));
            chestArt.style.rotate = new Rotate(new Angle(rotation));
        }

        /// <summary>
        /// Builds a new array on each read, so the labels follow the current language. The five
        /// entries are indexed by rarity 0 to 4.
        /// </summary>
        private static string[] RarityLabels => new[] { RiftText.Get("content.ui.common_upper"), RiftText.Get("content.ui.improved_upper"), RiftText.Get("content.ui.rare_upper"), RiftText.Get("content.ui.epic_upper"), RiftText.Get("content.ui.legendary_upper") };

        /// <summary>
        /// Any category not listed, including null, falls back to the resource label.
        /// </summary>
        private static string CategoryName(string category) => category switch
        {
            "avatar" => RiftText.Get("content.ui.avatar"),
            "frame" => RiftText.Get("content.ui.frame"),
            "banner" => RiftText.Get("content.ui.banner"),
            "title" => RiftText.Get("content.ui.title"),
            "emotion" => RiftText.Get("content.ui.emotion"),
            "chests" => RiftText.Get("content.ui.chest"),
            "skin" => RiftText.Get("content.ui.look"),
            "fragments" => RiftText.Get("content.ui.fragments"),
            _ => RiftText.Get("content.ui.resource"),
        };

        private Texture2D EmoteTexture(string id)
        {
            // Returns null for a null or empty id without touching Resources.
            return string.IsNullOrEmpty(id) ? null : Resources.Load<Texture2D>("UI/Profile/Emotions/" + id);
        }

        private void BindCollection()
        {
            Click("navCollection", () => OnlineFeature(RiftText.Get("content.ui.collection"), OpenCollection));
            Click("collectionRecolors", () => SelectCollectionTab("recolors"));
            Click("collectionCosmetics", () => SelectCollectionTab("cosmetics"));
            Click("collectionResources", () => SelectCollectionTab("resources"));
            Click("collectionMusic", () => SelectCollectionTab("music"));
            // The owned filter cycles 0, 1, 2, then back to 0.
            Click("collectionOwnedFilter", () => { collectionFilter = (collectionFilter + 1) % 3; RefreshCollection(); });
            BindCollectionLookFilters();
            this.Find<TextField>("collectionSearch").RegisterValueChangedCallback(_ => RefreshCollection());
            Click("collectionApply", ApplyCollectionItem);
            // The source text appears in a message only when PhoneCollectionSource returns false.
            Click("collectionSource", () => { if (collectionItem != null && !PhoneCollectionSource(collectionItem)) ShowMessage(collectionItem.name, RiftText.Get("content.ui.source"), collectionItem.source); });
            Click("collectionPreview", () => ShowSkinPreview(collectionItem));
            BindSkinPreview();
            Click("collectionExpand", () =>
            {
                if (collectionItem == null) return;
                ShowDialog("collectionArtPanel", collectionItem.name, CategoryName(collectionItem.category));
                FillCollectionArt(this.Find<VisualElement>("collectionLargeArt"), collectionItem);
            });
            Click("collectionEditEmotes", () => ShowEmotes(0));
            Click("chooseEmotes", () => ShowEmotes(0));
            Click("saveEmotes", SaveEmotes);
            Click("clearEmoteSlot", () => { emoteDraft[emoteSlot] = ""; emoteSaveFailed = false; RefreshEmoteDraft(); });
            // The page switches layout classes by width: narrow below PassSideMinPage, compact
            // below 950.
            this.Find<VisualElement>("collectionPage").RegisterCallback<GeometryChangedEvent>(evt =>
            {
                var page = this.Find<VisualElement>("collectionPage");
                page.EnableInClassList("collection-narrow", evt.newRect.width < PassSideMinPage);
                page.EnableInClassList("collection-compact", evt.newRect.width < 950f);
            });
        }

        private void OpenCollection()
        {
            // The tab, filters, selection and search are reset only when the page was closed.
            // Reopening while it is open keeps the current state.
            if (!collectionOpen) { collectionTab = "recolors"; collectionCategory = AllAchievements; collectionSelection = ""; collectionFilter = 0; collectionHeroFilter = ""; collectionLookFilter = 0; this.Find<TextField>("collectionSearch").SetValueWithoutNotify(""); }
            ShowCollection();
        }

        public void ShowCollection()
        {
            // Every other panel is hidden before the collection takes over the root and the
            // navigation highlight.
            CloseDialog(); HideEvent(); HideShop(); HidePass(); HideQuests(); HideAchievements();
            profileOpen = false; collectionOpen = true;
            root.RemoveFromClassList("profile-active"); root.AddToClassList("collection-active");
            this.Find<VisualElement>("profilePage").AddToClassList("is-hidden"); this.Find<VisualElement>("collectionPage").RemoveFromClassList("is-hidden");
            this.Find<VisualElement>("homeArenaStage").AddToClassList("is-hidden"); this.Find<VisualElement>("homeActivityRail").AddToClassList("is-hidden");
            this.Find<Button>("navHome").RemoveFromClassList("is-selected"); this.Find<Button>("navProfile").RemoveFromClassList("is-selected"); this.Find<Button>("navCollection").AddToClassList("is-selected");
            BuildCollectionCategories(); RefreshCollection();
        }

        private void HideCollection()
        {
            GameMusic.StopPreview();
            collectionOpen = false; root.RemoveFromClassList("collection-active"); this.Find<VisualElement>("collectionPage").AddToClassList("is-hidden"); this.Find<Button>("navCollection").RemoveFromClassList("is-selected");
        }

        private void SelectCollectionTab(string tab)
        {
            // A music preview keeps playing only when the music tab is selected.
            if (tab != "music") GameMusic.StopPreview();
            collectionTab = tab; collectionCategory = AllAchievements; collectionSelection = ""; collectionFilter = 0; this.Find<TextField>("collectionSearch").SetValueWithoutNotify("");
            this.Find<ScrollView>("collectionScroll").scrollOffset = Vector2.zero;
            BuildCollectionCategories(); RefreshCollection();
        }

        private void BuildCollectionCategories()
        {
            var categories = this.Find<VisualElement>("collectionCategories"); categories.Clear();
            // "All" always comes first. Cosmetics adds a fixed list of five categories. Resources
            // adds one category per group in the catalog, in order of first appearance. Other tabs
            // show only "All".
            var values = new List<KeyValuePair<string, string>> { new(AllAchievements, RiftText.Get("content.ui.all")) };
            if (collectionTab == "cosmetics") values.AddRange(new[] { new KeyValuePair<string, string>("avatar", RiftText.Get("content.ui.avatars")), new("frame", RiftText.Get("content.ui.frames")), new("title", RiftText.Get("content.ui.titles")), new("banner", RiftText.Get("content.ui.banners")), new("emotion", RiftText.Get("content.ui.emotions")) });
            else if (collectionTab == "resources") values.AddRange(CollectionCatalog.Entries(account.Progress).GroupBy(e => e.category).Select(g => new KeyValuePair<string, string>(g.Key, RiftText.Get("content.collection.category." + g.Key))));
            foreach (var value in values)
            {
                var category = value.Key;
                // The lambda captures the per-iteration local, so each button selects its own
                // category. It also clears the selection and scrolls back to the top.
                var button = new Button(() => { collectionCategory = category; collectionSelection = ""; this.Find<ScrollView>("collectionScroll").scrollOffset = Vector2.zero; RefreshCollection(); }) { name = "collectionCategory_" + category, tooltip = value.Value };
                button.AddToClassList("collection-category");
                if (category != AllAchievements)
                {
                    // Mapped icons are used only on the cosmetics tab. Everywhere else the icon
                    // name is "category-" plus the category.
                    var icon = collectionTab == "cosmetics" ? category == "avatar" ? "profile-painted" : category == "frame" ? "mask" : category == "title" ? "medal" : category == "banner" ? "season" : category == "emotion" ? "emote" : null : null;
                    { var categoryIcon = new RiftIcon { icon = icon ?? "category-" + category }; categoryIcon.AddToClassList("collection-category-icon"); button.Add(categoryIcon); }
                }
                // The label ignores picking so that clicks reach the button.
                var label = new Label(value.Value) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("collection-category-label");
                button.Add(label); categories.Add(button);
            }
        }

        /// <summary>
        /// On the resources tab, only items held as a count or as shards are kept. An item without
        /// a chest quality gets one entry at level 0. Any other item gets one entry per distinct
        /// reward level of its stacks, with level 0 counted as 1, so stacks at 0, 1 and 3 give
        /// levels 1 and 3.
        /// </summary>
        private IEnumerable<CollectionEntry> CollectionEntries()
        {
            // Resources get one entry per reward level they are stacked at.
            if (collectionTab == "resources") return CollectionCatalog.Entries(account.Progress).Where(d => CollectionCatalog.Count(account.Progress, d.id) > 0 || ShardCount(d.id) > 0)
                .SelectMany(d => (ChestLoot.QualityOf(d.id) == null ? new[] { 0 } : CollectionCatalog.Stacks(account.Progress, d.id).Select(s => Math.Max(1, s.rewardLevel)).Distinct().ToArray()), (d, level) => new CollectionEntry { id = d.id, category = d.category, name = level > 0 ? RiftText.Get("content.collection.chest_arena", RiftText.Content("resource." + d.id, "name", d.name), level) : RiftText.Content("resource." + d.id, "name", d.name), description = RiftText.Content("resource." + d.id, "description", d.description), source = RiftText.Content("resource." + d.id, "source", d.source), art = d.art, rarity = d.rarity, resource = d, level = level });
            // The recolors tab has its own entry builder.
            if (collectionTab == "recolors") return SkinEntries();
            // The cosmetics tab joins four sources and drops empty ids. It puts unlocked items
            // first, and the stable sort keeps the catalog order within each group. Emotes load
            // art from the Emotions folder and titles have no art.
            return ProfileCatalog.Cosmetics.Where(c => ProfileCatalog.Visible(c, account.Progress)).Concat(ProfileCatalog.SeasonTitles.Where(t => t.Unlocked(account.Progress))).Concat(ProfileCatalog.EventCosmetics.Where(c => c.Unlocked(account.Progress))).Concat(ProfileCatalog.Emotions.Where(c => ProfileCatalog.Visible(c, account.Progress))).Where(d => d.id != "").OrderByDescending(d => d.Unlocked(account.Progress)).Select(d => new CollectionEntry { id = d.id, category = d.category, name = RiftText.Content("cosmetic." + d.id, "name", d.name), description = CosmeticDescription(d), source = RiftText.Content("cosmetic." + d.id, "requirement", d.requirement), cosmetic = d, rarity = d.rarity, art = d.category == "emotion" ? "UI/Profile/Emotions/" + d.id : d.category == "title" ? "" : "UI/Profile/" + d.id });
        }

        /// <summary>
        /// The catalog description wins. Otherwise a generic text is chosen by category, and any
        /// other category gets the avatar text.
        /// </summary>
        private static string CosmeticDescription(ProfileCosmetic c) =>
            !string.IsNullOrEmpty(c.description) ? RiftText.Content("cosmetic." + c.id, "description", c.description) :
            c.category == "emotion" ? RiftText.Get("content.ui.emote_description") : c.category == "frame" ? RiftText.Get("content.ui.frame_description") : c.category == "banner" ? RiftText.Get("content.ui.banner_description") : c.category == "title" ? RiftText.Get("content.ui.title_description") : RiftText.Get("content.ui.avatar_description");

        /// <summary>
        /// Maps a fragment id to its hero and returns 0 when there is none.
        /// </summary>
        private long ShardCount(string fragment)
        {
            var hero = Shards.OfFragment(fragment);
            return hero == null ? 0 : Shards.Count(account.Progress, hero);
        }

        /// <summary>
        /// Level 0 means the item's total count. Any other level sums the stacks whose level, with
        /// 0 counted as 1, equals the entry's level, the same rule CollectionEntries uses.
        /// </summary>
        private long ResourceCount(CollectionEntry e) => e.level <= 0
            ? CollectionCatalog.Count(account.Progress, e.id)
            : CollectionCatalog.Stacks(account.Progress, e.id).Where(s => Math.Max(1, s.rewardLevel) == e.level).Sum(s => s.quantity);

        /// <summary>
        /// The checks go in order: skin, then cosmetic, then resource count or shards.
        /// </summary>
        private bool CollectionOwned(CollectionEntry e) => e.skin != null ? SkinOwned(e) : e.cosmetic != null ? e.cosmetic.Unlocked(account.Progress) : CollectionCatalog.Count(account.Progress, e.id) > 0 || ShardCount(e.id) > 0;
        /// <summary>
        /// Resources are never equipped. Emotes count as equipped when they are in any emote slot.
        /// Other cosmetics count when their id matches the appearance id for their category.
        /// </summary>
        private bool CollectionEquipped(CollectionEntry e)
        {
            if (e.skin != null) return SkinSelected(e);
            if (e.cosmetic == null) return false;
            return e.category == "emotion" ? ProfileCatalog.EquippedEmotes(account.Progress).Contains(e.id) : AppearanceId(account.Progress.appearance, e.category) == e.id;
        }
    }
}
