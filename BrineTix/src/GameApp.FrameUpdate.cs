/*
 * Runs the per-frame loop of the game's main component. It drains the server message queue and
 * dispatches each message by type to queue, lobby, battle and error handling, then drives either
 * the offline training simulation or the online HUD and overlays. Fields such as token, roomCode,
 * nextReconnect, resumePending, resumeFromMenu and lastStateAt carry the link state between the
 * message loop, the watchdog and the reconnect path. A lost or silent link schedules
 * nextReconnect, which Update later turns into a fresh client sending a resume request; a refused
 * resume either retries or closes the battle. While a network battle is open, room, token and
 * server are stored through BattleSession so the battle can later be resumed from the menu.
 */
namespace BrineTix
{
    using System;
    using System.Linq;
    using Core;
    using Localization;
    using UI;
    using UnityEngine;

    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Per frame the order is: home refresh and presentation, then the server message queue,
        /// then the reconnect timer and link watchdog, then simulation and HUD for an open battle,
        /// then overlays that run on every screen.
        /// </summary>
        private void Update()
        {
            // Every step below is skipped until booted is set.
            if (!booted) return;
            // The account's activity flag follows !home, so it is true whenever the home screen is
            // not shown.
            if (account) account.SetActivity(!home);
            // The home screen is rebuilt only when no modal is open and the text joined from
            // Ready, Busy and Nickname differs from homeStatusKey.
            if (home && account
                && !modal && (homeStatusKey != account.Ready.ToString() + account.Busy + account.Nickname))
                BuildHome();
            UpdateLootPresentation();
            UpdatePresentation();
            FitHomeScreen();
            UpdateTrainingClock();
            if (network != null)
            {
                // The whole queue is drained in one frame; a break stops the drain and is taken
                // after handlers that end the queue, the session or the network.
                while (network.messages.TryDequeue(out var raw))
                {
                    // Messages with this prefix are handled without JSON parsing; the code treats
                    // them as a failure of the connection itself.
                    if (raw.StartsWith("LOCAL_ERROR:"))
                    {
                        // Сеть упала посреди матча — позиции никто не гонит. Только в очереди
                        // разрыв фатален: иначе точно так же висело бы вечное «Противник найден».
                        if (token == "" && queuedFormat > 0)
                        {
                            LeaveQueue(matchId != "" ? RiftText.Get("battle.queue.match_lost") : QueueLostText);
                            break;
                        }
                        // A resume started from the menu that fails while the home screen is still
                        // up has no battle to fall back to, so it is dropped instead of retried.
                        if (resumeFromMenu && home && token != "")
                        {
                            AbandonMenuResume();
                            break;
                        }
                        // Otherwise a retry is scheduled two seconds out; clearing resumePending
                        // makes the next resume a fresh attempt, and nextReconnect above zero
                        // keeps LinkLost true meanwhile.
                        cancelPending = false;
                        resumePending = false;
                        nextReconnect = Time.unscaledTime + 2;
                        // Inside an open battle the toast is skipped, since LinkLost already
                        // reports the outage there.
                        if (!InNetworkBattle)
                            Toast(RiftText.Get("battle.network.reconnecting"));
                        continue;
                    }
                    // Every parsed message counts as a sign of life; WatchBattleLink measures
                    // silence from lastStateAt.
                    lastStateAt = Time.unscaledTime;
                    var response = JsonUtility.FromJson<Response>(raw);

                    // A welcome or state whose balanceVersion differs from the local
                    // Balance.Version ends everything: the network is dropped, the token cleared
                    // so no reconnect fires, the stored session erased and any queue left before
                    // the toast explains why.
                    if ((response.type == "welcome" || response.type == "state")
                        && response.balanceVersion != Balance.Version)
                    {
                        network.Dispose();
                        network = null;
                        token = "";
                        nextReconnect = 0;
                        resumeFromMenu = resumePending = false;
                        BattleSession.Clear();
                        if (queuedFormat > 0) LeaveQueue(null);
                        Toast(RiftText.Get("battle.network.balance_version"));
                        break;
                    }
                    if (response.type == "emote")
                    {
                        ShowBattleEmote(response.playerId, response.emoteId);
                        continue;
                    }
                    if (response.type == "emote_error")
                    {
                        if (!AcceptBattleEmoteError(response.error))
                            Refuse(RiftText.Error(response.error));
                        continue;
                    }
                    if (response.type == "match.found")
                    {
                        OnMatchFound(response);
                        continue;
                    }
                    if (response.type == "match.progress")
                    {
                        OnMatchProgress(response);
                        continue;
                    }
                    if (response.type == "match.cancelled")
                    {
                        // Handlers that return true have closed the match or queue and the drain
                        // stops; false keeps reading.
                        if (OnMatchCancelled(response)) break;
                        continue;
                    }
                    if (response.type == "queued")
                    {
                        // queueHeardAt and queueHeard record that the server confirmed the search;
                        // the wait time is shown only while a format is queued, in the group or
                        // solo display chosen by groupSearch.
                        queueHeardAt = Time.unscaledTime;
                        queueHeard = true;
                        if (queuedFormat > 0 && mainScreen)
                        {
                            if (groupSearch != "") mainScreen.GroupQueued(response.waited);
                            else mainScreen.SoloQueued(response.waited);
                        }
                        continue;
                    }
                    if (response.type == "queue_cancelled")
                    {
                        // search_timeout and maintenance map to their own text; any other reason
                        // leaves the queue with null, so no message is passed.
                        LeaveQueue(response.reason == "search_timeout" ? RiftText.Get("menu.queue.too_long")
                            : response.reason == "maintenance"
                                ? RiftText.Error(response.text) : null);
                        break;
                    }
                    // Before a battle has started, an outdated-balance error goes to
                    // OnBalanceOutdated, whose true result stops the drain.
                    if (response.type == "error" && response.reason == "balance_outdated" && !started)
                    {
                        if (OnBalanceOutdated(response)) break;
                        continue;
                    }
                    // An error while a resume is pending outside any queue goes to OnResumeRefused
                    // only when the battle had started or the resume came from the menu; in other
                    // cases it falls through to the error handling below.
                    if (response.type == "error" && resumePending
                        && token != "" && queuedFormat == 0)
                    {
                        if (started || resumeFromMenu)
                        {
                            if (OnResumeRefused(response.error)) break;
                            continue;
                        }
                    }
                    // This specific error text makes the main screen recheck the server seat; it
                    // does not stop the checks below, so the same error may still be refused
                    // later.
                    if (response.type == "error" && response.error == "У вас идёт бой — вернитесь в него"
                        && mainScreen) mainScreen.RecheckServerSeat();
                    // An error during a search that has not started a battle ends the search. A
                    // positive penalty is applied first; a group search ends without a message,
                    // and one specific error text also records the group search in
                    // account.GroupSearchElsewhere.
                    if (response.type == "error" && queuedFormat > 0 && !started)
                    {
                        if (response.penalty > 0) SetSearchPenalty(response.penalty);
                        if (groupSearch != "")
                        {
                            if (response.error == "Поиск уже идёт на другом устройстве")
                                account.GroupSearchElsewhere = groupSearch;
                            LeaveQueue(null);
                            break;
                        }
                        LeaveQueue(RiftText.Error(response.error));
                        break;
                    }

                    // The reply to a cancel sent after the queue already ended is expected;
                    // cancelPending is cleared and the error is not shown.
                    if (response.type == "error" && queuedFormat == 0
                        && cancelPending && response.error == "Вы не в очереди")
                    {
                        cancelPending = false;
                        continue;
                    }
                    // The server ended the battle; for reason replaced the room code is stored in
                    // BattleSession.ReplacedRoom, and clearing the token with nextReconnect at
                    // zero keeps the reconnect timer off.
                    if (response.type == "aborted")
                    {
                        if (response.reason == "replaced")
                            BattleSession.ReplacedRoom = roomCode;
                        network.Dispose();
                        network = null;
                        token = "";
                        nextReconnect = 0;
                        ReturnHome();
                        Toast(RiftText.Error(response.error));
                        break;
                    }
                    // Any error not caught above clears a pending tavern marker and is shown as a
                    // refusal, then reading continues.
                    if (response.type == "error")
                    {
                        ClearTavernPending();
                        Refuse(RiftText.Error(response.error));
                        continue;
                    }
                    // A welcome has no continue: after taking the session fields it falls through
                    // to the ranked and state handling below, so a welcome carrying state opens
                    // the lobby or battle at once.
                    if (response.type == "welcome")
                    {
                        resumeFromMenu = resumePending = false;
                        if (!string.IsNullOrEmpty(response.mode)) battleMode = response.mode;
                        // Emotes reset only when the token changes, so a resume into the same
                        // session keeps them; slots that fail ProfileCatalog.ValidEmotes become an
                        // array of four null entries.
                        if (token != response.token) ResetBattleEmotes();
                        battleEmoteSlots = ProfileCatalog.ValidEmotes(response.emoteSlots)
                            ? response.emoteSlots : new string[4];
                        playerId = response.playerId;
                        token = response.token;
                        roomCode = response.code;
                        nextReconnect = 0;
                        // A ranked welcome, a casual welcome while a format was queued, or any
                        // welcome during a group search means the search produced this room, so
                        // all search state is cleared.
                        if (response.ranked
                            || ((response.mode == "casual" && queuedFormat > 0) || groupSearch != ""))
                        {
                            queuedFormat = 0;
                            SetGroupSearch("");
                            ClearMatchFound();
                            queueCancelDeadline = 0;
                            searchCancelledInBackground = false;
                            if (mainScreen) mainScreen.SoloSearchEnded();
                        }
                    }
                    if (response.ranked)
                        rankedPlayers = response.capacity;
                    // State for a room that has not started is a lobby: home stays true and only
                    // the lobby panel is updated.
                    if (response.state != null && !response.started)
                    {
                        // Меню комнаты ждёт в «Мирах» — мировую панель не открываем.
                        state = response.state;
                        started = false;
                        home = true;
                        if (mainScreen)
                        {
                            mainScreen.UpdateLobby(response.code, response.state, playerId, response.capacity);
                        }
                        continue;
                    }
                    if (response.state != null)
                    {
                        state = response.state;
                        // mapChanged and wasHome are read before mapIndex and home are
                        // overwritten.
                        bool mapChanged = mapIndex != state.map;
                        bool wasHome = home;
                        mapIndex = state.map;
                        started = response.started;
                        home = false;
                        if (wasHome)
                        {
                            viewedPlayerId = "";
                            ResetBattleResults();
                        }
                        // A new map rebuilds the world; on the same map the camera and
                        // presentation are restored only when entering from home or on a welcome,
                        // so ordinary state ticks leave the camera alone.
                        if (mapChanged)
                            ResetWorld();
                        else if (wasHome || response.type == "welcome")
                        {
                            RestoreCameraView();
                            ApplyPresentation();
                        }

                        // Only the first result with an id is kept; later states carrying a result
                        // do not replace it, and clearing uiKey forces the HUD to rebuild on its
                        // next refresh.
                        if (response.result != null
                            && !string.IsNullOrEmpty(response.result.id)
                            && battleResult == null)
                        {
                            battleResult = response.result;
                            NoteGuardianResult(raw);
                            uiKey = "";
                        }
                        if (!string.IsNullOrEmpty(response.mode)) battleMode = response.mode;

                        // Views are synced before the snapshot, which clears the stored session if
                        // this state ended the battle.
                        SyncViews();
                        NoteBattleSnapshot();
                    }
                }
                // The reconnect timer fires only while a token exists, so a session whose token
                // was cleared is never resumed.
                if (nextReconnect > 0 && Time.unscaledTime >= nextReconnect && token != "")
                    ReconnectBattle();
            }
            WatchBattleLink();

            TickQueueTimeouts();
            if (!home && state != null)
            {
                // The offline simulation advances in fixed steps of 0.1 simulated seconds; in
                // combat each step costs only 0.1/CombatSpeed real seconds, so combat plays
                // faster.
                if (!online && started && simulation != null && !simulation.Paused && state.phase != "ended")
                {
                    accumulator += Time.unscaledDeltaTime;
                    float interval = 0.1f / (state.phase == "combat" ? CombatSpeed : 1);
                    // After a stall the backlog is capped: outside combat the interval is 0.1, so
                    // an accumulator of 0.8 exceeds 0.5 and is reset to 0.1, giving one step
                    // instead of eight.
                    if (accumulator > Mathf.Max(interval, 0.5f)) accumulator = interval;
                    // The phase is read anew on each pass because a step can change it, and the
                    // loop stops as soon as it becomes ended.
                    while (state.phase != "ended" && accumulator >= 0.1f / (state.phase == "combat" ? CombatSpeed : 1))
                    {
                        accumulator -= 0.1f / (state.phase == "combat" ? CombatSpeed : 1);
                        simulation.Step(0.1f);
                        // Saving and syncing run after every step, so a catch-up of several steps
                        // saves several times.
                        SaveTrainingProgress(false);
                        SyncViews();
                    }
                }
                // The in-battle UI runs while a state exists outside home, online or offline.
                ValidateViewedPlayer();
                EnsureBattleResult();
                UpdatePlayersPanel(false);
                ApplyTouchSlop();
                TrackInterfacePointers();
                UpdateBattleBack();

                UpdateHotkeys();
                UpdateRangeView();
                UpdatePlacementInput();
                RefreshHud();
            }
            // These updates run every frame on every screen.
            UpdateArenaReactions();
            UpdateTutorial();
            UpdateAllianceTip();
            UpdateRelicTip();
            UpdateAugmentChoice();
            UpdateTreasurerPlate();
            UpdateTopAugmentsButton();
            UpdateBattleNotices();
            UpdatePingIndicator();
        }

