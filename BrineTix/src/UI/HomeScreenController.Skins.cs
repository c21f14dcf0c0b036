/*
 * Builds and drives the skin part of the home collection, and also wires the settings window and
 * tutorial controls. SkinEntries merges one free base look per hero with the catalog skins.
 * FillSkinArt and RefreshSkinDetail draw an entry. ApplySkin turns the detail button into a craft,
 * select or deselect request. The skinRequest flag blocks a second request while one is pending
 * and disables the action button. BindSkinPreview must run before ShowSkinPreview, because it
 * creates previewImage. ShowSkinPreview, TickSkinPreview and HideSkinPreview share previewStage
 * and the drag state.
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
        /// Produces one base entry per hero, with baseSkin set and an empty-id HeroSkin, followed
        /// by one entry per catalog skin. Entries are sorted by their hero's position in
        /// Catalog.Heroes, then by rarity. Because OrderBy is stable and base entries have rarity
        /// 0, a hero's base look comes before its skins of rarity 1 or higher. For heroes [a, b],
        /// skins (b, 2) and (a, 1) become base_a, a's skin, base_b, b's skin.
        /// </summary>
        IEnumerable<CollectionEntry> SkinEntries() {
            // Materialised once so FindIndex can be called in the sort key without enumerating the
            // catalog again.
            var heroes = Catalog.Heroes.ToList();
            var baseEntries = heroes.Select(h => new CollectionEntry {
                id = "base_" + h.id, category = "skin",
                name = RiftText.Get("content.skin.base_title", RiftText.Content("hero." + h.id, "name", h.name)),
                description = RiftText.Get("content.ui.base_description"),
                skin = new HeroSkin("", h.id, RiftText.Get("content.ui.base_look"), 0, "", true),
                rarity = 0, baseSkin = true
            });
            var skins = SkinCatalog.Skins.Select(s => new CollectionEntry {
                id = s.id, category = "skin",
                name = RiftText.ContentOr("skin." + s.id, "name", s.name),
                description = RiftText.ContentOr("skin." + s.id, "description", s.description),
                skin = s, rarity = s.rarity
            });
            return baseEntries.Concat(skins)
                .OrderBy(e => {
                    // FindIndex returns -1 for a hero absent from the catalog, and such entries
                    // are pushed to the end with int.MaxValue.
                    int order = heroes.FindIndex(h => h.id == e.skin.heroId);
                    return order < 0 ? int.MaxValue : order;
                })
                .ThenBy(e => e.rarity);
        }

        // Base looks are selected with the reserved empty skin, never by a crafted
        // card.
        static string SkinLookId(CollectionEntry e) { return e.baseSkin ? "" : e.id; }

        /// <summary>
        /// Base looks count as owned without checking progress.
        /// </summary>
        bool SkinOwned(CollectionEntry e) {
            return e.baseSkin || SkinCatalog.Owns(account.Progress, e.id);
        }

        /// <summary>
        /// A base entry is selected when the stored selection for its hero equals the empty look
        /// id.
        /// </summary>
        bool SkinSelected(CollectionEntry e) {
            return SkinCatalog.Selected(account.Progress, e.skin.heroId) == SkinLookId(e);
        }

        string SkinSummary(int owned, int total) {
            return RiftText.Get("content.collection.available", owned, total);
        }

        /// <summary>
        /// Clears the host and its three layout classes first, so a host reused for another entry
        /// never keeps the previous art or layout. Base entries prefer the hero's tavern artwork
        /// and fall back to the portrait; crafted skins prefer card art and fall back to the
        /// portrait. primary is set only when the first choice is usable, so a portrait fallback is
        /// fitted rather than drawn as a cover.
        /// </summary>
        void FillSkinArt(VisualElement host, CollectionEntry entry) {
            host.Clear();
            host.RemoveFromClassList("collection-art-portrait");
            host.RemoveFromClassList("collection-art-banner");
            host.RemoveFromClassList("collection-art-cover");
            UnityEngine.Object primary = null;
            UnityEngine.Object chosen = null;
            if (entry.baseSkin) {
                var hero = BalanceAssetLibrary.Find(entry.skin.heroId);
                var tavern = CardArt.Resolve(hero?.tavernArtwork);
                var portrait = CardArt.Resolve(hero?.portrait);
                primary = IsSkinArt(tavern) ? tavern : null;
                chosen = primary ?? (IsSkinArt(portrait) ? portrait : null);
            } else {
                var skin = BalanceAssetLibrary.FindSkin(entry.id);
                // When the skin asset is not found, content for it is requested, and this call
                // continues with null references that fall through to the fallbacks below.
                if (!skin) SkinContent.Request(entry.id);
                var authored = CardArt.Resolve(skin?.card);
                var portrait = CardArt.Resolve(skin?.portrait);
                primary = IsSkinArt(authored) ? authored : null;
                chosen = primary ?? (IsSkinArt(portrait) ? portrait : null);
            }
            var sprite = chosen as Sprite;
            // Without a sprite, a usable Texture2D is used; otherwise the skinPortrait delegate is
            // asked with the hero id and look id, and a null delegate yields null.
            var texture = sprite != null ? null : (chosen as Texture2D ?? skinPortrait?.Invoke(entry.skin.heroId, SkinLookId(entry)));
            // With no art at all, a generic collection icon fills the cell.
            if (sprite == null && texture == null) {
                var icon = new RiftIcon { icon = "collection" };
                icon.AddToClassList("collection-art-image");
                host.Add(icon);
                return;
            }
            // Authored artwork is already a full-body collectible card. Fill the
            // whole gallery cell instead of fitting that artwork and adding another
            // box around it.
            if (primary != null && host.name != "collectionLargeArt") {
                host.AddToClassList("collection-art-cover");
                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("collection-art-image");
                fill.style.backgroundImage = sprite != null ? new StyleBackground(sprite)
                    : new StyleBackground(texture as Texture2D);
                // Cover scaling anchored at the top keeps the upper part of tall artwork visible
                // when the cell crops it.
                fill.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
                fill.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
                fill.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Top);
                // Receives whichever of sprite or texture was chosen, typed as a Unity object.
                SkinArtFocus.Attach(fill, sprite != null ? (UnityEngine.Object)sprite : texture);
                host.Add(fill);
                return;
            }
            var image = sprite != null
                ? new Image { sprite = sprite, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore }
                : new Image { image = texture, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            image.AddToClassList("collection-art-image");
            host.Add(image);
        }

        // Whether artwork is a live Sprite or Texture2D.
        static bool IsSkinArt(UnityEngine.Object art) {
            // Unity's object truth test is false for destroyed objects, so a destroyed asset is
            // treated as missing art, not just a null one.
            if (art is Texture2D texture) return texture;
            return art is Sprite sprite && sprite;
        }

        /// <summary>
        /// Uses the generic fragments label when the rarity maps to no resource. Otherwise it uses
        /// the localized resource name, falling back to the catalog name, then to the generic label
        /// if the resource is not in the catalog.
        /// </summary>
        static string SkinFragmentName(HeroSkin skin) {
            string resource = SkinCatalog.Fragment(skin.rarity);
            return resource == null
                ? RiftText.Get("content.ui.fragments")
                : RiftText.Content("resource." + resource, "name", CollectionCatalog.Resources.FirstOrDefault(d => d.id == resource)?.name ?? RiftText.Get("content.ui.fragments"));
        }

        /// <summary>
        /// Resets every detail control on each call, because the panel is shared with other
        /// categories. Source and expand are always hidden here, and preview is enabled only when a
        /// skinActor exists. Base looks exit early with a free label and a choose button that is
        /// disabled once selected.
        /// </summary>
        void RefreshSkinDetail(CollectionEntry e) {
            var skin = e.skin;
            bool owned = SkinOwned(e);
            bool selected = SkinSelected(e);
            FillSkinArt(this.Find<VisualElement>("collectionDetailArt"), e);
            this.Find<Label>("collectionDetailType").text = (e.baseSkin ? RiftText.Get("content.ui.base_look") : CategoryName("skin")) + " · " + RiftText.Content("hero." + skin.heroId, "name", Catalog.Hero(skin.heroId)?.name ?? skin.heroId);
            this.Find<Label>("collectionDetailName").text = e.name;
            SetRarity(this.Find<Label>("collectionDetailRarity"), e.rarity);
            this.Find<Label>("collectionDetailDescription").text = e.description;
            var count = this.Find<Label>("collectionDetailCount");
            count.EnableInClassList("is-hidden", false);
            this.Find<Button>("collectionSource").EnableInClassList("is-hidden", true);
            this.Find<Button>("collectionExpand").EnableInClassList("is-hidden", true);
            var preview = this.Find<Button>("collectionPreview");
            preview.EnableInClassList("is-hidden", false);
            preview.SetEnabled(skinActor != null);
            var action = this.Find<Button>("collectionApply");
            action.EnableInClassList("is-hidden", false);
            if (e.baseSkin) {
                count.text = RiftText.Get("content.ui.free");
                action.text = selected ? RiftText.Get("content.ui.selected_neutral") : RiftText.Get("content.ui.choose");
                action.SetEnabled(account.Ready && !account.Busy && !skinRequest && !selected);
                this.Find<Label>("collectionDetailFootnote").text = RiftText.Get("content.ui.look_balance");
                return;
            }
            // Fragment cost, fragments held and coin cost all depend only on the skin's rarity.
            int fragments = SkinCatalog.Cost(skin.rarity);
            long have = CollectionCatalog.Count(account.Progress, SkinCatalog.Fragment(skin.rarity));
            long coins = SkinCatalog.CoinCost(skin.rarity);
            // Zero while the account is not ready yet.
            long wallet = account.Ready ? account.Snapshot.profile.coins : 0;
            // Owned skins show their state, and unowned ones show the price with the coin amount
            // formatted in the current culture.
            count.text = owned ? (selected ? RiftText.Get("content.ui.selected") : RiftText.Get("content.ui.crafted"))
                : PhoneAmounts(RiftText.Get("content.skin.price", fragments, SkinFragmentName(skin), coins.ToString("N0", RiftText.Culture)));
            // Example: cost 30 fragments and 500 coins, holding 12 fragments and 800 coins, gives
            // canFragments false and canCoins true, so crafting is blocked and the footnote
            // reports 18 missing fragments.
            bool canFragments = have >= fragments;
            bool canCoins = wallet >= coins;
            bool canCraft = canFragments && canCoins;
            action.text = !owned ? RiftText.Get("content.skin.craft", fragments) : (selected ? RiftText.Get("content.ui.remove") : RiftText.Get("content.ui.choose"));
            // Owned skins stay actionable to toggle selection; unowned ones only when both costs
            // are covered, and never during a pending request or a busy account.
            action.SetEnabled(account.Ready && !account.Busy && !skinRequest && (owned || canCraft));
            // Skins that cannot be crafted have no card to craft. Hide those
            // controls rather than presenting an unavailable action.
            bool nonCrafted = !owned && !skin.craftable;
            if (nonCrafted) {
                count.EnableInClassList("is-hidden", true);
                action.EnableInClassList("is-hidden", true);
            }
            // The footnote picks the first case that applies: an authored source text for unowned
            // skins, then the balance note for non-craftable ones, then offline text, then which
            // of fragments or coins is short, otherwise the balance note.
            string source = owned ? "" : RiftText.ContentOr("skin." + skin.id, "source", "");
            this.Find<Label>("collectionDetailFootnote").text = source != ""
                ? source
                : (nonCrafted ? RiftText.Get("content.ui.look_balance")
                : (!owned && !account.Ready ? OfflineText()
                : (!owned && !canCraft ? (!canFragments && !canCoins
                    ? RiftText.Get("content.skin.missing_both", fragments - have, (coins - wallet).ToString("N0", RiftText.Culture))
                    : (!canFragments
                        ? RiftText.Get("content.skin.missing_fragments", fragments - have)
                        : RiftText.Get("content.skin.missing_coins", (coins - wallet).ToString("N0", RiftText.Culture))))
                    : RiftText.Get("content.ui.look_balance"))));
        }

        /// <summary>
        /// Adds the preview image at index 0 so it sits beneath the status label and any stage
        /// children from the layout. It also registers drag rotation on the stage.
        /// </summary>
        void BindSkinPreview() {
            var stage = this.Find<VisualElement>("skinPreviewStage");
            previewImage = new Image { name = "skinPreviewImage", scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            previewImage.AddToClassList("skin-preview-image");
            stage.Insert(0, previewImage);
            // A status label shows the loading state over the 3-D render texture.
            previewStatus = new Label { name = "skinPreviewStatus", pickingMode = PickingMode.Ignore };
            previewStatus.AddToClassList("skin-preview-status");
            // Absolute positioning overlays the label on the top-left of the image instead of
            // taking layout space.
            previewStatus.style.position = Position.Absolute;
            previewStatus.style.left = 12; previewStatus.style.top = 10;
            previewStatus.style.paddingLeft = previewStatus.style.paddingRight = 10;
            previewStatus.style.paddingTop = previewStatus.style.paddingBottom = 4;
            previewStatus.style.backgroundColor = new Color(0.05f, .07f, .10f, .72f);
            previewStatus.style.color = new Color(.94f, .90f, .80f);
            previewStatus.style.fontSize = PhoneLayout.FontSize(18);
            previewStatus.style.borderTopLeftRadius = previewStatus.style.borderTopRightRadius = previewStatus.style.borderBottomLeftRadius = previewStatus.style.borderBottomRightRadius = 8;
            previewStatus.style.display = DisplayStyle.None;
            stage.Add(previewStatus);
            // Stores the starting x and captures the pointer so move and up events keep arriving
            // when the finger or cursor leaves the stage.
            stage.RegisterCallback<PointerDownEvent>(evt => {
                previewDrag = true; previewPointer = evt.position.x;
                stage.CapturePointer(evt.pointerId);
            }, TrickleDown.NoTrickleDown);
            // Pointer capture (rather than raw mouse buttons) lets touchscreens drag too.
            stage.RegisterCallback<PointerMoveEvent>(evt => {
                if (!previewDrag || previewStage == null) return;
                // Rotates 0.45 degrees per pixel opposite to the drag: moving 100 px right lowers
                // Yaw by 45. Updating previewPointer makes each event apply only its own delta.
                previewStage.Yaw -= (evt.position.x - previewPointer) * 0.45f;
                previewPointer = evt.position.x;
            }, TrickleDown.NoTrickleDown);
            stage.RegisterCallback<PointerUpEvent>(evt => {
                previewDrag = false;
                if (stage.HasPointerCapture(evt.pointerId)) stage.ReleasePointer(evt.pointerId);
            }, TrickleDown.NoTrickleDown);
            // Losing capture by any route ends the drag, so later moves cannot rotate the model.
            stage.RegisterCallback<PointerCaptureOutEvent>(_ => previewDrag = false, TrickleDown.NoTrickleDown);
            Click("skinPreviewIdle", () => SkinPreviewAttack(false));
            Click("skinPreviewAttack", () => SkinPreviewAttack(true));
        }

        /// <summary>
        /// Does nothing without a skin or a skinActor. If the stage cannot show the model, it hides
        /// the stage and reports an error without opening the dialog, leaving previewStage
        /// unchanged. On success it opens the panel, binds the stage's render texture and starts in
        /// idle pose.
        /// </summary>
        void ShowSkinPreview(CollectionEntry e) {
            if (e?.skin == null || skinActor == null) return;
            var stage = HeroPreviewStage.Get();
            // Base looks preview the neutral model.
            if (!stage.Show(e.skin.heroId, SkinLookId(e), skinActor)) {
                stage.Hide();
                ShowError(RiftText.Get("content.ui.model_missing"));
                return;
            }
            ShowDialog("skinPreviewPanel", e.name, RiftText.Get("content.skin.rotate_hint",
                RiftText.Content("hero." + e.skin.heroId, "name", Catalog.Hero(e.skin.heroId)?.name ?? e.skin.heroId)));
            previewStage = stage;
            previewImage.image = stage.Texture;
            SkinPreviewAttack(false);
        }

        /// <summary>
        /// The buttons are highlighted even when no stage is bound, because of the null-conditional
        /// call.
        /// </summary>
        void SkinPreviewAttack(bool attack) {
            previewStage?.Attack(attack);
            this.Find<Button>("skinPreviewAttack").EnableInClassList("is-selected", attack);
            this.Find<Button>("skinPreviewIdle").EnableInClassList("is-selected", !attack);
        }

        /// <summary>
        /// Tears the preview down once the dialog is no longer the preview panel, however it was
        /// closed. Otherwise it forces a repaint so render-texture updates appear and mirrors the
        /// stage status into the label.
        /// </summary>
        void TickSkinPreview() {
            if (previewStage == null) return;
            if (dialog != "skinPreviewPanel") { HideSkinPreview(); return; }
            previewImage?.MarkDirtyRepaint();
            if (previewStatus != null) {
                string text = PreviewStatusText(previewStage.Status(out float progress), progress);
                previewStatus.style.display = text == "" ? DisplayStyle.None : DisplayStyle.Flex;
                // Assigns text only on change, avoiding a relayout on every call.
                if (previewStatus.text != text) previewStatus.text = text;
            }
        }

        /// <summary>
        /// Turns the 0 to 1 progress into a floored percentage, so 0.427 shows 42. States without a
        /// message return empty text, which hides the label.
        /// </summary>
        static string PreviewStatusText(PreviewState state, float progress) {
            switch (state) {
                case PreviewState.Loading: case PreviewState.Downloading:
                    return RiftText.Get("content.preview.loading", Mathf.FloorToInt(progress * 100));
                case PreviewState.WaitingWifi: return RiftText.Get("content.preview.wifi");
                case PreviewState.Paused: return RiftText.Get("content.preview.paused", Mathf.FloorToInt(progress * 100));
                case PreviewState.Offline: return RiftText.Get("content.preview.offline");
                case PreviewState.Failed: return RiftText.Get("content.preview.failed");
                default: return "";
            }
        }

        /// <summary>
        /// Clears the drag flag as well, so a drag interrupted by closing does not continue on the
        /// next preview.
        /// </summary>
        void HideSkinPreview() {
            previewStage?.Hide();
            previewStage = null;
            previewDrag = false;
        }

        void ApplySkin(CollectionEntry e) { ApplySkin(e, false); }

        /// <summary>
        /// Checks run in order: a pending request or a null skin blocks everything, and reselecting
        /// the active base look is a no-op. Crafting an unowned, non-craftable skin is refused.
        /// Crafting an unowned skin first shows a confirmation whose accept button closes the
        /// dialog and re-enters with confirmed true, so all guards are checked again then.
        /// </summary>
        void ApplySkin(CollectionEntry e, bool confirmed) {
            if (skinRequest || e?.skin == null) return;
            if (e.baseSkin && SkinSelected(e)) return;
            // Skins that cannot be crafted have no action here.
            if (!e.baseSkin && !SkinOwned(e) && !e.skin.craftable) return;
            // Crafting spends fragments and coins, so it asks for confirmation first.
            if (!e.baseSkin && !SkinOwned(e) && !confirmed) {
                int cost = SkinCatalog.Cost(e.skin.rarity);
                long sealedCoins = SkinCatalog.CoinCost(e.skin.rarity);
                ShowMessage(e.name, RiftText.Get("menu.confirm.spend"),
                    RiftText.Get("menu.skin.confirm_craft", e.name, sealedCoins, cost, SkinFragmentName(e.skin)),
                    () => { CloseDialog(); ApplySkin(e, true); },
                    RiftText.Get("content.skin.craft", cost), true);
                return;
            }
            // The flag is set before the detail is redrawn, so the redraw sees the pending
            // request.
            skinRequest = true;
            RefreshCollectionDetail();
            // Every request path ends here: it clears the flag, refreshes the collection and shows
            // any non-null error.
            Action<string> done = error => {
                skinRequest = false;
                RefreshCollection();
                if (error != null) ShowError(error);
            };
            if (e.baseSkin) {
                // Base looks are free: selecting clears any crafted look for this hero.
                account.SelectSkin(e.skin.heroId, "", error => done(error));
            } else if (!SkinOwned(e)) account.CraftSkin(e.id, done);
            else {
                // Selecting an owned skin toggles it: an already selected skin is cleared to the
                // base look, otherwise it becomes the selection.
                bool wasSelected = SkinSelected(e);
                account.SelectSkin(e.skin.heroId, wasSelected ? "" : e.id, error => done(error));
            }
        }

        /// <summary>
        /// Opening settings remembers the focused element only when no dialog is open, then
        /// disables the home area. Closing records the frame and, unless a dialog is still open,
        /// re-enables home and restores that focus once.
        /// </summary>
        void BindSettings() {
            settingsWindow = new SettingsWindow();
            settingsWindow.AddLocalizedTab("account", "settings.account", "account", this.Find<VisualElement>("accountPage"));
            settingsWindow.Opened += () => {
                if (dialog == "") previousFocus = root.focusController?.focusedElement as VisualElement;
                this.Find<VisualElement>("homeSafeArea").SetEnabled(false);
            };
            settingsWindow.Closed += () => {
                settingsClosedFrame = Time.frameCount;
                if (dialog != "") return;
                this.Find<VisualElement>("homeSafeArea").SetEnabled(true);
                previousFocus?.Focus();
                previousFocus = null;
            };
            screen.Add(settingsWindow);
            // Leaving notifies the leave callback if set, clears local lobby state and returns to
            // the account view.
            Click("leaveLobby", () => {
                leaveRoom?.Invoke();
                ClearLobby();
                ShowAccount();
            });
        }

        /// <summary>
        /// Refuses to open over a found match or the update screen. It closes any open dialog,
        /// opens the requested tab or general, and refills the server field without firing change
        /// callbacks.
        /// </summary>
        public void ShowSettings(string tab = null) {
            if (MatchFoundOpen || updateScreen != null) return;
            if (dialog != "") CloseDialog();
            settingsWindow.Open(SettingsPlace.Menu, tab ?? "general");
            this.Find<RiftInput>("serverAddress").SetValueWithoutNotify(account.Endpoint);
            this.Find<Label>("accountError").text = "";
            RefreshAccount();
        }

        /// <summary>
        /// Lobby details and account controls are mutually exclusive on the page.
        /// </summary>
        void RefreshAccountPage() {
            this.Find<VisualElement>("accountLobby").EnableInClassList("is-hidden", !HasLobby);
            this.Find<VisualElement>("accountControls").EnableInClassList("is-hidden", HasLobby);
            this.Find<Label>("accountStatus").text = RiftText.Error(account.Status);
            RefreshDeletion();
            RefreshConsent();
        }

        /// <summary>
        /// Stores the start callback, then binds controls, which stays a no-op until the home tree
        /// and settings window exist.
        /// </summary>
        public void BindTutorial(Action start) {
            tutorialStart = start;
            BindTutorialControls();
        }

        /// <summary>Attaches tutorial controls once the home tree and the settings
        /// window exist; safe to call repeatedly.</summary>
        void BindTutorialControls() {
            if (root == null || settingsWindow == null) return;
            // Removing before adding keeps at most one subscription across repeated calls, and
            // none when no start callback is set.
            settingsWindow.TutorialRequested -= RequestTutorial;
            if (tutorialStart != null) settingsWindow.TutorialRequested += RequestTutorial;
            // userData guards against duplicate clicked handlers.
            var tutorialOption = root.Q<Button>("tutorialOption");
            if (tutorialOption != null && tutorialOption.userData == null) { tutorialOption.userData = "bound"; tutorialOption.clicked += RequestTutorial; }
            tutorialOption?.EnableInClassList("is-hidden", tutorialStart == null);
            // Clicking play stops its pulse; userData marks the button as bound.
            var play = root.Q<Button>("playButton");
            // The play button gets its pulse-stopping click handler only once, because userData is
            // set the first time.
            if (play != null && play.userData == null) { play.userData = "tutorial"; play.RegisterCallback<ClickEvent>(_ => StopPlayPulse(), TrickleDown.TrickleDown); }
        }
    }
}
