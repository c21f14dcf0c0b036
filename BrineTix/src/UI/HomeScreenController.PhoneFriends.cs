/*
 * Adapts the home screen's event detail and Friends dialog for the phone layout.
 * PhoneEventFitStage reads the rendered layout to size the event art stage, its coin slot and its
 * portrait circle so the card fits the viewport. BindPhoneFriends inserts phone-only elements once
 * and keeps the UID row, online count and section headings in fields. The refresh, row and section
 * methods return early while phoneFriendsUid is null, so they only act after a successful bind
 * under an active phone layout. The row methods decorate rows supplied by their callers, and
 * PhoneFriendsGroupChanged rebuilds the list after a group change.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using BrineTix.Localization;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        // Event detail body exceeds the viewport on phone: cap the art stage at what
        // actually fits the card, measured against the rendered layout.
        private void PhoneEventFitStage()
        {
            // Returns without changes when either element is missing, the event scroll view is
            // absent or the detail card is hidden, since a hidden card has no layout to measure.
            VisualElement detail = Find<VisualElement>("eventDetail");
            VisualElement stage = Find<VisualElement>("eventDetailArt");
            if (detail == null || stage == null || phoneEventInfo == null
                || detail.ClassListContains("is-hidden")) return;
            // The space the card has is the visible height of the event scroll view's viewport,
            // not of its content.
            float viewport = phoneEventInfo.contentViewport.layout.height;
            if (float.IsNaN(viewport) || viewport < 60f) return; // first Geometry pass
            // Chrome = every laid-out sibling of the stage inside the scroll content,
            // plus the stage's own margins.
            float chrome = stage.resolvedStyle.marginTop + stage.resolvedStyle.marginBottom;
            // Sums the height and vertical margins of every flow sibling of the stage; the stage
            // itself is skipped because its height is the value being solved for.
            foreach (VisualElement child in phoneEventInfo.contentContainer.Children())
            {
                if (child == stage) continue;
                IResolvedStyle c = child.resolvedStyle;
                // Hidden and absolutely positioned children take no vertical space in the flow, so
                // counting them would shrink the stage for nothing.
                if (c.display == DisplayStyle.None || c.position == Position.Absolute) continue;
                float childH = child.layout.height;
                if (float.IsNaN(childH)) return; // first Geometry pass
                chrome += childH + c.marginTop + c.marginBottom;
            }
            bool exchange = detail.ClassListContains("phone-event-detail--exchange");
            // Example: viewport 600 and chrome 400 give Floor(600 - 400 - 2) = 198. The exchange
            // variant clamps this to 52..120, giving 120. Other cards clamp it between
            // PhoneEventStageLeast and PhoneEventStageMost. The 2px is a margin below the exact
            // fit.
            float target = Mathf.Clamp(Mathf.Floor(viewport - chrome - 2f),
                exchange ? 52f : PhoneEventStageLeast,
                exchange ? 120f : PhoneEventStageMost);
            // The coin slot stays circular at whatever stage the card affords.
            foreach (VisualElement coin in UQueryExtensions.Query<VisualElement>(stage, null, "event-art-exchange-coin").ToList())
            {
                // The coin is kept 2px smaller than the stage and never larger than
                // PhoneEventStageLeast. With an exchange target of 52, it is at most 50.
                float size = Mathf.Min(PhoneEventStageLeast, target - 2f);
                // Width and height are written only when the resolved width differs by more than
                // half a pixel, so repeated passes at the same size leave the inline style
                // unchanged.
                if (Mathf.Abs(coin.resolvedStyle.width - size) > 0.5f)
                {
                    coin.style.width = size;
                    coin.style.height = size;
                }
            }
            // Uses the same half-pixel tolerance as the coin, so the stage height is only
            // rewritten on a real change.
            if (Mathf.Abs(stage.resolvedStyle.height - target) > 0.5f) stage.style.height = target;
            // The Collection portrait circle follows the bounded stage height.
            VisualElement portrait = UQueryExtensions.Q<VisualElement>(stage, null, "collection-portrait-circle");
            if (portrait != null)
            {
                // The portrait circle stays 8px smaller than the stage and is capped at
                // PhoneCollectionStageMax.
                float size = Mathf.Min(PhoneCollectionStageMax, target - 8f);
                if (Mathf.Abs(portrait.resolvedStyle.width - size) > 0.5f)
                {
                    portrait.style.width = size;
                    portrait.style.height = size;
                }
            }
        }

        // Restyles the Friends dialog for phone:
        //  - own-UID row above the Close button of the dialog heading;
        //  - short title on the Add tab;
        //  - per-tab gradient sheen;
        //  - online count on the Online filter;
        //  - share hint moved below the UID explanation;
        //  - hidden scrollbars with scroll hints;
        //  - section headings for the request and blocked lists.
        private void BindPhoneFriends()
        {
            // All phone fields are cleared first, so on desktop, or when a lookup below fails,
            // every phone method that checks phoneFriendsUid does nothing.
            phoneFriendsUid = null;
            phoneFriendsUidValue = phoneFriendsOnlineCount = null;
            phoneFriendsIncomingHead = phoneFriendsOutgoingHead = phoneFriendsBlockedHead = null;
            if (!PhoneLayout.Active) return;
            VisualElement panel = root.Q<VisualElement>("friendsPanel");
            // The UID row is hosted by the dialog heading inside the dialog card, which also holds
            // the Close button.
            VisualElement card = Find<VisualElement>("dialogCard").Q<VisualElement>(null, "dialog-heading");
            Button closeButton = Find<Button>("closeDialog");
            // An existing phoneFriendsUid element means the heading was already restyled, so
            // nothing is inserted again.
            if (panel == null || card == null || closeButton == null
                || card.Q("phoneFriendsUid") != null) return;
            panel.AddToClassList("phone-friends");
            // Toggles the narrow variant on every geometry change, so it follows the panel across
            // 900px in both directions.
            panel.RegisterCallback<GeometryChangedEvent>(e =>
                panel.EnableInClassList("phone-friends--narrow", e.newRect.width < 900f));

            // Own UID row: caption, value and copy button, placed before the Close button.
            phoneFriendsUid = new VisualElement { name = "phoneFriendsUid" };
            phoneFriendsUid.AddToClassList("phone-friends-uid");
            Label caption = new Label { name = "phoneFriendsUidCaption",
                pickingMode = PickingMode.Ignore };
            caption.AddToClassList("phone-friends-uid-caption");
            phoneFriendsUid.Add(caption);
            // The dash is shown until PhoneFriendsRefresh writes the account UID.
            phoneFriendsUidValue = new Label("—") { name = "phoneFriendsUidValue" };
            // Rich text is off so the UID is shown literally and is never read as markup.
            phoneFriendsUidValue.enableRichText = false;
            phoneFriendsUidValue.pickingMode = PickingMode.Ignore;
            phoneFriendsUidValue.AddToClassList("phone-friends-uid-value");
            phoneFriendsUid.Add(phoneFriendsUidValue);
            // Reuses the desktop .friends-copy button styling.
            Button copyUid = new Button(CopyUid)
            {
                name = "phoneFriendsCopy",
                tooltip = RiftText.Get("common.uid.copy")
            };
            copyUid.AddToClassList("friends-copy");
            copyUid.AddToClassList("phone-friends-copy");
            RiftIcon copyGlyph = new RiftIcon { icon = "copy", pickingMode = PickingMode.Ignore };
            copyGlyph.AddToClassList("friends-copy-icon");
            copyUid.Add(copyGlyph);
            phoneFriendsUid.Add(copyUid);
            // Inserting at the Close button's current index places the row directly before it.
            card.Insert(card.IndexOf(closeButton), phoneFriendsUid);
            // Localization targets the caption by the element name set above, so the two names
            // must stay in step.
            LocalizeValue("phoneFriendsUidCaption", "friends.my_uid");

            // Short Add tab title placed after the full one, which phone hides.
            Button addTab = Find<Button>("friendsTabAdd");
            // This label is the full Add tab title. The pc-only class lets phone styles hide it
            // while the short title inserted right after it is shown.
            Label addGlyph = addTab.Q<Label>("loc_friendsscreen_friends_add");
            if (addGlyph != null)
            {
                addGlyph.AddToClassList("phone-friends-pc-only");
                Label tabCaption = new Label { name = "phoneFriendsTabAdd",
                    pickingMode = PickingMode.Ignore };
                tabCaption.AddToClassList("friends-tab-title");
                addTab.Insert(addTab.IndexOf(addGlyph) + 1, tabCaption);
                LocalizeValue("phoneFriendsTabAdd", "friends.tab.add_short");
            }

            // Each tab gets a fresh sheen at child index 0. UI Toolkit draws later children on
            // top, so the sheen sits beneath the tab's own content.
            foreach (Button tab in panel.Query<Button>(null, "friends-tab").ToList())
            {
                // The warm tint fades from 16% alpha to fully transparent.
                RiftGradient sheen = new RiftGradient
                {
                    startColor = new Color(1f, 0.9f, 0.62f, 0.16f),
                    endColor = new Color(1f, 0.9f, 0.62f, 0f),
                    pickingMode = PickingMode.Ignore
                };
                sheen.AddToClassList("phone-friends-tab-sheen");
                tab.Insert(0, sheen);
            }

            Button onlineTab = Find<Button>("friendsFilterOnline");
            // Shows zero until PhoneFriendsRefresh counts the online friends.
            phoneFriendsOnlineCount = new Label("0") { name = "phoneFriendsOnlineCount",
                pickingMode = PickingMode.Ignore };
            phoneFriendsOnlineCount.AddToClassList("phone-friends-online-count");
            onlineTab.Add(phoneFriendsOnlineCount);

            Label shareHint = panel.Q<Label>("loc_friendsscreen_friends_uid_share_hint");
            VisualElement addCard = panel.Q<VisualElement>(null, "friends-add-card");
            Label explanation = addCard?.Q<Label>("loc_friendsscreen_friends_uid_explanation");
            // The share hint is moved only when the hint, the add card and the explanation are all
            // found. Otherwise it stays where it was.
            if (shareHint != null && addCard != null && explanation != null)
            {
                shareHint.AddToClassList("phone-friends-share-hint");
                // Insert reparents the existing hint, so it leaves its old container and follows
                // the explanation.
                addCard.Insert(addCard.IndexOf(explanation) + 1, shareHint);
            }

            // Hidden scrollbars; a scroll hint marks further content.
            foreach (string scrollName in new[] { "friendsScroll", "requestsScroll" })
            {
                ScrollView scroll = Find<ScrollView>(scrollName);
                scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.AddToClassList("phone-friends-scroll");
                // Attach may return null, so the slim-bar tweak is applied only to a hint that
                // exists.
                ScrollHint hint = ScrollHint.Attach(scroll);
                // The friends list hint is a slim 20px bar without a chevron.
                if (hint != null && scrollName == "friendsScroll")
                {
                    hint.style.height = 20f;
                    hint.Chevron = false;
                }
            }

            // Section headings for the request and blocked lists.
            phoneFriendsIncomingHead = PhoneFriendsSection("incomingTitle", "phoneFriendsIncomingTitle");
            phoneFriendsOutgoingHead = PhoneFriendsSection("outgoingTitle", "phoneFriendsOutgoingTitle");
            phoneFriendsBlockedHead = PhoneFriendsSection("blockedTitle", "phoneFriendsBlockedTitle");

            // The found-friend card gets the compact rank line once here. Request rows get it each
            // time they are built.
            VisualElement foundBody = Find<VisualElement>("foundFriendRow").Q<VisualElement>("friendRow");
            if (foundBody != null) PhoneCompactRow(foundBody);
        }

        // Inserts a heading with a rule before the given title; titles marked
        // .friends-section-next get the --next variant.
        private VisualElement PhoneFriendsSection(string titleName, string name)
        {
            Label title = Find<Label>(titleName);
            // The heading goes into the title's own parent, immediately before the title, so it
            // moves with whatever container holds that list.
            VisualElement host = title.parent;
            VisualElement section = new VisualElement { pickingMode = PickingMode.Ignore };
            section.AddToClassList("phone-friends-section");
            if (title.ClassListContains("friends-section-next"))
                section.AddToClassList("phone-friends-section--next");
            // The heading label is the section's first child, which PhoneFriendsSections relies on
            // when it queries the first Label.
            Label heading = new Label { name = name, pickingMode = PickingMode.Ignore };
            heading.AddToClassList("phone-friends-section-title");
            section.Add(heading);
            VisualElement rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.AddToClassList("phone-friends-section-rule");
            section.Add(rule);
            host.Insert(host.IndexOf(title), section);
            return section;
        }

        // Moves the emblem and rank into one rank line inside the text column.
        private static void PhoneCompactRow(VisualElement body)
        {
            // The marker class makes the method idempotent. It is added before the children are
            // checked, so a row missing any part is marked but left unchanged.
            if (body.ClassListContains("phone-friend-compact")) return;
            body.AddToClassList("phone-friend-compact");
            VisualElement copy = body.Q<VisualElement>(null, "friend-copy");
            VisualElement emblem = body.Q<VisualElement>(null, "friend-emblem");
            VisualElement rank = body.Q<VisualElement>(null, "friend-rank");
            if (copy == null || emblem == null || rank == null) return;
            VisualElement line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("phone-friend-rankline");
            // Adding the emblem and rank reparents them out of their original places, in that
            // order, into the new line at the end of the text column.
            line.Add(emblem);
            line.Add(rank);
            copy.Add(line);
        }

        /// <summary>
        /// Returns a new element on every call, because one element can only have one parent and
        /// each row needs its own separators.
        /// </summary>
        private static VisualElement PhoneFriendsSeparator()
        {
            VisualElement line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("phone-friend-sep");
            return line;
        }

        /// <summary>
        /// Writes the account UID, the friend count and the online count. For example, count 12 and
        /// limit 50 display as "· 12/50".
        /// </summary>
        private void PhoneFriendsRefresh(int count, int limit)
        {
            if (phoneFriendsUid == null) return;
            // An empty UID shows the dash placeholder instead of a blank value.
            phoneFriendsUidValue.text = account.Uid == "" ? "—" : account.Uid;
            Find<Label>("friendsCount").text = "· " + count + "/" + limit;
            // A missing friends list counts as empty, so the online count shows 0.
            FriendInfo[] friends = account.Friends?.friends ?? new FriendInfo[0];
            // Both "online" and "battle" statuses count as online. This is the same test
            // PhoneFriendRow uses for the presence dot.
            phoneFriendsOnlineCount.text = friends.Count(
                f => f.status == "online" || f.status == "battle").ToString();
        }

        private void PhoneFriendRow(VisualElement row, FriendInfo f)
        {
            if (phoneFriendsUid == null) return;
            // Rows without a friendRow body are left untouched.
            VisualElement body = row.Q<VisualElement>("friendRow");
            if (body == null) return;
            body.AddToClassList("phone-friend-row");
            bool online = f.status == "online" || f.status == "battle";
            // Offline styling is toggled rather than only added, so the class is correct even if
            // the same body is decorated again.
            body.EnableInClassList("phone-friend-offline", !online);
            // Presence dot.
            VisualElement dot = new VisualElement { pickingMode = PickingMode.Ignore };
            dot.AddToClassList("phone-friend-dot");
            body.Add(dot);
            // Separators before the emblem and before the actions.
            VisualElement emblem = body.Q<VisualElement>(null, "friend-emblem");
            VisualElement actions = row.Q<VisualElement>("friendActions");
            // Each separator is inserted at the current index of the emblem or of the actions, so
            // it lands just before that element.
            if (emblem != null) body.Insert(body.IndexOf(emblem), PhoneFriendsSeparator());
            if (actions != null) body.Insert(body.IndexOf(actions), PhoneFriendsSeparator());
            // Formats the rating with grouping in the localization culture. For example, 12345
            // becomes "· 12,345" in an English culture.
            row.Q<Label>("friendRating").text = "· " + f.rating.ToString("N0", RiftText.Culture);
            // Without an actions container there is nowhere to put the invite or menu buttons.
            if (actions == null) return;
            // Copies the uid into a local, so the click handlers below keep this friend's id.
            string uid = f.uid;
            VisualElement disc;
            // Online friend with groups available: invite button, inactive while the
            // invite is blocked or already pending.
            if (online && account.CanGroups)
            {
                Button invite = new Button(() => InviteFriendToGroup(uid))
                {
                    name = "phoneFriendInvite_" + uid
                };
                invite.AddToClassList("phone-friend-invite");
                // The inactive state is computed only when the row is built. It reflects a block
                // from GroupInviteBlock or a pending "invite:" entry in groupWaiting at that
                // moment.
                invite.EnableInClassList("is-inactive",
                    GroupInviteBlock(f) != null || groupWaiting.Contains("invite:" + uid));
                VisualElement plate = new VisualElement { pickingMode = PickingMode.Ignore };
                plate.AddToClassList("phone-friends-gold-plate");
                Label plateLabel = new Label(RiftText.Get("friends.invite_group_short")) { pickingMode = PickingMode.Ignore };
                plateLabel.AddToClassList("phone-friends-plate-label");
                plate.Add(plateLabel);
                invite.Add(plate);
                // Keep the click from reaching the row.
                invite.RegisterCallback<ClickEvent>(e => e.StopPropagation());
                actions.Add(invite);
            }
            // Three-dot menu button; the friend menu opens anchored at its centre.
            Button more = null;
            // The button is declared first so its own handler can read it. The menu anchor is the
            // button centre at click time, not at build time.
            more = new Button(() => OpenFriendMenu(uid, more.worldBound.center))
            {
                name = "phoneFriendMore_" + uid, tooltip = RiftText.Get("common.more")
            };
            more.AddToClassList("phone-friend-more");
            disc = new VisualElement { pickingMode = PickingMode.Ignore };
            disc.AddToClassList("phone-friend-more-disc");
            // Three dots in a row.
            for (int i = 0; i < 3; i++)
            {
                VisualElement ellipsisDot = new VisualElement { pickingMode = PickingMode.Ignore };
                ellipsisDot.AddToClassList("phone-friend-more-dot");
                disc.Add(ellipsisDot);
            }
            more.Add(disc);
            more.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            actions.Add(more);
        }

        /// <summary>
        /// host names the list the row belongs to; only "outgoingRequests" gets the awaiting
        /// treatment.
        /// </summary>
        private void PhoneRequestRow(VisualElement row, FriendInfo f, string host)
        {
            if (phoneFriendsUid == null) return;
            VisualElement body = row.Q<VisualElement>("friendRow");
            if (body == null) return;
            // Same compact rank line as the found-friend card.
            PhoneCompactRow(body);
            body.AddToClassList("phone-request-row");
            // Request rows format the rating with Points instead of the N0 format used in friend
            // rows.
            row.Q<Label>("friendRating").text = "· " + Points(f.rating);
            // Outgoing requests: dimmed, with an awaiting note in the text column.
            if (host == "outgoingRequests")
            {
                body.AddToClassList("phone-request-waiting");
                Label awaiting = new Label(RiftText.Get("friends.request.awaiting")) { pickingMode = PickingMode.Ignore };
                awaiting.AddToClassList("phone-friend-waiting");
                // The awaiting note is added only when the row has a friend-copy text column.
                body.Q<VisualElement>(null, "friend-copy")?.Add(awaiting);
            }
            // Accept: check mark plus translated label instead of the button text.
            Button accept = row.Q<Button>("friendAccept_" + f.uid);
            if (accept != null)
            {
                // Clears the button's own text, so only the check mark and the translated caption
                // remain.
                accept.text = "";
                accept.AddToClassList("phone-friend-accept");
                // The label shrinks from 20px down to 16px when it does not fit beside the mark.
                PassDoneMark mark = new PassDoneMark();
                mark.AddToClassList("phone-friend-accept-mark");
                accept.Add(mark);
                Label caption = new Label(RiftText.Get("friends.accept")) { pickingMode = PickingMode.Ignore };
                caption.AddToClassList("phone-friend-accept-label");
                accept.Add(caption);
                // Fitting is deferred through the scheduler after each geometry change, so it
                // reads settled sizes of the mark and the caption.
                accept.RegisterCallback<GeometryChangedEvent>(_ => accept.schedule.Execute(() =>
                {
                    if (caption.panel == null || string.IsNullOrEmpty(caption.text)) return;
                    IResolvedStyle ms = mark.resolvedStyle;
                    // The available zone is the button's content width minus the mark's width and
                    // horizontal margins.
                    float zone = accept.contentRect.width - mark.layout.width - ms.marginLeft - ms.marginRight;
                    float small = caption.resolvedStyle.fontSize;
                    if (float.IsNaN(zone) || zone < 10f || float.IsNaN(small) || small < 1f) return;
                    float textWidth = caption.MeasureTextSize(caption.text, 0f, VisualElement.MeasureMode.Undefined,
                        0f, VisualElement.MeasureMode.Undefined).x;
                    if (float.IsNaN(textWidth) || textWidth < 1f) return;
                    // Scales the width measured at the current font size to 20px. Example: 80px at
                    // 16px gives 100px at 20px. A zone of 120 keeps 20. A zone of 90 fails the 100
                    // <= 89 test, so the size becomes Max(16, Floor(20*88/100*2)/2) = 17.5.
                    float fittedAt20 = textWidth * 20f / small;
                    float target = fittedAt20 <= zone - 1f ? 20f : Mathf.Max(16f, Mathf.Floor(20f * (zone - 2f) / fittedAt20 * 2f) / 2f);
                    // The size is written only when it moves by more than a quarter pixel. Once
                    // the size is stable, the next geometry event leaves it unchanged and the
                    // refitting settles.
                    if (Mathf.Abs(target - small) > 0.25f) caption.style.fontSize = target;
                }));
            }
        }

        private void PhoneFoundRow(FriendInfo f)
        {
            if (phoneFriendsUid == null) return;
            // Only the rating is restyled; the found row's compact layout was set in
            // BindPhoneFriends.
            Find<VisualElement>("foundFriendRow").Q<Label>("friendRating").text = "· " + Points(f.rating);
        }

        // Bullet "Title · n" headings.
        private void PhoneFriendsSections(int incoming, int outgoing, int blocked)
        {
            if (phoneFriendsUid == null) return;
            // A count of zero drops the suffix. For example, 3 gives "<title> · 3" and 0 gives
            // "<title>".
            string Title(string key, int n)
                => RiftText.Get(key) + (n > 0 ? " · " + n.ToString("N0", RiftText.Culture) : "");
            phoneFriendsIncomingHead.Q<Label>()!.text = Title("friends.requests.incoming", incoming);
            phoneFriendsOutgoingHead.Q<Label>()!.text = Title("friends.requests.outgoing", outgoing);
            phoneFriendsBlockedHead.Q<Label>()!.text = Title("friends.blocked", blocked);
            // The blocked heading hides together with the blocked title.
            phoneFriendsBlockedHead.EnableInClassList("is-hidden",
                Find<Label>("blockedTitle").ClassListContains("is-hidden"));
        }

        private void PhoneFriendsGroupChanged()
        {
            // Invite states are computed only when rows are built, so a group change triggers a
            // list refresh, but only while the Friends dialog is the open one.
            if (phoneFriendsUid == null || dialog != "friendsPanel") return;
            RefreshFriendList();
        }
    }
}
