/*
 * Handles a Unity account client's consent posting, account deletion, restore and start-over, the
 * event shop, feedback, the friends list and the notify socket with its latency samples. Public
 * methods check Busy or a per-feature flag, then start a coroutine that posts through Http with a
 * callback capturing the status code and parsed body. The coroutine updates Snapshot or Friends,
 * raises Changed or FriendsChanged, and passes the caller null or a message. TickFriends drives
 * the periodic work: a reset on token change, draining and pinging the notify channel,
 * reconnecting with growing pauses, and the friends, chat and group ticks. friendsSession and
 * friendsVersion let late replies be dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using BrineTix.Core;
using BrineTix.Diagnostics;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.Networking;

namespace BrineTix
{
    public sealed partial class AccountClient : MonoBehaviour
    {
        /// <summary>
        /// Posts the accepted privacy version and marketing choice, with consentSending true while
        /// the request runs. status stays 0 when the callback never runs, which the log lines
        /// report as no connection. With fromDevice false, a 200 adopts the server's marketing
        /// value and calls SendConsent. With it true, ConsentPolicy.ClearUnsent decides whether the
        /// stored choice is marked sent, and a 200 it does not clear leads to SendConsent.
        /// </summary>
        IEnumerator PostConsent(string version,bool marketing,bool fromDevice)
        {
            consentSending=true;
            long status=0;
            AccountConsent reply=null;
            string error=null;
            yield return Http("/api/account/consent",new ConsentRequest{privacyVersion=version,marketing=marketing},
                (body,code)=>{status=code;reply=Parse<AccountConsent>(body);
                    if(code!=200)error=Parse<AccountReply>(body)?.error;});
            consentSending=false;
            // The snapshot's consent is replaced only when the server accepted, the reply parsed
            // and a snapshot is loaded.
            if(status==200&&reply!=null&&Snapshot!=null)Snapshot.consent=reply;

            if(!fromDevice)
            {
                // Устройство идёт по ответу сервера, а не по тому, что отправило.
                if(status==200&&reply!=null&&!PrivacyConsent.Unsent)
                    PrivacyConsent.AdoptServerMarketing(reply.marketing);
                // The log shows the marketing value the server returned, or the value sent when
                // the reply did not parse.
                if(status==200)
                {
                    Debug.Log($"[Consent] acceptance sent: privacy {version}, marketing "+
                        $"{(reply?.marketing??marketing).ToString().ToLowerInvariant()} from the server (200)");
                    SendConsent();
                }
                else Debug.LogWarning($"[Consent] acceptance not sent ({(status==0?"no connection":status.ToString())}"+
                    $"{(string.IsNullOrEmpty(error)?"":": "+error)}); decided again after the next bootstrap");
            }
            else
            {
                // ClearUnsent gets the status, the values this request sent and the values
                // PrivacyConsent holds now; only a true result marks the stored consent sent.
                if(BrineTix.Core.ConsentPolicy.ClearUnsent(status,version,marketing,
                    PrivacyConsent.AcceptedVersion,PrivacyConsent.Marketing))
                {
                    PrivacyConsent.MarkSent();
                    Debug.Log($"[Consent] sent: privacy {version}, marketing {marketing.ToString().ToLowerInvariant()} (200)");
                }
                else if(status==200) SendConsent();
                else Debug.LogWarning($"[Consent] not sent ({(status==0?"no connection":status.ToString())}"+
                    $"{(string.IsNullOrEmpty(error)?"":": "+error)}); retried after the next bootstrap");
            }
            // Changed fires on every outcome, so listeners see consentSending return to false.
            Changed?.Invoke();
        }
        /// <summary>
        /// Both members key off PendingDeletionAt alone: the email reads as empty whenever no
        /// deletion date is set, whatever pendingDeletionEmail holds.
        /// </summary>
        public bool DeletionPending=>!string.IsNullOrEmpty(PendingDeletionAt);
        public string PendingDeletionEmail=>DeletionPending?pendingDeletionEmail:"";
        // Гость с серверным ключом, но без живого токена.
        public bool KeptGuestKey=>string.IsNullOrEmpty(credentials.token)&&
            !string.IsNullOrEmpty(credentials.guestSecret);
        /// <summary>
        /// Returns false, changing nothing, while busy or without a kept guest key. The nickname
        /// falls back in three steps, each used only if the one before fails ValidKnownNickname:
        /// the name saved under storageKey+".nickname", the localized term.guardian text, then the
        /// literal Guardian.
        /// </summary>
        public bool ResumeKeptGuest()
        {
            if(Busy||!KeptGuestKey)return false;
            string name=PlayerPrefs.GetString(storageKey+".nickname","");
            if(!ValidKnownNickname(name))name=RiftText.Get("term.guardian");
            if(!ValidKnownNickname(name))name="Guardian";
            return UseGuest(name);
        }
        public bool DeletionConfirmed(string typed)
        {
            // An empty or blank entry never confirms. With a nickname the entry must match it;
            // without one it may match DeletionWord or DeletionWordLatin. Both sides go through
            // DeletionKey and compare ignoring case, so É typed as E plus a combining accent
            // equals a precomposed É.
            string k=DeletionKey(typed);
            return k!=""&&(HasNickname
                ?string.Equals(k,DeletionKey(Nickname),StringComparison.OrdinalIgnoreCase)
                :string.Equals(k,DeletionWord,StringComparison.OrdinalIgnoreCase)||
                 string.Equals(k,DeletionWordLatin,StringComparison.OrdinalIgnoreCase));
        }
        // Одна и та же буква может прийти и одним кодом, и парой буква плюс знак;
        // без нормализации одинаковые слова сравнивались бы как разные.
        static string DeletionKey(string value)
        {
            value=(value??"").Trim();
            // Normalize throws ArgumentException on malformed text such as an unpaired surrogate;
            // the trimmed string is then compared as it stands.
            try{value=value.Normalize(NormalizationForm.FormC);}catch(ArgumentException){}
            return value;
        }
        public static string DeletionDate(string iso)
        {
            // A time without a zone is taken as UTC, shown in the device's local zone with the
            // culture's short date and time pattern; text that does not parse comes back
            // unchanged.
            return DateTime.TryParse(iso,System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var when)
                ?when.ToLocalTime().ToString("g",RiftText.Culture):iso;
        }
        /// <summary>
        /// completed receives either an error with null, or null with the server's deletion time; a
        /// busy client answers at once with no request.
        /// </summary>
        public void RequestDeletion(string confirm,Action<string,string> completed)
        {
            if(Busy)
            {
                completed("Подождите завершения запроса.",null);
                return;
            }
            StartCoroutine(DeletionRoutine(confirm,completed));
        }
        IEnumerator DeletionRoutine(string confirm,Action<string,string> completed)
        {
            Busy=true;DeletionReply reply=null;long status=0;
            yield return Http("/api/account/delete",new DeletionRequest{confirm=confirm},
                (body,code)=>{reply=Parse<DeletionReply>(body);status=code;});
            // Anything but a 200 carrying deletionAt fails. The message prefers the server's error
            // text, then a rate-limit text for 429, then a generic connection text.
            if(status!=200L||string.IsNullOrEmpty(reply?.deletionAt))
            {Busy=false;completed(!string.IsNullOrEmpty(reply?.error)?reply.error
                :status==429L?"Слишком много запросов. Повторите позже.":"Не удалось связаться с сервером.",null);Changed?.Invoke();yield break;}
            // On success the session is dropped and nextProbe becomes positive infinity, so no
            // check of the current time against it passes until another routine sets it.
            ForgetSession(true);
            Busy=false;nextProbe=float.PositiveInfinity;
            completed(null,reply.deletionAt);
        }
        public void RestoreAccount(Action<string> completed)
        {
            if(Busy){completed("Подождите завершения запроса.");return;}
            StartCoroutine(RestoreRoutine(completed));
        }
        IEnumerator RestoreRoutine(Action<string> completed)
        {
            Busy=true;AccountReply reply=null;long status=0;
            yield return Http("/api/account/restore",new AccountRequest(),
                (body,code)=>{reply=Parse<AccountReply>(body);status=code;});
            // Only a 200 goes on to Bootstrap; then completed gets null if the client became
            // Ready, otherwise the current Status text, and nextProbe moves 20 seconds ahead.
            if(status!=200){Busy=false;completed(string.IsNullOrEmpty(reply?.error)?"Не удалось связаться с сервером.":reply.error);Changed?.Invoke();yield break;}
            yield return Bootstrap();
            Busy=false;nextProbe=Time.unscaledTime+20f;
            completed(Ready?null:Status);
            Changed?.Invoke();
        }
        public void StartOver(Action completed)
        {
            // completed still runs when nothing starts, so each call gets exactly one callback.
            if(Busy||!DeletionPending){completed();return;}
            StartCoroutine(StartOverRoutine(completed));
        }
        IEnumerator StartOverRoutine(Action completed)
        {
            Busy=true;
            if(!string.IsNullOrEmpty(credentials.token))
                yield return Http("/api/auth/logout",new AccountRequest(),(body,status)=>{});
            ForgetSession(false);pendingDeletionEmail="";
            Busy=false;nextProbe=float.PositiveInfinity;
            completed();
            Changed?.Invoke();
        }
        void EnterDeletionPending(AccountBootstrap snapshot)
        {
            // Leaves neither Ready nor NeedsSignIn set, keeping only the deletion date, the email
            // if the profile marks it verified, and the nickname. The nickname is saved under the
            // key ResumeKeptGuest reads. snapshot.profile must be non-null here.
            ResetFriends();
            Snapshot=null;Ready=NeedsSignIn=false;
            EmailAvailable=snapshot.capabilities?.emailLogin==true;
            PendingDeletionAt=snapshot.deletionAt;
            pendingDeletionEmail=snapshot.profile.emailVerified?snapshot.profile.email??"":"";
            Nickname=snapshot.profile.nickname;
            PlayerPrefs.SetString(storageKey+".nickname",Nickname);PlayerPrefs.Save();
            Status="Аккаунт ожидает удаления";
        }
        /// <summary>
        /// EventOwnable adds EventEmotion to the cosmetic categories; BuyEventItem confirms ownable
        /// offers by their owned flag and others by their bought count.
        /// </summary>
        public static bool EventCosmetic(RiftEventOffer offer)
            =>offer!=null&&Array.IndexOf(EventCosmeticCategories,offer.category)>=0;
        public static bool EventOwnable(RiftEventOffer offer)
            =>EventCosmetic(offer)||offer!=null&&offer.category==EventEmotion;
        public RiftEventState Event
        {
            // An event with an empty id counts as none, so callers need only a null check.
            get{var e=Snapshot?.@event;return string.IsNullOrEmpty(e?.id)?null:e;}
        }
        public bool EventShown
        {
            get{var e=Ready?Event:null;return e!=null&&(e.status==EventActive||e.status==EventShopOnly);}
        }
        public bool EventLoading{get;private set;}
        /// <summary>Event coins are exchanged in whole lots of the exchange offer's price.</summary>
        public static int EventLot(RiftEventState e)
            =>(int)Math.Max(1,Math.Min(int.MaxValue,e?.offers?.Find(o=>o.category==EventExchange)?.price??1));
        /// <summary>The largest spend that goes through unconfirmed: the shop's 1000 coins, never more
        /// than the balance.</summary>
        public static long ConfirmBelow(long balance)=>Math.Max(0,Math.Min(balance,1000L));

        /// <summary>
        /// Stores a passed state into a loaded snapshot, then registers the current event's
        /// cosmetic offers with ProfileCatalog. Rarity is clamped to 0..4; title, frame and banner
        /// get their own description and any other cosmetic category gets the avatar text. With no
        /// snapshot the passed state is dropped; with no cosmetic offers the catalog is not
        /// touched.
        /// </summary>
        void NoteEvent(RiftEventState state=null)
        {
            if(state!=null&&Snapshot!=null)Snapshot.@event=state;
            var e=Event;
            if(e?.offers==null)return;
            var items=e.offers.Where(EventCosmetic).Select(o=>new ProfileCosmetic(
                o.id,o.category,o.name,"Лавка ивента «"+e.name+"»",Mathf.Clamp(o.rarity,0,4),
                o.category=="title"?"Титул ивента в честь выхода игры."
                :o.category=="frame"?"Рамка ивента в честь выхода игры."
                :o.category=="banner"?"Баннер ивента в честь выхода игры."
                :"Аватар ивента в честь выхода игры.",true,true)).ToArray();
            if(items.Length!=0)ProfileCatalog.SetEventCosmetics(items);
        }
        public void LoadEvent(Action<string> complete=null)
        {
            // A call while a load runs returns without calling complete, so only the first caller
            // is answered.
            if(!Ready){complete?.Invoke("Дождитесь соединения с сервером.");return;}
            if(EventLoading)return;
            StartCoroutine(LoadEventRoutine(complete));
        }
        IEnumerator LoadEventRoutine(Action<string> complete)
        {
            EventLoading=true;RiftEventState state=null;long status=0;string error=null;
            yield return Http("/api/event",null,
                (body,code)=>{status=code;
                    if(code==200)state=Parse<RiftEventState>(body);
                    else error=Parse<AccountReply>(body)?.error;});
            EventLoading=false;
            // A load counts only when a 200 brings a state with an id; the coin balance in
            // progress is then taken from it. Changed fires on every outcome.
            bool ok=status==200&&state!=null&&!string.IsNullOrEmpty(state.id);
            if(ok){NoteEvent(state);if(Snapshot?.progress!=null)Snapshot.progress.riftCoins=state.riftCoins;}
            Changed?.Invoke();
            complete?.Invoke(ok?null:error??"Не удалось загрузить ивент. Проверьте соединение.");
        }
        public bool EventGoalRewardUnseen
        {
            get{var r=Ready?Event?.goal?.reward:null;return r!=null&&r.granted&&!r.seen;}
        }

        public void MarkEventGoalSeen(Action<string> complete=null)
        {
            // A call while a seen-mark is sending gets the same not-connected message as an
            // offline one.
            if(!Ready||eventGoalSeenSending){complete?.Invoke("Дождитесь соединения с сервером.");return;}
            StartCoroutine(EventGoalSeenRoutine(complete));
        }
        IEnumerator EventGoalSeenRoutine(Action<string> complete)
        {
            eventGoalSeenSending=true;RiftEventState state=null;long status=0;string error=null;
            yield return Http("/api/event/goal/seen",new RiftEventGoalSeenRequest(),(body,code)=>{
                status=code;
                if(code==200)state=Parse<RiftEventState>(body);
                else error=Parse<AccountReply>(body)?.error;});
            eventGoalSeenSending=false;
            bool ok=status==200&&state!=null&&!string.IsNullOrEmpty(state.id);
            // Unlike LoadEventRoutine, Changed fires here only on success.
            if(ok){NoteEvent(state);Changed?.Invoke();}
            complete?.Invoke(ok?null:error??"Нет ответа сервера. Попробуйте ещё раз.");
        }
        public void BuyEventItem(RiftEventOffer offer,int quantity,Action<RiftEventReply,string> complete)
        {
            var e=Event;
            if(!Ready||Busy||e==null||offer==null){complete(null,"Дождитесь соединения с сервером.");return;}
            // PendingId works on pendingEventBuy with a key of offer id and quantity, such as
            // "hat|2"; EventMutation clears pendingEventBuy once an answer arrives.
            string requestId=PendingId(ref pendingEventBuy,offer.id+"|"+quantity);
            // The check compares with the count before buying: with 3 bought and quantity 2, a
            // non-ownable purchase is done once the refreshed offer shows at least 5.
            int boughtBefore=e.offers.Find(o=>o.id==offer.id)?.bought??0;
            StartCoroutine(EventMutation(new RiftEventBuyRequest
            {
                itemId=offer.id,quantity=quantity,expectedPrice=offer.price,
                requestId=requestId,version=e.version
            },()=>{var now=Event?.offers.Find(o=>o.id==offer.id);
                   return now!=null&&(EventOwnable(offer)?now.owned:now.bought>=boughtBefore+quantity);},complete));
        }
        IEnumerator EventMutation(RiftEventBuyRequest payload,Func<bool> confirmed,Action<RiftEventReply,string> complete)
        {
            // Busy rises and Changed fires before the request so the shop locks at once. status
            // starts at 0, so the loop's first pass always runs; a second runs only after 0 or
            // 5xx, e.g. a 503 is retried and a 409 is not.
            Busy=true;Changed?.Invoke();
            RiftEventReply reply=null;string error=null;long status=0;
            // Одна повторная отправка при обрыве связи или ошибке сервера; тот же
            // requestId, так что покупка не пройдёт дважды.
            for(int attempt=0;attempt<2&&(status==0||status>=500);attempt++)
                yield return Http("/api/event/buy",payload,
                    (body,code)=>{status=code;
                        if(code==200)reply=Parse<RiftEventReply>(body);
                        else error=Parse<AccountReply>(body)?.error;});
            // A usable answer applies progress, coins, crystals and the event state; a 200 whose
            // event is missing or has no id falls back to a full Bootstrap.
            if(status==200&&reply!=null&&reply.@event!=null&&!string.IsNullOrEmpty(reply.@event.id))
            {
                if(Snapshot!=null)
                {
                    if(reply.progress!=null)Snapshot.progress=reply.progress;
                    if(Snapshot.profile!=null){Snapshot.profile.coins=reply.coins;Snapshot.profile.crystals=reply.crystals;}
                }
                NoteEvent(reply.@event);
            }
            else if(status==200)yield return Bootstrap();
            // lost means neither attempt got an answer below 500. Any real answer clears
            // pendingEventBuy; after a loss a Bootstrap runs and the confirmed check picks the
            // message, clearing it only if the purchase shows up.
            bool lost=status==0||status>=500;
            if(!lost)pendingEventBuy=null;
            Busy=false;nextProbe=Time.unscaledTime+20f;
            if(status==409)yield return LoadEventRoutine(null);
            if(lost)
            {
                Busy=true;yield return Bootstrap();
                Busy=false;nextProbe=Time.unscaledTime+20f;
                bool done=confirmed();
                if(done)pendingEventBuy=null;
                error=done?ShopConfirmedAfterLoss:ShopLostAnswer;
            }
            Changed?.Invoke();
            // The reply reaches the caller only on a 200; otherwise the error is the server's
            // text, a loss message or the generic fallback.
            complete(status==200?reply:null,status==200?null:error??"Нет ответа сервера. Попробуйте ещё раз.");
        }
        public static AccountClient Current{get;private set;}
        /// <summary>
        /// Only raises a flag; TickFriendsLoad starts the load on a later tick when its pauses
        /// allow.
        /// </summary>
        public void RefreshFriends()=>friendsWanted=true;
        public void FriendsWindowShown()
        {
            // The time stored here shortens TickFriendsLoad's gap to 3 seconds during the first
            // second after showing; chat is requested only with unread messages and none loaded.
            friendsWindowAt=Time.unscaledTime;
            if(ChatUnread>0&&Chat==null)chatWanted=true;
        }

        public bool FeedbackSending=>feedbackSending;

        void RegisterDiagnostics()=>Current=this;
        /// <summary>
        /// Basic fields are always filled; hardware, resolution, quality, screen and match only
        /// when details is true, and a throwing or missing FeedbackMatch leaves match empty.
        /// </summary>
        public static FeedbackDevice CollectDevice(string screen,bool details)
        {
            var device=new FeedbackDevice{appVersion=Application.version,platform=Application.platform.ToString(),
                language=RiftText.LocaleCode};
            if(!details)return device;
            device.model=SystemInfo.deviceModel;device.os=SystemInfo.operatingSystem;
            device.gpu=SystemInfo.graphicsDeviceName;device.memoryMb=SystemInfo.systemMemorySize;
            device.resolution=Screen.width+"x"+Screen.height;device.quality=GraphicsQuality.Level.ToString();
            device.screen=screen??"";
            // Диагностику матча подмешивает сцена через FeedbackMatch.
            try{device.match=FeedbackMatch?.Invoke()??"";}catch(Exception){device.match="";}
            return device;
        }

        public void SendFeedback(string category,string text,bool attachLog,string screen,Action<FeedbackOutcome> completed)
        {
            // Checks run in order: already sending, then category and a trimmed length from 3 to
            // FeedbackMaxText, then endpoint and token. Without a session the outcome is SignIn
            // when sign-in is needed or no nickname exists, else Offline.
            text=(text??"").Trim();
            if(feedbackSending){completed(FeedbackOutcome.Busy);return;}
            if(Array.IndexOf(FeedbackCategories,category)<0||text.Length<3||text.Length>FeedbackMaxText)
            {completed(FeedbackOutcome.Invalid);return;}
            if(string.IsNullOrEmpty(Endpoint)||string.IsNullOrEmpty(credentials.token))
            {completed(NeedsSignIn||!HasNickname?FeedbackOutcome.SignIn:FeedbackOutcome.Offline);return;}
            // attachLog controls both the log excerpt, capped by FeedbackLogBytes, and the
            // detailed device block.
            var request=new FeedbackRequest{category=category,text=text,
                log=attachLog?RuntimeLogBuffer.Snapshot(FeedbackLogBytes):"",
                device=CollectDevice(screen,attachLog)};
            // The requestId is kept while the same category and text are resent: a retry after
            // Offline reuses it, while edited text gets a fresh one.
            string key=category+"\n"+text;
            if(feedbackRequestId==""||lastFeedbackKey!=key)
            {feedbackRequestId=Guid.NewGuid().ToString();lastFeedbackKey=key;}
            request.requestId=feedbackRequestId;
            StartCoroutine(FeedbackRoutine(request,completed));
        }
        IEnumerator FeedbackRoutine(FeedbackRequest request,Action<FeedbackOutcome> completed)
        {
            feedbackSending=true;long status=0;
            yield return Http("/api/feedback",request,(body,code)=>{status=code;});
            feedbackSending=false;
            // 200 is Sent, 429 RateLimited, 400 and 413 Invalid, 401 and 409 SignIn; anything
            // else, including no answer, is Offline.
            var outcome=status==200?FeedbackOutcome.Sent:status==429?FeedbackOutcome.RateLimited
                :status==400||status==413?FeedbackOutcome.Invalid
                :status==401||status==409?FeedbackOutcome.SignIn:FeedbackOutcome.Offline;
            // Новый отзыв должен получить новый requestId.
            if(outcome==FeedbackOutcome.Sent){feedbackRequestId="";lastFeedbackKey="";}
            completed(outcome);
        }

        public FriendsSnapshot Friends{get;private set;}
        public bool FriendsLoading{get;private set;}
        /// <summary>
        /// Counts the loaded list's incoming requests, falling back to the bootstrap count, then 0.
        /// </summary>
        public int FriendRequests=>Friends!=null?Friends.incoming.Length:Snapshot?.friendRequests??0;
        public bool CanFriends=>Ready&&Snapshot?.capabilities?.friends==true;
        public string Uid=>Snapshot?.profile?.uid??"";
        public bool NotifyReady=>notify!=null&&notifyReady;

        public event Action FriendsChanged;
        static string FriendFailure(long status)=>status==429?"Слишком много запросов. Попробуйте через минуту":status==404
            ?"Сервер ещё не обновлён: друзья появятся после перезапуска сервера с новой сборкой."
            :"Нет ответа сервера. Попробуйте ещё раз.";
        // Неполный ответ сервера не должен дойти до окна и уронить его чтением списка.
        static FriendsSnapshot Whole(FriendsSnapshot s)
        {
            // Null arrays become empty ones and a null relation becomes empty text; the same
            // object is returned.
            s.friends??=new FriendInfo[0];s.incoming??=new FriendInfo[0];
            s.outgoing??=new FriendInfo[0];s.relation??=""; return s;
        }
        void LimitedFriends(long status)
        {
            // A 429 pauses automatic list loads for 60 seconds; the lookup, profile and command
            // routines set the same pause directly.
            if(status==429)friendsQuietUntil=Time.unscaledTime+60f;
        }
        void TickFriendsLoad()
        {
            // Example: the window is shown at 100 s and the last load started at 98 s. At 100.5 s
            // the 3 second gap to 101 s has not passed; from 101 s the window is a second old, the
            // gap is 10 seconds and the next load waits until 108 s.
            if(!friendsWanted||!CanFriends||FriendsLoading)return;
            float now=Time.unscaledTime;
            // Сразу после открытия окна список можно перечитывать чаще.
            if(now<friendsQuietUntil||now<friendsLoadStartedAt+(now-friendsWindowAt<1f?3f:10f))return;
            // The flag clears as the load starts, so a refresh asked for during it triggers
            // another load afterwards.
            friendsWanted=false;friendsLoadStartedAt=now;
            StartCoroutine(LoadFriends());
        }
        // Сессия и версия: если пока шёл запрос, сменился аккаунт или команда
        // уже принесла свежий список, старый ответ не применяется.
        IEnumerator LoadFriends()
        {
            FriendsLoading=true;
            int session=friendsSession,version=friendsVersion;
            presenceWhileLoading.Clear();
            FriendsSnapshot snapshot=null;string error=null;long status=0;
            yield return Http("/api/friends",null,
                (body,code)=>{status=code;
                    if(code==200)snapshot=Parse<FriendsSnapshot>(body);
                    else error=Parse<AccountReply>(body)?.error;});
            // A changed session leaves all state alone; ResetFriends has already cleared
            // FriendsLoading.
            if(session!=friendsSession)yield break;
            FriendsLoading=false;
            LimitedFriends(status);
            // When a command bumped the version, the stale reply is dropped but the load still
            // ends and FriendsChanged fires.
            if(version==friendsVersion)
            {
                if(status==200&&snapshot!=null)
                {
                    var before=Friends;
                    Friends=Whole(snapshot);FriendsError="";
                    friendsLoadedAt=Time.unscaledTime;
                    // The sound plays only when a later load shows an incoming uid missing from
                    // the previous list, never on the first load.
                    if(before!=null&&Array.Exists(Friends.incoming,r=>!Array.Exists(before.incoming,o=>o.uid==r.uid)))
                        GameAudio.Play("ui_notify",1f);
                    // Статусы, пришедшие по каналу уведомлений во время загрузки, новее ответа.
                    foreach(var friend in Friends.friends)
                        if(presenceWhileLoading.TryGetValue(friend.uid,out var presence))friend.status=presence;
                }
                else FriendsError=error??(status==0?"Не удалось загрузить список друзей. Проверьте соединение.":FriendFailure(status));
            }
            FriendsChanged?.Invoke();
        }

        public void FindFriend(string uid,Action<FriendLookup> completed)
        {
            if(!CanFriends){completed(new FriendLookup{error="Дождитесь соединения с сервером."});return;}
            StartCoroutine(FindFriendRoutine(uid,completed));
        }
        IEnumerator FindFriendRoutine(string uid,Action<FriendLookup> completed)
        {
            FriendLookup reply=null;string error=null;long status=0;
            yield return Http("/api/friends/find",new FriendUidRequest{uid=uid},
                (body,code)=>{status=code;
                    if(code==200)reply=Parse<FriendLookup>(body);
                    else error=Parse<AccountReply>(body)?.error;});
            if(status==429)friendsQuietUntil=Time.unscaledTime+60f;
            // A lookup succeeds only when a 200 carries a player with a uid; otherwise a
            // FriendLookup holding just an error is returned.
            completed(status!=200||reply?.player==null||string.IsNullOrEmpty(reply.player.uid)
                ?new FriendLookup{error=error??FriendFailure(status)}:reply);
        }

        public void FriendProfile(string uid,Action<FriendProfileReply> completed)
        {
            if(!CanFriends){completed(new FriendProfileReply{error="Дождитесь соединения с сервером."});return;}
            StartCoroutine(FriendProfileRoutine(uid,completed));
        }
        IEnumerator FriendProfileRoutine(string uid,Action<FriendProfileReply> completed)
        {
            FriendProfileReply reply=null;string error=null;long status=0;
            yield return Http("/api/friends/profile",new FriendUidRequest{uid=uid},
                (body,code)=>{status=code;
                    if(code==200)reply=Parse<FriendProfileReply>(body);
                    else error=Parse<AccountReply>(body)?.error;});
            if(status==429)friendsQuietUntil=Time.unscaledTime+60f;
            // 403 или 404 - связь изменилась (удалили из друзей, закрыли профиль): список перечитывается.
            if(status==403||status==404)RefreshFriends();
            completed(status!=200||reply?.progress==null||string.IsNullOrEmpty(reply.uid)
                ?new FriendProfileReply{error=error??FriendFailure(status)}:reply);
        }

        // Команда сама приносит свежий список, а новая версия отменяет устаревший ответ загрузки.
        public void FriendCommand(string action,string uid,Action<string> completed)
        {
            if(!CanFriends){completed("Дождитесь соединения с сервером.");return;}
            StartCoroutine(FriendCommandRoutine(action,uid,completed));
        }
        IEnumerator FriendCommandRoutine(string action,string uid,Action<string> completed)
        {
            // friendsCommands counts commands in flight; after a session change the decrement is
            // skipped because ResetFriends has set it to zero.
            int session=friendsSession;
            FriendsSnapshot snapshot=null;string error=null;long status=0;
            friendsCommands++;
            yield return Http("/api/friends/"+action,new FriendUidRequest{uid=uid},
                (body,code)=>{status=code;
                    if(code==200)snapshot=Parse<FriendsSnapshot>(body);
                    else error=Parse<AccountReply>(body)?.error;});
            if(session!=friendsSession){completed("Аккаунт изменился. Повторите действие.");yield break;}
            friendsCommands--;
            if(status==429)friendsQuietUntil=Time.unscaledTime+60f;
            if(status==200&&snapshot!=null)
            {
                // Clearing friendsWanted drops a queued reload, since this reply is the newest
                // list.
                friendsVersion++;friendsCommandAt=Time.unscaledTime;friendsWanted=false;
                Friends=Whole(snapshot);FriendsError="";
                friendsLoadedAt=Time.unscaledTime;FriendsChanged?.Invoke();
                completed(null);
            }
            else
            {
                // Заявка или друг уже не те: список перечитывается.
                if(status==404||status==409)RefreshFriends();
                completed(error??FriendFailure(status));
            }
        }

        public void SetActivity(bool battle)
        {
            activityBattle=battle;
            SendActivity();
        }
        void SendActivity()
        {
            int value=activityBattle?1:0;
            // Nothing is sent before the channel is ready or when the value equals the last one
            // sent; 1 is battle, 0 menu and -1 means nothing is known to be sent.
            if(!NotifyReady||activitySent==value)return;
            activitySent=value;
            notify.Send(activityBattle?"{\"type\":\"activity\",\"value\":\"battle\"}":"{\"type\":\"activity\",\"value\":\"menu\"}");
        }
        void CloseNotify()
        {
            // Readiness is read before clearing so chat and group learn whether a ready channel
            // was lost; zeroing latencyCount makes LatencyMilliseconds return -1 until new samples
            // arrive.
            bool wasReady=notifyReady;
            notify?.Dispose();
            notify = null;notifyReady=false;
            latencyCount=0;
            ChatChannelLost(wasReady);
            GroupChannelLost(wasReady);
        }

        public bool LatencyProbe{get;set;}
        void NoteLatency(int ms,float now)
        {
            // latencyNext is the slot written next; once latencyCount reaches 5 each new sample
            // overwrites the oldest.
            latencyRing[latencyNext]=ms;latencyAt[latencyNext]=now;
            latencyNext=(latencyNext+1)%5;
            if(latencyCount<5)latencyCount++;
        }
        // Медиана последних замеров не старше минуты; -1, если таких нет.
        public int LatencyMilliseconds
        {
            get
            {
                float now=Time.unscaledTime;
                int count=0;
                for(int i=0;i<latencyCount;i++)
                {
                    // Walks from newest to oldest, the +10 keeping the index non-negative: with
                    // latencyNext 2 the slots are 1, 0, 4, 3, 2. The walk stops at the first
                    // sample over 60 seconds old.
                    int slot=(latencyNext-1-i+10)%5;
                    if(now-latencyAt[slot]>60f)break;
                    latencySorted[count++]=latencyRing[slot];
                }
                if(count==0)return -1;
                Array.Sort(latencySorted,0,count);
                // An even count averages the middle pair rounding up: 40 and 45 give (40+45+1)/2 =
                // 43.
                return count%2==1?latencySorted[count/2]
                    :(latencySorted[count/2-1]+latencySorted[count/2]+1)/2;
            }
        }
        void ResetFriends(bool tokenOnly=false)
        {
            // Bumping friendsSession and friendsVersion makes each friends routine still in flight
            // drop its reply; the token is stored so TickFriends can spot the next change.
            CloseNotify();
            friendsToken=credentials.token;
            notifyFailures=0;notifyRetryAt=0f;
            friendsSession++;friendsVersion++;
            friendsWanted=false;friendsCommands=0;
            friendsLoadStartedAt=friendsCommandAt=-100f;
            friendsQuietUntil=0f;
            FriendsLoading=false;FriendsError="";
            presenceWhileLoading.Clear();
            bool had=Friends!=null;
            Friends=null;
            if(had)FriendsChanged?.Invoke();
            ResetChat();
            if(tokenOnly)GroupAfterTokenChange();
            else ResetGroup();
        }
        void TickFriends()
        {
            // A token change resets friends and chat but sends the group through
            // GroupAfterTokenChange instead of ResetGroup.
            if(friendsToken!=credentials.token)ResetFriends(true);
            float now=Time.unscaledTime;
            if(notify!=null)
            {
                // notify is rechecked on each pass and after the loop because handling a message
                // may close it.
                while(notify!=null&&notify.messages.TryDequeue(out var message))
                {
                    notifyHeardAt=now;
                    HandleNotify(message);
                }
                if(notify!=null)
                {
                    int roundTrip=notify.TakeRoundTrip();
                    if(roundTrip>0)NoteLatency(roundTrip,now);
                }
                if(NotifyReady&&now>=notifyPingAt)
                {
                    // Pings every 25 seconds, or every 2 with LatencyProbe; turning the probe on
                    // pulls a distant ping forward to 2 seconds.
                    notifyPingAt=now+(LatencyProbe?2f:25f);
                    notify.Ping();
                }
                else if(NotifyReady&&LatencyProbe&&notifyPingAt>now+2f)notifyPingAt=now+2f;
                // Канал молчит дольше минуты, так и не стал готов или закрылся: переподключение с паузой.
                if((NotifyReady?notifyPongEndpoint==Endpoint&&now-notifyHeardAt>60f:now-notifyStartedAt>NotifyReadyWait)
                   ||notify.Ended&&notify.messages.IsEmpty)
                {
                    // A channel ready for at least NotifyStableSeconds resets the failure count,
                    // so pauses start short again; the index is capped at the last NotifyPauses
                    // entry.
                    if(notifyReady&&now-notifyReadyAt>=NotifyStableSeconds)notifyFailures=0;
                    CloseNotify();
                    notifyRetryAt=now+NotifyPauses[Mathf.Min(notifyFailures,NotifyPauses.Length-1)];
                    notifyFailures++;
                }
            }
            else if(CanFriends&&!string.IsNullOrEmpty(credentials.token)&&now>=notifyRetryAt)
            {
                notify=new NotifyClient();
                notifyReady=false;
                notifyStartedAt=now;
                activitySent=HelloCarriesActivity?(activityBattle?1:0):-1;
                notify.Connect("ws"+Endpoint.Substring(4)+"/notify",credentials.token,activityBattle);
            }
            // The loading, chat and group ticks run on every call whatever the channel state.
            TickFriendsLoad();
            TickChat();
            TickGroup();
        }
    }
}
