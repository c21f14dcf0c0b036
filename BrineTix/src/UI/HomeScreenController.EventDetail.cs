/*
 * Drives the event shop and friends panels of the home screen. FillEventDetail reads the selected
 * offer from account.Event, takes quantity and price from EventOrder, and toggles the detail
 * elements. BuyEventSelected asks for confirmation on large spends before calling BuyEventOffer,
 * which holds eventBuying while the account request runs and resets the order afterwards.
 * TickEventTimer counts down to shop close or event end and spaces out reloads with eventReloadAt.
 * BindFriends wires the friends panel, and RefreshFriends redraws badges, tabs and status,
 * returning early unless the friends dialog is open.
 */
using System;
using System.Globalization;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using BrineTix.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI {
    public sealed partial class HomeScreenController:MonoBehaviour {
        /// <summary>
        /// When the selection matches neither an offer nor the soon placeholder id, the whole
        /// detail is hidden and the method stops. event-limit-short is cleared first so an earlier
        /// warning style never lingers. The soon placeholder shows fixed texts, hides the quantity,
        /// exchange and coin elements, and leaves the buy button disabled.
        /// </summary>
        void FillEventDetail(){if(!eventOpen||root==null)return;var e=account.Event;if(e==null)return;var o=e.offers.FirstOrDefault(x=>x.id==eventSelection);var soon=eventSelection==EventSoonId;Find<VisualElement>("eventDetail").EnableInClassList("is-hidden",o==null&&!soon);if(o==null&&!soon)return;var buy=Find<Button>("eventBuy");var buyText=Find<Label>("eventBuyText");var coin=Find<VisualElement>("eventBuyCoin");var limit=Find<Label>("eventLimit");var rows=Find<VisualElement>("eventQuantityRow");var exchangeRows=Find<VisualElement>("eventExchangeRow");var exchangeGet=Find<Label>("eventExchangeGet");var art=Find<VisualElement>("eventDetailArt");FillEventArt(art,o);var tier=Find<Label>("eventDetailBadge");var dot=Find<Label>("eventDetailDot");limit.RemoveFromClassList("event-limit-short");if(soon){Find<Label>("eventDetailName").text=RiftText.Get("menu.event.fang_skin").ToUpper(RiftText.Culture);Find<Label>("eventDetailKind").text=RiftText.Get("common.soon");SetShopTier(tier,tier,-1);dot.AddToClassList("is-hidden");Find<Label>("eventDetailDescription").text=RiftText.Get("menu.event.fang_soon");rows.AddToClassList("is-hidden");exchangeRows.AddToClassList("is-hidden");exchangeGet.AddToClassList("is-hidden");coin.AddToClassList("is-hidden");buyText.text=RiftText.Get("common.soon").ToUpper(RiftText.Culture);buy.SetEnabled(false);limit.text="";return;}
            // Coin offers and negative rarity get tier index -1, and other rarities are clamped to
            // the last RarityLabels entry, so rarity 9 with five labels gives 4. An offer is sold
            // out only when its stock is limited, it is not owned and left is at or below zero.
            // The quantity row shows only for chests that are not sold out, and the exchange rows
            // show only for coin offers.
            var owned=AccountClient.EventOwnable(o)&&o.owned;var ownedLimit=o.category=="chest";var coins=o.category=="coins";EventDetailName(EventOfferName(o).ToUpper(RiftText.Culture));Find<Label>("eventDetailKind").text=EventOfferType(o);int tierIndex=coins||o.rarity<0?-1:Mathf.Min(o.rarity,RarityLabels.Length-1);SetShopTier(tier,tier,tierIndex);dot.EnableInClassList("is-hidden",tierIndex<0||EventOfferType(o)=="");Find<Label>("eventDetailDescription").text=EventOfferDescription(o);EventOrder(e,o,out var qty,out var price,out var maxQty);var soldOut=!o.unlimited&&!owned&&o.left<=0;rows.EnableInClassList("is-hidden",!ownedLimit||soldOut);exchangeRows.EnableInClassList("is-hidden",!coins);exchangeGet.EnableInClassList("is-hidden",!coins);
			// Minus is enabled from 2 upward and plus only below maxQty, so the quantity stays
			// between 1 and the cap EventOrder reports.
			if(ownedLimit){Find<Label>("eventQuantity").text=qty.ToString();Find<Label>("eventTotal").text=Number(price);Find<Button>("eventMinus").SetEnabled(qty>1);Find<Button>("eventPlus").SetEnabled(qty<maxQty);}
			// While eventExchange is negative, the amount field mirrors the full rift coin balance
			// and is written without notify so its change callback does not fire. The gain shown
			// is qty times the rate with the rate floored at 1, so qty 200 at rate 0 shows 200.
			if(coins){var amount=Find<RiftInput>("eventExchangeAmount");var current=e.riftCoins.ToString(CultureInfo.InvariantCulture);if(eventExchange<0&&amount.value!=current)amount.SetValueWithoutNotify(current);amount.label=RiftText.Get("menu.event.exchange_amount");Find<Button>("eventExchangeAll").text=RiftText.Get("menu.event.exchange_all");exchangeGet.text=RiftText.Get("menu.event.exchange_get",Number(qty*Math.Max(1,o.rate)));}
			// The owned and sold-out states end the method with a disabled button and no coin
			// icon. Owned is checked first, and sold out shows zero left.
			coin.EnableInClassList("is-hidden",owned||soldOut);if(owned){buyText.text=RiftText.Get("shop.in_collection").ToUpper(RiftText.Culture);buy.SetEnabled(false);limit.text="";return;}if(soldOut){buyText.text=RiftText.Get("menu.shop.se7643eff00").ToUpper(RiftText.Culture);buy.SetEnabled(false);limit.text=RiftText.Get("menu.event.left",0);return;}
            // A zero price is never affordable, whatever the balance.
            var affordable=price>0&&e.riftCoins>=price;
            // Non-coin offers show the larger of the order total and the unit price, so a total of
            // 0 still shows the offer price, while coin exchanges show the order total itself.
            buyText.text=eventBuying?RiftText.Get("menu.shop.buying"):RiftText.Get("common.buy").ToUpper(RiftText.Culture)+" · "+Number(coins?price:Math.Max(price,o.price));
            buy.SetEnabled(account.Ready&&!account.Busy&&!chestOpening&&!eventBuying&&affordable);
			// For coin offers the shortfall is measured against the offer's own price, otherwise
			// against the order total. A total of 300 with 120 coins gives 180 missing, while 500
			// coins gives 0.
			var missing=coins?Math.Max(0,o.price-e.riftCoins):Math.Max(0,price-e.riftCoins);
			// Flags an exchange amount above the current balance.
			var exchange=coins&&eventExchange>e.riftCoins;
			limit.EnableInClassList("event-limit-short",account.Ready&&(!affordable||exchange));
			// The text is picked in this order: offline, exchange amount above balance, shortfall,
			// not affordable with a zero price, unlimited stock, chest stock left, otherwise
			// blank. With a balance of 100 and eventExchange 250 it asks for 150 more.
			limit.text=!account.Ready?OfflineText():exchange?RiftText.Get("menu.event.need_more",Number(eventExchange-e.riftCoins)):missing>0?RiftText.Get("menu.event.need_more",Number(missing)):!affordable?RiftText.Get("menu.event.exchange_enter"):o.unlimited?RiftText.Get("menu.event.unlimited"):(ownedLimit?RiftText.Get("menu.event.left",o.left):"");}
		/// <summary>
		/// The shop close time is shown one second early, so a close at midnight reads as the day
		/// before, and it is left empty if the time can't be parsed. The goal line appears only
		/// when goal thresholds exist, with minimum kills floored at 1. Empty lines are dropped
		/// before joining with blank lines.
		/// </summary>
		void ShowEventRules(){var e=account.Event;if(e==null)return;var shopText=EventTime(e.shopClosesAt,out var closes)?Unbroken(closes.AddSeconds(-1).ToString("M",RiftText.Culture)):"";var lines=new[]{RiftText.Get("menu.event.rules_waves"),RiftText.Get("menu.event.rules_loot"),RiftText.Get("menu.event.rules_golden"),RiftText.Get("menu.event.rules_modes"),RiftText.Get("menu.event.rules_allowance",Number(e.dailyAllowance)),e.goal!=null&&e.goal.thresholds!=null&&e.goal.thresholds.Count>0?RiftText.Get("menu.event.rules_goal",Math.Max(1,e.goal.minKills)):"",RiftText.Get("menu.event.rules_shop",shopText)}.Where(l=>l!="").ToArray();ShowMessage(RiftText.Get("menu.event.rules_title"),RiftText.Get("menu.event.title"),string.Join("\n\n",lines));PhoneEventRulesShown();}
		void BuyEventSelected(){
			// The order is checked again at purchase time: nothing happens while a purchase is
			// pending, with a quantity below 1, or with a total above the balance. Item purchases
			// under ConfirmSpendCoins go straight through, and coin exchanges always ask first.
			var e=account.Event;var o=e==null?null:e.offers.FirstOrDefault(x=>x.id==eventSelection);if(o==null||eventBuying)return;EventOrder(e,o,out var qty,out var total,out _);if(qty<1||total>e.riftCoins)return;var name=EventOfferName(o);var coins=o.category=="coins";if(total<ConfirmSpendCoins&&!coins){BuyEventOffer(o,qty,name);return;}
			// The confirm callback closes the dialog and then buys with the offer and quantity
			// captured here, not with the selection current at that moment.
			ShowMessage(name,RiftText.Get("menu.confirm.spend"),coins?RiftText.Get("menu.event.confirm_exchange",total,qty*o.rate):RiftText.Get("menu.event.confirm_buy",qty>1?name+" ×"+qty:name,total),()=>{CloseDialog();BuyEventOffer(o,qty,name);},RiftText.Get("common.buy"),true);PhoneEventConfirm(o,total);
		}
		/// <summary>
		/// eventBuying is set and the event view refreshed before the request, so the button shows
		/// the buying state and repeat taps return early; the callback clears it first. Two exact
		/// error texts are handled apart: one refreshes the account and shows an error dialog, the
		/// other resets the order and plays the purchase sound like a success. On success the
		/// quantity returns to 1 and eventExchange to -1, and a chest purchase offers to open the
		/// event stack that matches the offer's arena when one is found.
		/// </summary>
		void BuyEventOffer(RiftEventOffer o,int qty,string name){if(eventBuying)return;eventBuying=true;RefreshEvent();account.BuyEventItem(o,qty,(r,error)=>{eventBuying=false;if(error=="Нет ответа сервера. Проверьте баланс: покупка могла пройти."){RefreshAccount();GameAudio.Play("ui_error");ShowMessage(name,RiftText.Get("menu.event.shop"),RiftText.Error(error));return;}if(error=="Связь прерывалась, но покупка прошла. Баланс обновлён."){eventQuantity=1;eventExchange=-1;RefreshAccount();GameAudio.Play("ui_purchase");ShowNotice(error);return;}if(error!=null){ShowError(error);RefreshAccount();return;}eventQuantity=1;eventExchange=-1;RefreshAccount();GameAudio.Play("ui_purchase");if(o.category=="chest"){var stack=CollectionCatalog.Stacks(account.Progress,o.reward).FirstOrDefault(s=>s.source=="event"&&s.rewardLevel==o.arena);ShowMessage(name,RiftText.Get("menu.shop.sfe0f83a924"),RiftText.Get("menu.shop.sb5fbf71ac7",qty>1?RiftText.Get("menu.shop.s444799aafa")+qty+RiftText.Get("menu.shop.sf377ecaaaa"):RiftText.Get("menu.shop.s028b8c335d")),()=>{CloseDialog();if(stack!=null)OpenChestSeries(stack,qty);},qty>1?RiftText.Get("menu.shop.s0891ce816f",qty):RiftText.Get("menu.shop.s5a2ec4ad7f"),false);}else if(o.category=="coins"){ShowNotice(RiftText.Get("menu.shop.s74fec3d8ab",Number(qty*o.rate)));}else ShowNotice(RiftText.Get("menu.shop.s3ed13bec4d",name));});}
        /// <summary>
        /// Forced after the order changes: the timer redraws at once and the detail follows the
        /// new amount.
        /// </summary>
        void TickEvent(bool force=false){TickEventTimer(force);if(force)RefreshEventDetail();PhoneEventTick();TickEventGoalReward();}
		/// <summary>
		/// Only quests with the treasurer icon get an icon. Golden treasurer quests try their own
		/// texture first, then every quest falls back to the plain head and then the avatar
		/// texture, and null comes back if none loads. The icon ignores pointer input so that
		/// clicks reach the row.
		/// </summary>
		static VisualElement EventQuestIcon(QuestView q){if(q==null||q.icon!="treasurer")return null;var golden=q.type=="golden_treasurers";var resource=golden?"UI/Home/treasurer-head-golden":null;var texture=resource==null?null:Resources.Load<Texture2D>(resource);if(texture==null)texture=Resources.Load<Texture2D>("UI/Home/treasurer-head")??Resources.Load<Texture2D>("UI/Profile/avatar_treasurer");if(texture==null)return null;var icon=new VisualElement{pickingMode=PickingMode.Ignore};icon.style.backgroundImage=new StyleBackground(texture);icon.AddToClassList("quest-icon-event");if(golden)icon.AddToClassList("quest-icon-event-golden");return icon;}
		/// <summary>
		/// Quests without a parsable end time are skipped. The end is shown one second early, as in
		/// the rules text, and the note is inserted at index 1 of main, or at 0 when main is empty.
		/// </summary>
		static void EventQuestNote(VisualElement row,VisualElement main,QuestView q){if(q==null||string.IsNullOrEmpty(q.endsAt)||!EventTime(q.endsAt,out var ends))return;row.AddToClassList("quest-row-event");var note=new Label(RiftText.Get("menu.event.quest_until",Unbroken(ends.AddSeconds(-1).ToString("M",RiftText.Culture)))){name="questEventNote_"+q.id,pickingMode=PickingMode.Ignore};note.AddToClassList("quest-event-note");main.Insert(Mathf.Min(1,main.childCount),note);}
        /// <summary>
        /// The countdown runs to shop close while status is shop and to event end otherwise.
        /// Without force it redraws only when the whole-second value changes. Once time runs out,
        /// the event is reloaded only when the account is ready, idle and not already loading, and
        /// eventReloadAt keeps reloads at least 30 unscaled seconds apart.
        /// </summary>
        void TickEventTimer(bool force){var e=account.EventShown?account.Event:null;if(e==null)return;if(!EventTime(e.status=="shop"?e.shopClosesAt:e.endsAt,out var target))return;var left=target-MenuNow();var second=(int)left.TotalSeconds;if(!force&&second==eventSecond)return;eventSecond=second;if(left<=TimeSpan.Zero&&!account.EventLoading&&account.Ready&&!account.Busy&&Time.unscaledTime>=eventReloadAt){eventReloadAt=Time.unscaledTime+30;account.LoadEvent();}var text=left<=TimeSpan.Zero?RiftText.Get("menu.battlepass.sd7e9afb28f"):EventLeft(left);
		if(!PhoneLayout.Active)Find<Label>("eventCardLeft").text=text;else PhoneEventTileLeft(text);
		// The remaining time is wrapped in a phrase for the current phase, but the expired text
		// stands alone.
		if(eventOpen)Find<Label>("eventTimer").text=left<=TimeSpan.Zero?text:RiftText.Get(e.status=="shop"?"menu.event.shop_until":"menu.event.until_end",text);}
		static string FriendsTabButton(string tab)=>tab=="list"?"friendsTabList":tab=="add"?"friendsTabAdd":"friendsTabRequests";
        static string FriendsTabView(string tab)=>tab=="list"?"friendsListView":tab=="add"?"friendsAddView":"friendsRequestsView";
		/// <summary>
		/// Resets the friend menu, search and confirm state, then binds the buttons; each tab
		/// lambda captures its own loop value t.
		/// </summary>
		void BindFriends(){friendRowTemplate=Resources.Load<VisualTreeAsset>("UI/Toolkit/Friends/FriendRow");friendMenuUid="";friendConfirm=friendsBusy=friendSearching=friendsShown=false;foundFriend=null;Click("friendsButton",()=>ShowFriends());foreach(var t in FriendsTabs)Click(FriendsTabButton(t),()=>SelectFriendsTab(t));
		Click("friendsEmptyAdd",()=>SelectFriendsTab("add"));Click("copyUid",CopyUid);Click("friendsFilterAll",()=>SetFriendFilter(AllAchievements));Click("friendsFilterOnline",()=>SetFriendFilter("online"));Find<RiftInput>("friendsSearch").RegisterValueChangedCallback(e=>SetFriendSearch(e.newValue));Click("friendMenuChat",OpenFriendChat);Click("friendMenuProfile",OpenFriendProfile);Click("friendMenuInvite",InviteFriend);Click("friendMenuRemove",AskRemoveFriend);Click("friendRemoveYes",RemoveFriend);Click("friendRemoveNo",CloseFriendMenu);
		// Enter and keypad Enter in the uid field start a search. The handler runs in the
		// trickle-down phase and stops propagation so the key goes no further.
		var uid=Find<RiftInput>("addFriendUid");uid.RegisterValueChangedCallback(e=>FormatFriendUid(uid,e.newValue));uid.RegisterCallback<KeyDownEvent>(e=>{if(e.keyCode==KeyCode.Return||e.keyCode==KeyCode.KeypadEnter){e.StopPropagation();FindFriend();}},TrickleDown.TrickleDown);Click("findFriend",FindFriend);Click("foundFriendAction",FoundFriendAction);
		// A press outside the open friend menu and its owning button closes the menu. Otherwise, a
		// press outside the remove confirmation cancels it and redraws. Trickle-down lets this
		// handler see presses before the handlers of child elements.
		root.RegisterCallback<PointerDownEvent>(e=>{if(eventFriendMenuOpen&&e.target is VisualElement t&&!t.GetClasses().Contains("friend-menu")&&t.FindAncestorUserData()!=friendMenuButton)CloseFriendMenu();else if(friendConfirm&&e.target is VisualElement c&&!c.GetClasses().Contains("friend-menu-confirm")&&c.FindAncestorUserData()!=friendMenuButton){friendConfirm=false;RefreshFriends();}},TrickleDown.TrickleDown);}
        /// <summary>
        /// When friends are not available, a message is shown instead. Opening resets to the list
        /// tab and closes any row menu, then refreshes friends, and refreshes chat too when there
        /// are unread messages but no chat is loaded.
        /// </summary>
        public void ShowFriends(){if(!account.CanFriends){ShowMessage(RiftText.Get("friends.title"),RiftText.Get("menu.chat.s4704ae1748"),RiftText.Get("menu.friends.s2fa6bb96e4"));return;}friendsTab="list";friendMenuUid="";friendConfirm=false;ShowDialog("friendsPanel",RiftText.Get("friends.title"));account.FriendsWindowShown();account.RefreshFriends();if(account.ChatUnread>0&&account.Chat==null)account.RefreshChat();}
        void SelectFriendsTab(string tab){friendsTab=tab;CloseFriendMenu();if(tab=="requests")account.RefreshBlocks(false);RefreshFriends();if(tab=="add")Find<RiftInput>("addFriendUid").Focus();}
        void CopyUid(){if(account.Uid=="")return;GUIUtility.systemCopyBuffer=account.Uid;ShowNotice(RiftText.Get("menu.friends.s52cc0fd767"));}
        static string FriendStatusText(string status)=>status=="online"?RiftText.Get("friends.status.online"):status=="battle"?RiftText.Get("friends.status.in_battle"):RiftText.Get("friends.status.offline");
        static int FriendStatusOrder(string status)=>status=="online"?0:status=="battle"?1:2;
        /// <summary>
        /// Counts above 99 read "99+", and zero or negative counts hide the badge.
        /// </summary>
        void SetFriendBadge(string name,int count){var badge=Find<Label>(name);badge.EnableInClassList("is-hidden",count<=0);badge.text=count>99?"99+":count.ToString();}
        /// <summary>
        /// Badges update even while the panel is closed, counting zero requests when offline. The
        /// capacity falls back to 50 when friends data is missing or has no positive limit.
        /// </summary>
        void RefreshFriends(){if(root==null||account==null||!isActiveAndEnabled)return;var requests=account.Ready?account.FriendRequests:0;SetFriendBadge("friendsButtonBadge",requests);SetFriendBadge("friendsRequestsBadge",requests);if(dialog!="friendsPanel")return;var f=account.Friends;var count=f==null?0:f.friends.Length;var limit=f!=null&&f.limit>0?f.limit:50;Find<Label>("friendsCount").text=count+"/"+limit;LocalizeValue("friendsListTitle","friends.list.count",count,limit);PhoneFriendsRefresh(count,limit);Find<Label>("myUid").text=account.Uid==""?"—":account.Uid;foreach(var t in FriendsTabs){Find<Button>(FriendsTabButton(t)).EnableInClassList("is-selected",t==friendsTab);Find<VisualElement>(FriendsTabView(t)).EnableInClassList("is-hidden",t!=friendsTab);}Find<Button>("friendsFilterAll").EnableInClassList("is-selected",friendsFilter==AllAchievements);Find<Button>("friendsFilterOnline").EnableInClassList("is-selected",friendsFilter!=AllAchievements);
		// The status line shows the first that applies of offline, a localized friends error, or
		// data not yet loaded, and it is hidden when none applies.
		var error=!account.Ready?RiftText.Get("menu.chat.s096029b151"):RiftText.Error(account.FriendsError)!=""?RiftText.Error(account.FriendsError):f==null?RiftText.Get("menu.chat.sc25282767b"):"";var status=Find<Label>("friendsStatus");status.text=error;status.EnableInClassList("is-hidden",error=="");RefreshFriendList();RefreshFriendRequests();RefreshFoundFriend();}
		VisualElement FriendRow(FriendInfo f,bool withStatus){var row=(VisualElement)friendRowTemplate.Instantiate();row.name="friendRow_"+f.uid;FillFriendRow(row,f,withStatus);return row;}
		/// <summary>
		/// With withStatus, the row gets status-online or status-battle, and any other status maps
		/// to status-offline; without it, only status-none is set. The status label is filled in
		/// either way.
		/// </summary>
		static void FillFriendRow(VisualElement row,FriendInfo f,bool withStatus){row.Q<ProfilePortrait>("friendPortrait").SetPortrait(f.avatar,f.frame);row.Q<Label>("friendName").text=f.nickname;var list=row.Q<VisualElement>("friendRow");foreach(var status in new[]{"online","battle","offline","none"})list.EnableInClassList("status-"+status,status==(withStatus?f.status=="online"||f.status=="battle"?f.status:"offline":"none"));row.Q<Label>("friendStatus").text=FriendStatusText(f.status);row.Q<Label>("friendTier").text=LocalizedTier(f.rating);row.Q<Label>("friendRating").text=Points(f.rating);}
	}
}