        private void RefreshHud()
        {
            // The HUD refreshes at most every 0.2 s of unscaled time; between refreshes the method
            // returns at once.
            refresh -= Time.unscaledDeltaTime; if (refresh > 0) return; refresh = 0.2f;
            // With the damage panel open only its contents refresh; otherwise the HUD rebuilds
            // only when Key() differs from uiKey and neither settings nor HudRebuildHeld blocks
            // it, and a blocked rebuild is retried next refresh because uiKey stays unchanged.
            if (damageOpen) RefreshDamageContents(); else
            {
                string key = Key(); if (key != uiKey && !settingsOpen && !HudRebuildHeld) { uiKey = key; BuildHud(); }
            }
            // The in-place updates run on every refresh, rebuilt or not, so gold, HP and clocks
            // change without a full rebuild.
            UpdateGoldInPlace();
            UpdateRiftCounterInPlace();
            UpdateHpInPlace();
            UpdateTavernInPlace();
            UpdateClocks();
            UpdateAlliancesInPlace();
        }

        private string SelectedSkillRateKey()
        {
            // Empty when no hero of the viewed player matches selected; the "R" invariant format
            // gives round-trip text independent of the system culture, so the same rate always
            // yields the same key.
            Hero sel = ViewedPlayer?.heroes.Find(x => x.uid == selected);
            return sel == null ? ""
                : HeroBonuses.SkillRateFraction(ViewedPlayer, sel, state.time)
                    .ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fingerprints everything the HUD layout depends on, from the viewed player, phase, wave,
        /// tavern, offers, inventory and heroes to other players' name, alive and connected flags
        /// and the input modes; any change triggers BuildHud, and without a viewed player it is
        /// waiting.
        /// </summary>
        private string Key() => ViewedPlayer == null ? "waiting" :
            ViewedPlayer.id + SelectedSkillRateKey() + (damageOpen ? "damage" : "") + state.phase + started + state.wave + TavernPendingKey() + (ViewedPlayer.hp > 0 ? "alive" : "fallen") +
            (RiftCounterShown ? "rift" : "") +
            ViewedPlayer.tavern + ":" + ViewedPlayer.tavernDiscount + ViewedPlayer.tavernFrozen + ":" + ViewedPlayer.freeRerolls + ":" + ViewedPlayer.relicRerolls + ":" + ViewedPlayer.augments.Count + ViewedPlayer.ready + firstHeroPlaced + movingUid + rangeHeroUid + openAlliance + allianceTip + (allianceTipCard ? "c" : "") +
            string.Join(",", ViewedPlayer.offers) + string.Join(",", ViewedPlayer.inventory) +
            string.Join(",", ViewedPlayer.heroes.Select(h => $"{h.uid}:{h.stars}:{h.bench}:{h.slot}:{h.item}")) +
            string.Join(",", state.players.Select(x => $"{x.name}:{(x.hp > 0 ? 1 : 0)}:{x.connected}")) + Controls.Version.ToString();

        private void Send(Command command)
        {
            // Наблюдатель чужого боя ничего не отправляет даже по нажатию клавиши.
            if (IsSpectating) return;

            // Online, a command during a lost link is refused locally instead of sent; otherwise
            // it goes out as a command request, and nothing is sent while network is null.
            if (online)
            {
                if (LinkLost) { RefuseWithoutLink(); return; }
                network?.Send(new Request { type = "command", command = command });
            }
            else
            {
                // Offline, the simulation applies the command at once; a non-empty result is its
                // refusal text, and progress is saved either way.
                var result = simulation.Act(playerId, command);
                if (result != "") Refuse(RiftText.Error(result));
                SaveTrainingProgress(false);
                SyncViews();
            }
            // Clearing uiKey makes the next HUD refresh rebuild, whichever path ran.
            uiKey = "";
        }

        private void Toast(string text, string kind = null, bool error = false)
        {
            // Главное меню показывает реплику на своём поверхностном сбоку,
            // локальная подсказка поверх перекрывала бы пункты выбора мира.
            if (home && mainScreen && mainScreen.gameObject.activeSelf)
            {
                mainScreen.ShowNotice(text);
                return;
            }
            // Outside the main menu the notice is recorded for four seconds.
            notice = text;
            noticeUntil = Time.unscaledTime + 4;
            // On the home screen without the main menu, a temporary panel and label are created
            // under ui and destroyed after the same four seconds; in battle the text goes to the
            // notices feed with its kind and error flag.
            if (home)
            {
                if (ui)
                {
                    var tip = Box(ui, 390, 780, 820, 60, Panel, "Panel");
                    Destroy(Label(ui, text, 410, 786, 780, 48, 21, Gold, TextAnchor.MiddleCenter).gameObject, 4);
                    Destroy(tip.gameObject, 4);
                }
                return;
            }
            notices.Post(text, Time.unscaledTime, kind, error);
        }

        // Открытая сетевая сессия боя с известной точкой входа.
        private bool InNetworkBattle => online && !home && started && token != "" && state != null;

        /// <summary>
        /// The link counts as lost only inside an open network battle, when there is no client, a
        /// reconnect is scheduled, a resume awaits its answer, or the client reports it is not
        /// connected.
        /// </summary>
        private bool LinkLost => InNetworkBattle
            && (network == null || nextReconnect > 0 || resumePending || !network.Connected);

        /// <summary>
        /// Each reconnect disposes the old client and opens a new one whose first message resumes
        /// roomCode with token and the local map and balance versions; resumePending routes a
        /// server error to OnResumeRefused, and lastStateAt restarts the silence window.
        /// </summary>
        private void ReconnectBattle()
        {
            nextReconnect = 0;
            linkSilent = false;
            network?.Dispose();
            network = new OnlineClient();
            resumePending = true;
            lastStateAt = Time.unscaledTime;
            network.Connect(server, JsonUtility.ToJson(new Request
            {
                type = "resume", code = roomCode, token = token,
                mapVersion = MapCatalog.Version, balanceVersion = Balance.Version,
                accessToken = account?.AccessToken ?? ""
            }));
        }

        // Канал связи только что поднят: окно тишины и таймер пинга теперь отсчитывают
        // от этой точки.
        private void RearmBattleLink()
        {
            lastStateAt = pingArmedAt = Time.unscaledTime;
            linkSilent = false;
        }

        /// <summary>
        /// The link watchdog, run every frame. A battle link that brings no message for
        /// LinkSilenceSeconds is silent, and a resume is asked for on the next frame; a resume
        /// left unanswered is asked again after ResumeRetrySeconds. linkLostSince holds when the
        /// outage began, and -1 while the link is sound.
        /// </summary>
        private void WatchBattleLink()
        {
            // Only an open battle is watched; a finished match may fall quiet.
            if (!InNetworkBattle || state.phase == "ended")
            {
                linkSilent = false;
                linkLostSince = -1;
                return;
            }
            // silence is the time since the last message, reconnect or rearm.
            float now = Time.unscaledTime, silence = now - lastStateAt;
            if (!LinkLost && silence < LinkSilenceSeconds)
            {
                linkLostSince = -1;
                return;
            }
            // linkLostSince is set once per outage and kept across frames until the link is sound
            // again.
            if (linkLostSince < 0) linkLostSince = now;
            // A reconnect already asked for, after a local link error or a silence noticed a
            // frame ago, is left to Update.
            if (linkSilent || nextReconnect > 0
                || silence < (resumePending ? ResumeRetrySeconds : LinkSilenceSeconds)) return;
            // With no resume pending, once silence reaches LinkSilenceSeconds, nextReconnect = now
            // makes Update reconnect next frame; that resets lastStateAt and linkSilent, and an
            // unanswered resume is asked again when silence reaches ResumeRetrySeconds.
            linkSilent = true;
            nextReconnect = now;
        }

        // Команда в потерянном сеансе не имеет куда деться.
        private void RefuseWithoutLink()
        {
            // A pending tavern marker is cleared, an error sound plays and linkNudgeUntil is set
            // 0.6 s ahead.
            ClearTavernPending();
            GameAudio.Play("ui_error", 1f);
            linkNudgeUntil = Time.unscaledTime + 0.6f;
        }

        /// <summary>
        /// Returns true when the session was closed and the message drain must stop, false when a
        /// retry was scheduled.
        /// </summary>
        private bool OnResumeRefused(string error)
        {
            resumePending = false;
            // Two specific error texts are treated as transient: the session is kept and the
            // resume retried two seconds later.
            if (error == "Сервис аккаунтов недоступен" || error == "Слишком много команд")
            {
                nextReconnect = Time.unscaledTime + 2;
                return false;
            }
            // Сеть отвечает ошибкой, а матч клиент уже довёл до полного результата.
            if (!home && state != null && (battleResult != null || state.phase == "ended"))
            {
                network?.Dispose();
                network = null;
                token = "";
                nextReconnect = 0;
                resumeFromMenu = false;
                BattleSession.Clear();
                Toast(RiftText.Get("battle.network.link_closed"));
                return true;
            }
            // Otherwise the battle is closed; two known error texts map to localized messages, and
            // any other goes through RiftText.Error.
            CloseBattleWithoutLink(error == "Комната не найдена"
                    ? RiftText.Get("battle.network.resume_ended") : error == "Сеанс истёк"
                    ? RiftText.Get("battle.network.resume_expired") : RiftText.Error(error));
            return true;
        }

        // Бой закрывается без отправки: отправлять в комнату нечего, это и вызвало разрыв.
        private void CloseBattleWithoutLink(string reason)
        {
            // eliminated and purgeable are read before the session fields are reset.
            bool eliminated = Me != null && Me.hp <= 0;
            bool purgeable = battleMode == "ranked" || battleMode == "casual";
            resumePending = resumeFromMenu = false;
            network?.Dispose();
            network = null;
            token = "";
            nextReconnect = 0;
            linkLostSince = -1;
            BattleSession.Clear();
            // Outside home the normal return path runs; already at home, as after a menu resume,
            // only the online flag and state are dropped.
            if (!home) ReturnHome();
            else { online = false; state = null; started = false; }
            // An eliminated player gets the elimination message instead of reason, and ranked or
            // casual modes add one more line.
            string message = eliminated ? RiftText.Get("battle.network.resume_eliminated") : reason;
            if (purgeable) message += "\n" + RiftText.Get("battle.network.resume_history");
            HomeMessage(RiftText.Get("battle.network.resume_closed_title"), message);
        }

        private void ResumeStoredBattle(BattleSession.Active stored)
        {
            // Skipped without a stored session, before boot, outside home, during a search, or
            // while a client already holds state or a menu resume is running.
            if (stored == null || !booted || !home || queuedFormat > 0
                || (network != null && (state != null || resumeFromMenu))) return;
            // A stored endpoint replaces server, so the resume goes to the endpoint saved with the
            // battle.
            if (!string.IsNullOrEmpty(stored.ServerEndpoint)) server = stored.ServerEndpoint;
            viewedPlayerId = "";
            ResetPlayersPanel();
            network?.Dispose();
            network = null;
            // The view is reset to an empty online session with home still true, so the first
            // battle state from the resume is handled as entering from home.
            online = true;
            started = false;
            firstHeroPlaced = false;
            movingUid = -1;
            ResetCameraGesture();
            HideRange();
            cancelPending = false;
            rankedPlayers = 0;
            state = null;
            roomCode = stored.RoomCode;
            token = stored.Token;
            battleMode = stored.Mode ?? "";
            ResetBattleEmotes();
            // resumeFromMenu marks this path, so a local error abandons it and a refusal reaches
            // OnResumeRefused even though started is false.
            resumeFromMenu = true;
            ReconnectBattle();
            Toast(RiftText.Get("battle.network.resuming"));
        }

        // Состояние не пришло ни разу, видеть такой бой в состоянии «идёт» нельзя:
        // безвозвратное застревание без объяснений хуже явного запрета.
        private void AbandonMenuResume()
        {
            resumeFromMenu = resumePending = false;
            network?.Dispose();
            network = null;
            token = "";
            roomCode = "";
            nextReconnect = 0;
            online = false;
            state = null;
            started = false;
            Toast(RiftText.Get("battle.network.resume_failed"));
        }

        private void NoteBattleSnapshot()
        {
            if (!InNetworkBattle) return;
            // The stored session is cleared once the battle has ended, has a result, or the local
            // player is missing or at zero hp, so a finished battle is never offered for resume.
            if (state.phase == "ended" || battleResult != null || Me == null || Me.hp <= 0)
            { BattleSession.Clear(); return; }
            // Saves are throttled to one per five seconds for the same token; a new token saves at
            // once.
            if (sessionToken == token && Time.unscaledTime - sessionSavedAt < 5f) return;
            sessionSavedAt = Time.unscaledTime;
            sessionToken = token;
            BattleSession.Save(roomCode, token, server, battleMode);
        }

        private void KeepBattleSession()
        {
            // Setting sessionSavedAt to -100 defeats the five-second throttle, so a sound link
            // saves immediately.
            if (InNetworkBattle && !LinkLost) { sessionSavedAt = -100; NoteBattleSnapshot(); }
        }
    }
}
