/*
 * Builds the home screen's server-event views: the goal track with its thresholds, prizes and
 * progress fill, the two goal status lines, a goal-reward popup, and the event shop cards with
 * their names, art, notes and order readout. RefreshEventGoal rebuilds the track and hands the
 * text to EventGoalLines. TickEventGoalReward opens ShowEventGoalReward at most once per
 * owner-and-event key, then marks the reward seen on a later call, once the message panel has
 * gone. Card clicks write the shared selection fields (eventSelection, eventQuantity,
 * eventExchange) and call RefreshEvent, and EventOrder reads and clamps those same fields. Names
 * that contain the " · " join are re-measured after layout and break at the join when they
 * overflow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms;
using UnityEngine.UIElements;
using MeasureMode = UnityEngine.UIElements.VisualElement.MeasureMode;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        // -------------------------------------------------------------- server event

        private void RefreshEventGoal(RiftEventState e)
        {
            // The track is rebuilt from scratch on every refresh, so clearing it first keeps old
            // bars and marks from piling up.
            var track = Find<VisualElement>("eventGoalTrack");
            track.Clear();
            // A missing goal or threshold list becomes empty. Null and non-positive thresholds are
            // dropped, and the rest are sorted ascending, so the last one holds the largest count;
            // for example counts 50, 0, 10 give [10, 50].
            var thresholds = (e.goal?.thresholds ?? new List<RiftEventThreshold>())
                .Where(t => t != null && t.count > 0)
                .OrderBy(t => t.count)
                .ToList();
            // With no usable thresholds the whole track is hidden instead of drawing an empty bar.
            track.EnableInClassList("is-hidden", thresholds.Count == 0);
            // No goal (or an empty one) keeps the line centred on its own.
            Find<VisualElement>("eventGoalBody").EnableInClassList("event-goal-plain", thresholds.Count == 0);
            // Runs before the early return, so the rule and standing lines still update, and hide,
            // when there is no goal track.
            EventGoalLines(e, thresholds.Count > 0);
            if (thresholds.Count == 0)
            {
                return;
            }
            // Last threshold is the bar's right edge: the diamond rides the end of the
            // track then, instead of stopping a threshold short of it.
            double limit = thresholds[thresholds.Count - 1].count;
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("event-goal-bar");
            var got = new VisualElement { pickingMode = PickingMode.Ignore };
            got.AddToClassList("event-goal-fill");
            // The fill is caught over the largest count, capped at 100%; limit is above zero
            // because of the filter. With caught 30 and a limit of 50 the width is 60%; with
            // caught 80 it stays at 100%.
            got.style.width = Length.Percent(100f * (float)Math.Min(1.0, e.goal.caught / limit));
            bar.Add(got);
            track.Add(bar);
            foreach (var t in thresholds)
            {
                var mark = new VisualElement { pickingMode = PickingMode.Ignore };
                mark.AddToClassList("event-goal-mark");
                mark.EnableInClassList("is-reached", t.reached);
                mark.EnableInClassList("is-final", t.final);
                // Each mark sits at its count's share of the largest count: counts 10 and 50 place
                // marks at 20% and 100%.
                mark.style.left = Length.Percent(100f * (float)(t.count / limit));
                // The milestone's prize(s) ride above its own diamond.
                var rewardRow = new VisualElement { pickingMode = PickingMode.Ignore };
                rewardRow.AddToClassList("event-goal-rewards");
                // A threshold without an item list still gets its empty prize row, diamond and
                // count.
                foreach (var reward in t.items ?? new List<RiftEventReward>())
                {
                    var slot = new VisualElement { pickingMode = PickingMode.Ignore };
                    slot.AddToClassList("event-goal-reward");
                    var texture = EventRewardTexture(reward);
                    if (texture != null)
                    {
                        var art = new Image { image = texture, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                        art.AddToClassList("event-goal-reward-art");
                        slot.Add(art);
                    }
                    else
                    {
                        // Items with no loadable texture fall back to a painted gift icon, so
                        // every prize keeps a slot.
                        var placeholder = new RiftIcon { icon = "gift-painted" };
                        placeholder.AddToClassList("event-goal-reward-art");
                        slot.Add(placeholder);
                    }
                    // A count is only drawn for stacks above one; single items show art alone.
                    if (reward.amount > 1)
                    {
                        var count = new Label("×" + Number(reward.amount)) { pickingMode = PickingMode.Ignore };
                        count.AddToClassList("event-goal-reward-count");
                        slot.Add(count);
                    }
                    rewardRow.Add(slot);
                }
                // A reached threshold gets a check badge after its prize slots, in the same row
                // above the diamond.
                if (t.reached)
                {
                    var badge = new VisualElement { pickingMode = PickingMode.Ignore };
                    badge.AddToClassList("event-goal-check");
                    var check = new RiftIcon { icon = "check" };
                    check.AddToClassList("event-goal-check-icon");
                    badge.Add(check);
                    rewardRow.Add(badge);
                }
                // Children go in as prize row, diamond, then count label, and that order sets how
                // they stack inside the mark.
                mark.Add(rewardRow);
                var diamond = new VisualElement { pickingMode = PickingMode.Ignore };
                diamond.AddToClassList("event-goal-diamond");
                mark.Add(diamond);
                var label = new Label(Number(t.count)) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("event-goal-count");
                mark.Add(label);
                track.Add(mark);
            }
        }

        /// <summary>The goal band: the rule line, and the player's own standing
        /// (in, needs more, got the reward, or missed it).</summary>
        private void EventGoalLines(RiftEventState e, bool thresholds)
        {
            // Both labels are always written at the end, so stale text from an earlier event state
            // never survives a refresh.
            var rule = Find<Label>("eventGoalRule");
            var mine = Find<Label>("eventGoalMine");
            var goal = e.goal;
            // An empty string doubles as "hide this label" through the class toggles at the end.
            string ruleText = "";
            string mineText = "";
            // Without thresholds or a goal object, both lines stay empty and hidden.
            if (thresholds && goal != null)
            {
                // The missed line is built once here because both the settled and the pending
                // branches can fall back to it.
                string missed = RiftText.Get("menu.event.goal_reward_missed", goal.minKills, Number(goal.kills));
                if (goal.settled)
                {
                    // A missing result counts as index 0, which gives the "no result" rule line
                    // and leaves the standing line empty.
                    int index = goal.result?.index ?? 0;
                    // Name the result or say there is none.
                    ruleText = index > 0
                        ? RiftText.Get("menu.event.goal_result", index)
                        : RiftText.Get("menu.event.goal_result_none");
                    if (index > 0)
                    {
                        // The checks run in order: a granted reward wins, then eligibility, then
                        // the missed line with the minimum and the player's kills.
                        mineText = goal.reward != null && goal.reward.granted ? RiftText.Get("menu.event.goal_reward_got")
                            : goal.eligible ? RiftText.Get("menu.event.goal_in")
                            : missed;
                    }
                }
                else if (e.status == "active")
                {
                    ruleText = RiftText.Get("menu.event.goal_rule");
                    // killsLeft is floored at 1, so a player who is not yet eligible never reads
                    // "needs 0"; a killsLeft of 0 shows as 1.
                    mineText = goal.eligible ? RiftText.Get("menu.event.goal_in")
                        : RiftText.Get("menu.event.goal_need", Number(Math.Max(1L, goal.killsLeft)));
                }
                else
                {
                    // Unsettled and not active: the goal is waiting on its result, and the player
                    // is either in or has missed it.
                    ruleText = RiftText.Get("menu.event.goal_pending");
                    mineText = goal.eligible ? RiftText.Get("menu.event.goal_in") : missed;
                }
            }
            rule.text = ruleText;
            rule.EnableInClassList("is-hidden", ruleText == "");
            mine.text = mineText;
            mine.EnableInClassList("is-hidden", mineText == "");
        }

        /// <summary>
        /// The goal popup: shown once per account and event, deferred while anything
        /// is covering the screen.
        /// </summary>
        private void TickEventGoalReward()
        {
            // Nothing runs until the account data, the UI root and this component are all ready.
            if (account == null || root == null || !isActiveAndEnabled || !account.Ready) return;
            // While the popup is up, each call only checks whether the message panel is still the
            // open dialog.
            if (eventGoalRewardOpen)
            {
                // Once the window is gone, mark the reward as seen.
                if (dialog != "messagePanel")
                {
                    eventGoalRewardOpen = false;
                    // The reward is marked seen only after the window closes, not when it opens.
                    account.MarkEventGoalSeen(null);
                }
                return;
            }
            // Nothing to show unless the account reports an unseen goal reward.
            if (!account.EventGoalRewardUnseen) return;
            var e = account.Event;
            // ProgressOwner keeps one event id from firing twice across a real
            // log-off/on.
            string key = account.ProgressOwner + ":" + e.id;
            // eventGoalRewardShown holds the last key shown, so the same owner and event never
            // reopen the popup in this session.
            if (key == eventGoalRewardShown) return;
            // The popup waits while any dialog, chest opening, match-found screen, update screen
            // or lobby is present, and retries on a later call.
            if (dialog != "" || chestOpening || MatchFoundOpen || updateScreen != null ||
                HasLobby) return;
            // Every other view blocks this one.
            if (profileOpen || collectionOpen || shopOpen || passOpen || questsOpen ||
                achievementsOpen) return;
            // The key is stored before showing, so an early return or a close can't make the same
            // reward pop up twice.
            eventGoalRewardShown = key;
            ShowEventGoalReward(e);
        }

        private void ShowEventGoalReward(RiftEventState e)
        {
            // Reads e.goal.reward without a null check, so it expects callers to come through
            // TickEventGoalReward with a reward present.
            var goal = e.goal.reward;
            var items = (goal.items ?? new List<RiftEventReward>()).Where(i => i != null).ToList();
            // Chests are named by their localized quality and other items by their raw id. Stacks
            // above one add a non-breaking space and "×N", and entries are joined with commas, for
            // example "<chest name>, <id> ×3".
            string rewards = string.Join(", ", items.Select(i =>
                (i.type == "chest" ? LocalizedChest(ChestLoot.QualityOf(i.id)) : i.id)
                + (i.amount > 1 ? "\u00A0×" + Number(i.amount) : "")));
            // The arena line is appended on a new line only when the reward names an arena above
            // zero.
            string body = RiftText.Get("menu.event.goal_window_text", rewards)
                + (goal.arena > 0 ? "\n" + RiftText.Get("menu.event.goal_window_arena", goal.arena) : "");
            ShowMessage(RiftText.Get("menu.event.goal_window_title"),
                RiftText.Get("menu.event.goal_window_subtitle", goal.index),
                body, CloseDialog, RiftText.Get("menu.event.goal_window_ok"), false);
            // Only the first item gets hero art. With no items, or no texture for it, the message
            // art area is left untouched.
            var first = items.FirstOrDefault();
            var art = EventRewardTexture(first);
            if (art != null)
            {
                var hero = Find<VisualElement>("messageArt");
                hero.Clear();
                hero.RemoveFromClassList("is-hidden");
                var image = new Image { image = art, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                image.AddToClassList("collection-art-image");
                hero.Add(image);
                // The stack count overlays the hero image only for amounts above one.
                if (first.amount > 1)
                {
                    var count = new Label("×" + Number(first.amount)) { name = "eventRewardCount", pickingMode = PickingMode.Ignore };
                    count.AddToClassList("event-reward-count");
                    hero.Add(count);
                }
            }
            // Setting this flag switches TickEventGoalReward into its wait-for-close mode.
            eventGoalRewardOpen = true;
            // The phone layout hook gets the first item, which is null when the reward lists no
            // items.
            PhoneEventGoalRewardShown(first);
        }

        /// <summary>The texture a season item is shown with, or null when
        /// there is no art to show.</summary>
        private static Texture2D EventRewardTexture(RiftEventReward item)
        {
            // A null item has no art, and callers fall back to a placeholder.
            if (item == null) return null;
            if (item.type == "chest")
            {
                // A chest id with no known quality finds no other matching type below and ends as
                // null.
                var quality = ChestLoot.QualityOf(item.id);
                if (quality != null) return Resources.Load<Texture2D>("UI/Home/chest-" + quality);
            }
            if (item.type == "rift_coins") return Resources.Load<Texture2D>("UI/Home/rift-coin");
            if (item.type == "coins") return RewardTexture("coins");
            // Shards only load art when the id is a recognised shard; any other shard id returns
            // null.
            if (item.type == "shards" && Shards.Is(item.id)) return RewardTexture(item.id);
            // Profile cosmetics load straight from their id under the profile art folder, and
            // emotions from its Emotions subfolder.
            if (item.type == "avatar" || item.type == "frame" || item.type == "banner")
                return Resources.Load<Texture2D>("UI/Profile/" + item.id);
            if (item.type == "emotion") return Resources.Load<Texture2D>("UI/Profile/Emotions/" + item.id);
            return null;
        }

        /// <summary>Event items are titled by what they are, not by a synthetic
        /// category id.</summary>
        private static string EventOfferName(RiftEventOffer offer)
        {
            // The checks run in order, so a chest or coin exchange is named before the cosmetic
            // and shard checks are ever consulted.
            if (offer.category == "chest") return LocalizedChest(ChestLoot.QualityOf(offer.reward));
            if (offer.category == "coins") return RiftText.Get("menu.event.exchange");
            if (AccountClient.EventCosmetic(offer)) return CosmeticName(offer.category, offer.id);
            // Emotions use the localized content name, falling back to the offer name and then to
            // the id when the name is empty.
            if (offer.category == "emotion") return RiftText.Content("cosmetic." + offer.id,
                    "name", string.IsNullOrEmpty(offer.name) ? offer.id : offer.name);
            // Shard stacks above one use the plural name plus " ×N"; an amount of 3 appends " ×3".
            if (Shards.Is(offer.reward))
                return RewardName(offer.reward, offer.amount > 1)
                    + (offer.amount > 1 ? " ×" + offer.amount : "");
            // Any other offer uses its server name, or its id when no name was given.
            if (!string.IsNullOrEmpty(offer.name)) return offer.name;
            return offer.id;
        }

        private static string EventOfferType(RiftEventOffer offer)
        {
            // Categories not listed here give an empty type string.
            switch (offer.category)
            {
                case "avatar": return RiftText.Get("profile.avatar");
                case "title": return RiftText.Get("content.ui.title");
                case "frame": return RiftText.Get("content.ui.frame");
                case "banner": return RiftText.Get("content.ui.banner");
                case "emotion": return RiftText.Get("term.emote");
                case "chest": return RiftText.Get("term.chest");
                case "coins": return RiftText.Get("menu.event.type_exchange");
            }
            return "";
        }

        /// <summary>The panel's one sentence about the selected item: the catalog
        /// flavour for catalogued cosmetics, a short line for the generated items.</summary>
        private string EventOfferDescription(RiftEventOffer offer)
        {
            // Chests and exchanges get generated lines filled with the offer's arena, or its price
            // and rate.
            if (offer.category == "chest")
                return RiftText.Get("menu.event.chest_description", offer.arena);
            if (offer.category == "coins")
                return RiftText.Get("menu.event.exchange_description", offer.price, offer.rate);
            if (offer.category == "emotion")
                return RiftText.Get("menu.event.emotion_description");
            // Only event cosmetics are looked up in the profile catalog. A missing entry, or any
            // other category, gives an empty description.
            var catalog = AccountClient.EventCosmetic(offer)
                ? ProfileCatalog.Cosmetic(offer.category, offer.id) : null;
            return catalog != null ? CosmeticDescription(catalog) : "";
        }

        /// <summary>Catalogued items show their collection art; generated items
        /// show what they are.</summary>
        private void FillEventArt(VisualElement host, RiftEventOffer offer)
        {
            // The host can be reused for another offer, so its children and shape classes are
            // dropped before drawing.
            host.Clear();
            host.RemoveFromClassList("collection-art-portrait");
            host.RemoveFromClassList("collection-art-banner");
            // A null offer stands for the coming-soon card: its own art with a lock badge on top.
            if (offer == null)
            {
                var soon = new Image
                {
                    image = Resources.Load<Texture2D>("UI/Home/event-fang-skin-soon"),
                    scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore,
                };
                soon.AddToClassList("event-art-soon");
                host.Add(soon);
                var badge = new RiftIcon { icon = "lock-painted" };
                badge.AddToClassList("event-art-lock");
                host.Add(badge);
            }
            else if (offer.category == "title")
            {
                // A dyed ribbon with the name on it.
                var ribbon = new VisualElement { pickingMode = PickingMode.Ignore };
                ribbon.AddToClassList("event-ribbon");
                var ribbonName = new Label(EventOfferName(offer)) { pickingMode = PickingMode.Ignore };
                ribbonName.AddToClassList("event-ribbon-text");
                // The larger type stays for the short titles, only the long names shed
                // a step of it.
                ribbonName.EnableInClassList("event-ribbon-text-long", TextEm(ribbonName.text) > 11f);
                ribbon.Add(ribbonName);
                host.Add(ribbon);
                // Registered after the label is in the ribbon, so the break check can measure
                // against the ribbon's width.
                EventDotBreak(ribbonName);
            }
            else if (offer.category == "coins")
            {
                // The exchange art is event coin, arrow, then the regular coin glyph: what is
                // paid, then what is received.
                var swap = new VisualElement { pickingMode = PickingMode.Ignore };
                swap.AddToClassList("event-art-exchange");
                var purchased = new VisualElement { pickingMode = PickingMode.Ignore };
                purchased.AddToClassList("event-coin");
                purchased.AddToClassList("event-art-exchange-coin");
                swap.Add(purchased);
                var arrow = new RiftIcon { icon = "arrow" };
                arrow.AddToClassList("event-art-exchange-arrow");
                swap.Add(arrow);
                var earned = new MenuGlyph { symbol = MenuSymbol.Coin };
                earned.AddToClassList("event-art-exchange-coin");
                swap.Add(earned);
                host.Add(swap);
            }
            else if (offer.category == "chest")
            {
                // Chests use their reward id as the entry id and pick art by the chest's quality.
                FillCollectionArt(host, new CollectionEntry
                {
                    id = offer.reward, category = "chests",
                    art = "UI/Home/chest-" + ChestLoot.QualityOf(offer.reward), rarity = offer.rarity,
                });
            }
            else if (offer.category == "emotion")
            {
                FillCollectionArt(host, new CollectionEntry
                {
                    id = offer.id, category = offer.category,
                    art = "UI/Profile/Emotions/" + offer.id, rarity = offer.rarity,
                });
            }
            else if (Shards.Is(offer.reward))
            {
                var shard = new Image
                {
                    image = RewardTexture(offer.reward), scaleMode = ScaleMode.ScaleToFit,
                    pickingMode = PickingMode.Ignore,
                };
                shard.AddToClassList("collection-art-image");
                host.Add(shard);
            }
            else
            {
                // Any other category is treated as a profile cosmetic with art named after its id.
                FillCollectionArt(host, new CollectionEntry
                {
                    id = offer.id, category = offer.category,
                    art = "UI/Profile/" + offer.id, rarity = offer.rarity,
                });
            }
        }

        private static string EventOfferNote(RiftEventOffer offer)
        {
            // Unlimited offers say so first, even if the item is also ownable.
            if (offer.unlimited) return RiftText.Get("menu.event.unlimited");
            // An ownable item is one copy: unowned labels its type, owned echoes the
            // shop's own "In your collection".
            if (AccountClient.EventOwnable(offer))
                return offer.owned ? RiftText.Get("shop.in_collection") : EventOfferType(offer);
            // Limited offers that can't be owned show how many are left.
            return RiftText.Get("menu.event.left", offer.left);
        }

        private VisualElement EventCard(RiftEventState e, RiftEventOffer offer)
        {
            // The button name carries the offer id, so each card has its own element name.
            var card = new Button { name = "eventItem_" + offer.id };
            card.AddToClassList("event-item");
            card.AddToClassList("event-item-" + offer.category);
            // The click handler captures this offer and compares its id with the shared selection
            // when clicked.
            card.clicked += () =>
            {
                // A different item resets the quantity and the exchange amount.
                if (eventSelection != offer.id)
                {
                    eventSelection = offer.id;
                    eventQuantity = 1;
                    // An eventExchange of -1 makes EventOrder use the whole rift-coin balance for
                    // the new item.
                    eventExchange = -1;
                }
                RefreshEvent();
            };
            bool owned = AccountClient.EventOwnable(offer) && offer.owned;
            // Sold out only applies to limited offers the player does not already own, so an owned
            // item reads as owned, not sold out.
            bool soldOut = !offer.unlimited && !owned && offer.left <= 0;
            card.EnableInClassList("is-selected", offer.id == eventSelection);
            card.EnableInClassList("is-owned", owned);
            card.EnableInClassList("is-sold-out", soldOut);
            var art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.AddToClassList("event-item-art");
            FillEventArt(art, offer);
            card.Add(art);
            // A title's name already sits on its ribbon art, so the card label stays empty.
            var name = new Label(offer.category == "title" ? "" : EventOfferName(offer)) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("event-item-name");
            // LongCardName decides from the text alone whether the card label uses its long-name
            // class.
            name.EnableInClassList("event-item-name-long", LongCardName(name.text));
            card.Add(name);
            // The card name breaks at its " · " joins only if it overflows after layout.
            EventDotBreak(name);
            var cost = new VisualElement { pickingMode = PickingMode.Ignore };
            cost.AddToClassList("event-item-price");
            var coin = new VisualElement { pickingMode = PickingMode.Ignore };
            coin.AddToClassList("event-coin");
            coin.AddToClassList("event-item-coin");
            cost.Add(coin);
            // The exchange card shows both the price and the payout.
            var price = new Label(offer.category == "coins"
                ? Number(offer.price) + " → " + Number(offer.rate)
                : Number(offer.price)) { pickingMode = PickingMode.Ignore };
            price.AddToClassList("event-item-price-value");
            cost.Add(price);
            card.Add(cost);
            var note = new Label(EventOfferNote(offer)) { pickingMode = PickingMode.Ignore };
            note.AddToClassList("event-item-note");
            card.Add(note);
            if (owned)
            {
                // Already in the collection: the check mark the collection uses.
                var badge = new Label("✓") { pickingMode = PickingMode.Ignore };
                badge.AddToClassList("collection-selected");
                badge.AddToClassList("event-item-owned");
                card.Add(badge);
            }
            return card;
        }

        // -------------------------------------------------------------- text fit

        // A " · " joins the parts of a name; the detail name and the card's name label
        // break there - and only there - when the text cannot sit on one line.
        // No break point leaves a name untouched, and a text that already fits keeps
        // its spacing.
        private static string[] EventDotParts(string text)
        {
            // Null or empty text gives a one-element array holding an empty string, so callers
            // always get at least one part.
            return string.IsNullOrEmpty(text) ? new[] { text ?? "" } : EventDot.Split(text);
        }

        private void EventDetailName(string whole)
        {
            var label = Find<Label>("eventDetailName");
            // The unbroken name is kept in a field so every later check measures the full name,
            // not the label text it may have already broken.
            eventDetailWhole = whole;
            label.text = whole;
            // On the phone layout the detail name is set once and never re-broken.
            if (PhoneLayout.Active) return;
            // Names without a join are never re-checked.
            if (string.IsNullOrEmpty(whole) || !EventDot.IsMatch(whole)) return;
            // A re-layout pass can settle after the first: re-check once more shortly so
            // a late-arriving width still gets its break.
            label.schedule.Execute(() => ApplyDotBreak(label));
            label.schedule.Execute(() => ApplyDotBreak(label)).ExecuteLater(150);
        }

        /// <summary>One check of the detail name against its width: the " · " joins become line
        /// breaks while the whole name does not fit on one line.</summary>
        private void ApplyDotBreak(Label label)
        {
            // Reads the shared field when it runs, so a delayed check measures whatever detail
            // name was set most recently.
            string whole = eventDetailWhole;
            var parent = label.parent;
            if (label.panel == null || parent == null || string.IsNullOrEmpty(whole)) return;
            // Available width is the parent's content width minus the label's own side margins.
            float width = parent.contentRect.width - label.resolvedStyle.marginLeft - label.resolvedStyle.marginRight;
            float oneLine = label.MeasureTextSize(whole, 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).x;
            // Until layout settles (NaN, or under 10 px) the text stays as it is.
            if (float.IsNaN(width) || width < 10f || float.IsNaN(oneLine) || oneLine < 1f) return;
            // Half a pixel of slack keeps a name that barely fits on one line. At a width of 200,
            // a name measuring 200.4 stays whole and one measuring 201 breaks at every join.
            string next = oneLine <= width + 0.5f ? whole : EventDot.Replace(whole, "\n");
            // The text is only assigned when it changes.
            if (label.text != next) label.text = next;
        }

        /// <summary>Any name that carries the " · " join wraps at that join when the
        /// text does not fit on one line.</summary>
        private static void EventDotBreak(Label label, bool phoneToo = false)
        {
            // Phone layouts skip the break unless the caller passes phoneToo.
            if (PhoneLayout.Active && !phoneToo) return;
            if (label == null || string.IsNullOrEmpty(label.text) || !EventDot.IsMatch(label.text)) return;
            // The name is captured once here, so later checks measure the original text even after
            // the label shows line breaks.
            string whole = label.text;
            bool pending = false;
            // GeometryChanged fires on every layout pass: the flag keeps one check per
            // batch, and the measurement is guarded against degenerate widths. The
            // width is re-read on a schedule rather than trusted from the same pass.
            label.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // pending drops further geometry events until the scheduled check has run.
                if (pending) return;
                pending = true;
                label.schedule.Execute(() =>
                {
                    // Cleared first, so geometry changes during or after this check can schedule a
                    // new one.
                    pending = false;
                    var parent = label.parent;
                    if (label.panel == null || parent == null) return;
                    float width = parent.contentRect.width - label.resolvedStyle.marginLeft - label.resolvedStyle.marginRight;
                    if (float.IsNaN(width) || width < 10f) return;
                    float oneLine = label.MeasureTextSize(whole, 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).x;
                    if (float.IsNaN(oneLine) || oneLine < 1f) return;
                    string next = oneLine <= width + 0.5f ? whole : EventDot.Replace(whole, "\n");
                    if (label.text != next) label.text = next;
                });
            });
        }

        private VisualElement EventSoonCard()
        {
            var card = new Button { name = "eventItem_soon" };
            card.AddToClassList("event-item");
            card.AddToClassList("event-item-soon");
            card.clicked += () =>
            {
                // Selecting the soon card does not reset the quantity or exchange amount the way a
                // real card does.
                eventSelection = EventSoonId;
                RefreshEvent();
            };
            card.EnableInClassList("is-selected", eventSelection == EventSoonId);
            var art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.AddToClassList("event-item-art");
            // Passing null draws the coming-soon art with its lock.
            FillEventArt(art, null);
            card.Add(art);
            var name = new Label(RiftText.Get("menu.event.fang_skin")) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("event-item-name");
            card.Add(name);
            var soon = new Label(RiftText.Get("common.soon")) { pickingMode = PickingMode.Ignore };
            soon.AddToClassList("event-item-note");
            soon.AddToClassList("event-item-note-soon");
            card.Add(soon);
            return card;
        }

        /// <summary>The detail panel's order readout. The server recomputes this at
        /// claim: the clamp here only keeps the readout within reach.</summary>
        private void EventOrder(RiftEventState e, RiftEventOffer offer, out int quantity, out long total, out int max)
        {
            // Price is floored at 1, so the divisions below never divide by zero.
            long price = Math.Max(1, offer.price);
            if (offer.category == "coins")
            {
                // An exchange amount of -1 means the whole balance. With 250 coins and a price of
                // 100, max and quantity are both 2 and total is 200; an amount of 150 gives
                // quantity 1 and total 100.
                long amount = eventExchange < 0 ? e.riftCoins : eventExchange;
                // Both counts are capped at int.MaxValue before the narrowing cast.
                max = (int)Math.Min(int.MaxValue, e.riftCoins / price);
                quantity = (int)Math.Min(int.MaxValue, amount / price);
                total = quantity * price;
                return;
            }
            // Ownable items are fixed at one copy at the full price.
            if (AccountClient.EventOwnable(offer))
            {
                // One per account: a second copy is a server rejection.
                max = 1;
                quantity = 1;
                total = price;
                return;
            }
            // Max is the smaller of what is left and what the balance buys, but never below 1.
            // With 5 left, 250 coins and a price of 100, max is 2.
            max = (int)Math.Max(1, Math.Min(offer.left, e.riftCoins / price));
            // The clamp is written back to the shared field, so a stored 4 becomes 2 and stays 2
            // for the next refresh.
            eventQuantity = Mathf.Clamp(eventQuantity, 1, max);
            quantity = eventQuantity;
            total = price * quantity;
        }

        private void RefreshEventDetail()
        {
            // Fills the shared detail panel first, then lets the phone layout react to it.
            FillEventDetail();
            PhoneEventDetailRefreshed();
        }
    }
}
