/*
 * Restyles collection cards, the collection detail view, music shop buttons and some dialogs for
 * the phone layout. Most instance methods return early unless collectionTabsScroll is set, while
 * BindPhoneDialogs and PhoneCompactDialogShown check PhoneLayout.Active instead. Size-dependent
 * work runs in GeometryChangedEvent callbacks, because resolved widths and heights exist only
 * after layout. PhoneCollectionDetail sets the state chip and then calls PhoneCollectionFitStage,
 * which splits the detail height between the stage and the visible action buttons. PhoneMusicBuy
 * and PhoneMusicSlot each build a plate and pass it to PhoneMusicPlateFit, which shrinks the label
 * font until it fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
	public sealed partial class HomeScreenController : MonoBehaviour
	{
		private void PhoneCollectionCard(VisualElement card, Button button, CollectionEntry entry)
		{
			if (collectionTabsScroll == null)
			{
				return;
			}
			bool isSkin = entry.skin != null;
			button.AddToClassList(isSkin ? "phone-card-skin" : "phone-card-item");
			// Exactly one of phone-rarity-0 to phone-rarity-4 ends up enabled when rarity is zero
			// or more, and values above 4 clamp to 4 (rarity 7 enables phone-rarity-4). A negative
			// rarity clears all five classes.
			for (int i = 0; i < 5; i++)
			{
				button.EnableInClassList("phone-rarity-" + i, entry.rarity >= 0 && Mathf.Clamp(entry.rarity, 0, 4) == i);
			}
			VisualElement inset = button.Q(null, "collection-card-inset");
			PhoneCardFrame phoneCardFrame = new PhoneCardFrame
			{
				strip = isSkin
			};
			// The frame goes directly after the inset in child order, or at the end when the card
			// has no inset.
			if (inset != null)
			{
				button.Insert(button.IndexOf(inset) + 1, phoneCardFrame);
			}
			else
			{
				button.Add(phoneCardFrame);
			}
			Label selected = card.Q<Label>("itemSelected");
			// The check is needed so that styling the same card again does not add a second mark.
			if (selected != null && selected.Q<PassDoneMark>() == null)
			{
				PassDoneMark passDoneMark = new PassDoneMark
				{
					gold = true
				};
				passDoneMark.AddToClassList("phone-card-check");
				selected.Add(passDoneMark);
			}
			Label nameLabel = card.Q<Label>("itemName");
			nameLabel.text = PhoneCollectionCardName(entry);
			nameLabel.RemoveFromClassList("collection-card-name-long");
			// The name is fitted on every geometry change: skins use the two-line fit with fixed
			// sizes, and other entries use the item-name fit, which also takes the button.
			if (isSkin)
			{
				nameLabel.RegisterCallback<GeometryChangedEvent>(_ =>
				{
					PhoneFitTwoLines(nameLabel, 19f, 15f, 17f, 15f);
				});
			}
			else
			{
				nameLabel.RegisterCallback<GeometryChangedEvent>(_ =>
				{
					PhoneCollectionItemName(nameLabel, button);
				});
			}
			VisualElement footer = card.Q(null, "collection-card-footer");
			if (!isSkin && footer != null)
			{
				footer.RegisterCallback<GeometryChangedEvent>(_ =>
				{
					PhoneCollectionFooterFit(footer);
				});
			}
			Label typeLabel = card.Q<Label>("itemType");
			// Only non-skin entries get a subtitle, and cosmetics get one only in the
			// AllAchievements category. In every other case the text is empty and the label is
			// hidden.
			string text = ((!isSkin && (entry.cosmetic == null || collectionCategory == AllAchievements)) ? PhoneCollectionSub(entry, card: true) : "");
			typeLabel.text = text;
			typeLabel.EnableInClassList("is-hidden", text == "");
			// Moves the type label to directly after the name label. This assumes both labels
			// share the name label's parent.
			VisualElement parent = nameLabel.parent;
			parent.Remove(typeLabel);
			parent.Insert(parent.IndexOf(nameLabel) + 1, typeLabel);
			RiftIcon lockIcon = card.Q<RiftIcon>("itemLock");
			if (lockIcon != null)
			{
				lockIcon.icon = "lock-painted";
			}
		}

		/// <summary>
		/// A base skin is titled with its hero's localized name, falling back to the catalog name
		/// and then to the raw heroId.
		/// </summary>
		private string PhoneCollectionCardName(CollectionEntry e)
		{
			if (e.baseSkin && e.skin != null)
			{
				return RiftText.Content("hero." + e.skin.heroId, "name", Catalog.Hero(e.skin.heroId)?.name ?? e.skin.heroId);
			}
			return PhoneCollectionName(e);
		}

		/// <summary>
		/// Only resources with a level above zero use the localized resource name. Level 0 and
		/// non-resources keep the entry's own name.
		/// </summary>
		private static string PhoneCollectionName(CollectionEntry e)
		{
			if (e.resource == null || e.level <= 0)
			{
				return e.name;
			}
			return RiftText.Content("resource." + e.id, "name", e.resource.name);
		}

		/// <summary>
		/// The first match wins: skin, then levelled resource, then shard fragment (cards only),
		/// then category. A base skin returns empty here because PhoneCollectionCardName already
		/// shows the hero name as its title.
		/// </summary>
		private string PhoneCollectionSub(CollectionEntry e, bool card)
		{
			if (e.skin != null)
			{
				if (!e.baseSkin)
				{
					return RiftText.Content("hero." + e.skin.heroId, "name", Catalog.Hero(e.skin.heroId)?.name ?? e.skin.heroId);
				}
				return "";
			}
			if (e.resource != null && e.level > 0)
			{
				return RiftText.Get("common.arena.number", e.level);
			}
			if (card && Shards.OfFragment(e.id) != null)
			{
				// Shard progress is shown against a fixed total of 10.
				return RiftText.Get("menu.shards.progress", ShardCount(e.id), 10);
			}
			return CategoryName(e.category);
		}

		private void PhoneCollectionDetail(CollectionEntry e)
		{
			if (collectionTabsScroll == null || e == null || phoneCollectionState == null)
			{
				return;
			}
			Find<Label>("collectionDetailName").text = PhoneCollectionName(e);
			Find<Label>("collectionDetailDescription").EnableInClassList("is-hidden", PhoneResourceItem(e));
			string text = PhoneCollectionSub(e, card: false);
			phoneCollectionSub.text = text;
			phoneCollectionSub.EnableInClassList("is-hidden", text == "");
			Label footnote = Find<Label>("collectionDetailFootnote");
			// The footnote is hidden when it is empty, for levelled resources, or when it equals
			// either of the two balance texts.
			footnote.EnableInClassList("is-hidden", string.IsNullOrEmpty(footnote.text) || (e.resource != null && e.level > 0) || footnote.text == RiftText.Get("content.ui.look_balance") || footnote.text == RiftText.Get("content.ui.appearance_balance"));
			if (e.skin != null)
			{
				Find<Button>("collectionExpand").EnableInClassList("is-hidden", false);
			}
			bool owned = CollectionOwned(e);
			bool equipped = CollectionEquipped(e);
			string state = null;
			bool done = false;
			// The first matching case sets the chip. A selected base skin and an equipped owned
			// avatar show the done mark, while an unowned cosmetic shows the lock. Any other entry
			// gets no chip.
			if (e.skin != null && e.baseSkin && SkinSelected(e))
			{
				state = RiftText.Get("content.ui.selected_neutral");
				done = true;
			}
			else if (e.cosmetic != null && !owned)
			{
				state = RiftText.Get("content.ui.locked");
			}
			else if (e.cosmetic != null && e.category == "avatar" && equipped)
			{
				state = RiftText.Get("content.ui.equipped");
				done = true;
			}
			phoneCollectionState.EnableInClassList("is-hidden", state == null);
			if (state != null)
			{
				phoneCollectionStateText.text = state;
				phoneCollectionStateDone.EnableInClassList("is-hidden", !done);
				phoneCollectionStateLock.EnableInClassList("is-hidden", done);
				// While a chip is shown the apply button is hidden. Without a chip, the apply
				// button's visibility is left unchanged.
				Find<Button>("collectionApply").EnableInClassList("is-hidden", true);
			}
			// The stage is refitted because the chip's visibility changes which action rows take
			// space.
			PhoneCollectionFitStage();
		}

		private static bool PhoneResourceItem(CollectionEntry e)
		{
			return e != null && e.skin == null && e.resource != null;
		}

		/// <summary>
		/// Returns false without showing anything when phone collection mode is off or the entry is
		/// not a resource item. Otherwise it shows the message dialog and returns true, even if the
		/// message label has no parent to extend.
		/// </summary>
		private bool PhoneCollectionSource(CollectionEntry e)
		{
			if (collectionTabsScroll == null || !PhoneResourceItem(e))
			{
				return false;
			}
			ShowMessage(e.name, "", e.description ?? "", null, null, false);
			Label message = Find<Label>("messageText");
			VisualElement body = message?.parent;
			if (body == null)
			{
				return true;
			}
			Label heading = body.Q<Label>("phoneSourceHeading");
			Label source = body.Q<Label>("phoneSourceText");
			// The heading and source labels are created once, inserted directly after the message,
			// and then found by name on later calls. The code assumes the source label exists
			// whenever the heading does.
			if (heading == null)
			{
				heading = new Label
				{
					name = "phoneSourceHeading",
					pickingMode = PickingMode.Ignore
				};
				heading.AddToClassList("rg-window-subtitle");
				heading.AddToClassList("phone-source-extra");
				heading.AddToClassList("phone-source-heading");
				source = new Label
				{
					name = "phoneSourceText",
					pickingMode = PickingMode.Ignore
				};
				source.AddToClassList("dialog-copy");
				source.AddToClassList("phone-source-extra");
				source.AddToClassList("phone-source-text");
				int index = body.IndexOf(message) + 1;
				body.Insert(index, heading);
				body.Insert(index + 1, source);
			}
			heading.text = RiftText.Get("content.ui.source");
			source.text = e.source ?? "";
			// The message and source texts go through PhoneCjkPhrases after their final values are
			// set.
			message.text = PhoneCjkPhrases(message.text);
			source.text = PhoneCjkPhrases(source.text);
			VisualElement shade = Find<VisualElement>("dialogShade");
			shade.AddToClassList("dialog-shade--item-source");
			shade.AddToClassList("dialog-shade--phone");
			return true;
		}

		/// <summary>
		/// The stage gets the room left after the scroll content, the margins and the buttons.
		/// Example: height 700, content 300, zero margins gives room 398. Two visible 60-high
		/// buttons plus a 6 gap take 126, leaving 272. For a resource detail this clamps to 260,
		/// and the portrait becomes min(124, 240) = 124.
		/// </summary>
		private void PhoneCollectionFitStage()
		{
			if (collectionTabsScroll == null)
			{
				return;
			}
			VisualElement detail = Find<VisualElement>("collectionDetail");
			if (detail == null || detail.ClassListContains("is-hidden"))
			{
				return;
			}
			VisualElement stage = detail.Q(null, "collection-detail-stage");
			ScrollView scroll = detail.Q<ScrollView>(null, "collection-detail-scroll");
			VisualElement actions = detail.Q(null, "collection-actions");
			if (stage == null || scroll == null || actions == null)
			{
				return;
			}
			float height = detail.contentRect.height;
			float contentHeight = scroll.contentContainer.layout.height;
			// Skips the fit before layout has run (NaN) and when the detail is shorter than 100.
			if (!float.IsNaN(height) && !float.IsNaN(contentHeight) && !(height < 100f))
			{
				List<VisualElement> visible = actions.Children().Where(c => !c.ClassListContains("is-hidden")).ToList();
				foreach (VisualElement item in actions.Children())
				{
					// Only the last visible action gets phone-collection-last, and the class is
					// removed from all the others.
					item.EnableInClassList("phone-collection-last", visible.Count > 0 && visible[visible.Count - 1] == item);
				}
				float buttons = visible.Sum(c => (c == phoneCollectionState) ? 44f : 60f) + 6f * Mathf.Max(0, visible.Count - 1);
				float room = height - contentHeight - scroll.resolvedStyle.marginTop - scroll.resolvedStyle.marginBottom - actions.resolvedStyle.marginTop - 2f;
				float maxHeight = (detail.ClassListContains("collection-detail-resource") ? 260f : PhoneCollectionStageMax);
				float stageHeight = Mathf.Clamp(Mathf.Floor(room - buttons), 116f, maxHeight);
				// The style is rewritten only for changes over half a pixel. This avoids a
				// relayout for sub-pixel differences.
				if (Mathf.Abs(stage.resolvedStyle.height - stageHeight) > 0.5f)
				{
					stage.style.height = stageHeight;
				}
				VisualElement portrait = stage.Q(null, "collection-portrait-circle");
				if (portrait != null)
				{
					float size = Mathf.Min(124f, stageHeight - 20f);
					if (Mathf.Abs(portrait.resolvedStyle.width - size) > 0.5f)
					{
						portrait.style.width = size;
						portrait.style.height = size;
					}
				}
			}
		}

		private string PhoneMusicOffHint()
		{
			if (collectionTabsScroll != null)
			{
				return RiftText.Get("menu.shop.sf71eff37f7");
			}
			return null;
		}

		private void PhoneMusicRow(GameMusic.Track track, bool mine, Label status)
		{
			// The status is replaced only for unowned shop tracks whose status still shows the
			// plain MusicSource text.
			if (collectionTabsScroll != null && !mine && track.source == "shop" && status.text == MusicSource(track))
			{
				status.text = RiftText.Get("content.music.in_shop");
			}
		}

		private void PhoneMusicBuy(Button buy, GameMusic.Track track)
		{
			if (collectionTabsScroll == null)
			{
				return;
			}
			buy.text = "";
			buy.tooltip = RiftText.Get("content.ui.buy");
			buy.AddToClassList("phone-music-action");
			VisualElement plate = new VisualElement
			{
				pickingMode = PickingMode.Ignore
			};
			plate.AddToClassList("phone-music-plate");
			plate.AddToClassList("phone-music-plate--gold");
			MenuGlyph coin = new MenuGlyph
			{
				symbol = MenuSymbol.Coin,
				pickingMode = PickingMode.Ignore
			};
			coin.AddToClassList("phone-music-coin");
			plate.Add(coin);
			// The price is grouped with N0 in RiftText.Culture, so 1500 shows as 1,500 under an
			// English culture.
			Label price = new Label(track.price.ToString("N0", (IFormatProvider)RiftText.Culture))
			{
				name = "musicPrice_" + track.id,
				pickingMode = PickingMode.Ignore
			};
			price.AddToClassList("phone-music-plate-label");
			price.AddToClassList("phone-music-price");
			plate.Add(price);
			buy.Add(plate);
			PhoneMusicPlateFit(plate, price, coin);
		}

		/// <summary>
		/// The measured width is scaled to the base size (25 for prices, 21 otherwise) and compared
		/// with the plate width minus the icon. Example: base 25, width 100 at size 25, room 80
		/// gives max(16, floor(25*78/100*2)/2) = 19.5, so sizes are rounded down to half points
		/// with a floor of 16.
		/// </summary>
		private static void PhoneMusicPlateFit(VisualElement plate, Label label, VisualElement icon)
		{
			plate.RegisterCallback<GeometryChangedEvent>(_ =>
			{
				// Measurement runs on the plate's scheduler instead of inside the geometry event.
				plate.schedule.Execute(() =>
				{
					if (label.panel != null && !string.IsNullOrEmpty(label.text))
					{
						float baseSize = (label.ClassListContains("phone-music-price") ? 25f : 21f);
						IResolvedStyle iconStyle = icon?.resolvedStyle;
						float room = plate.contentRect.width - ((icon != null && iconStyle.display != DisplayStyle.None) ? (icon.layout.width + iconStyle.marginLeft + iconStyle.marginRight) : 0f);
						float fontSize = label.resolvedStyle.fontSize;
						if (!float.IsNaN(room) && !(room < 10f) && !float.IsNaN(fontSize) && !(fontSize < 1f))
						{
							float width = label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
							if (!float.IsNaN(width) && !(width < 1f))
							{
								float fullWidth = width * baseSize / fontSize;
								float size = ((fullWidth <= room - 1f) ? baseSize : Mathf.Max(16f, Mathf.Floor(baseSize * (room - 2f) / fullWidth * 2f) / 2f));
								// A font change under a quarter point is ignored, so small
								// measuring differences do not resize the label again.
								if (Mathf.Abs(size - fontSize) > 0.25f)
								{
									label.style.fontSize = size;
								}
							}
						}
					}
				});
			});
		}

		/// <summary>
		/// The current slot gets a gold plate with a check mark. Other slots get a dark plate with
		/// no icon, so the fit uses the full plate width.
		/// </summary>
		private void PhoneMusicSlot(Button button, string text, bool current)
		{
			if (collectionTabsScroll == null)
			{
				return;
			}
			button.text = "";
			button.AddToClassList("phone-music-action");
			VisualElement plate = new VisualElement
			{
				pickingMode = PickingMode.Ignore
			};
			plate.AddToClassList("phone-music-plate");
			plate.AddToClassList(current ? "phone-music-plate--gold" : "phone-music-plate--dark");
			PassDoneMark passDoneMark = null;
			if (current)
			{
				passDoneMark = new PassDoneMark();
				passDoneMark.AddToClassList("phone-music-check");
				plate.Add(passDoneMark);
			}
			Label label = new Label(text)
			{
				pickingMode = PickingMode.Ignore
			};
			label.AddToClassList("phone-music-plate-label");
			plate.Add(label);
			button.Add(plate);
			PhoneMusicPlateFit(plate, label, passDoneMark);
		}

		/// <summary>
		/// Splits the season-end panel into a result column and a reward column. The panel is left
		/// alone if the columns already exist, so repeated calls do nothing. Children with the
		/// season-rule class are not moved and stay ahead of the appended columns.
		/// </summary>
		private void BindPhoneDialogs()
		{
			if (!PhoneLayout.Active)
			{
				return;
			}
			VisualElement panel = root.Q("seasonEndPanel");
			if (panel == null || panel.Q("phoneSeasonEndColumns") != null)
			{
				return;
			}
			VisualElement columns = new VisualElement
			{
				name = "phoneSeasonEndColumns"
			};
			columns.AddToClassList("phone-season-end-columns");
			VisualElement result = new VisualElement
			{
				name = "phoneSeasonEndResult"
			};
			result.AddToClassList("phone-season-end-column");
			result.AddToClassList("phone-season-end-left");
			VisualElement reward = new VisualElement
			{
				name = "phoneSeasonEndReward"
			};
			reward.AddToClassList("phone-season-end-column");
			columns.Add(result);
			columns.Add(reward);
			// The ToList snapshot is needed because moving each item changes the panel's child
			// list during the loop.
			foreach (VisualElement item in panel.Children().ToList())
			{
				if (!item.ClassListContains("season-rule"))
				{
					VisualElement target;
					// The four named reward elements and headings without season-heading--left go
					// to the reward column. Everything else goes to the result column.
					if (!(item.name == "seasonEndRewards") && !(item.name == "seasonEndRewardNote") && !(item.name == "seasonEndClaimRow") && !(item.name == "seasonEndError"))
					{
						target = result;
						if (item.ClassListContains("season-heading") && !item.ClassListContains("season-heading--left"))
						{
							target = reward;
						}
					}
					else
					{
						target = reward;
					}
					target.Add(item);
				}
			}
			panel.Add(columns);
		}

		private void PhoneCompactDialogShown(string panel, VisualElement shade)
		{
			if (PhoneLayout.Active)
			{
				// Both classes are switched on or off each time a dialog is shown, so they are
				// cleared for panels that do not match.
				shade.EnableInClassList("dialog-shade--compact", Array.IndexOf(PhoneCompactDialogs, panel) >= 0);
				Find<VisualElement>("dialogCard").EnableInClassList("phone-dialog-narrow", panel == "seasonDetailPanel");
			}
		}
	}
}
