/*
 * Chooses and drives what hero ultimates, minions and battle startup look like for the game's main
 * behaviour. PlayUltimateVisual picks a visual by hero id and hands unlisted ids to
 * PlayRareEpicUltimate. Both read the player's effect list, where a cast's victims are the hits
 * from the same source that follow it, up to that source's next attack or ultimate.
 * SyncUltimateStates rebuilds lasting buff visuals from hero buffs on each sync. SpawnMinion,
 * NoteMinionAttacks and MinionStrike share minionSides, minionClock, minionFired and strikers to
 * place minions and assign their strikes. Start boots camera, UI, content and account in order,
 * and Training and ResetWorld clear per-battle state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Every colour goes through UltimateColor, so a skin's authored colour replaces the
        /// default passed in. "azar" plays nothing here; its guardian shows up when SpawnMinion
        /// creates its slot-2 minion.
        /// </summary>
        void PlayUltimateVisual(Player p, Hero hero, ActorView actor, Effect fx)
        {
            switch (hero.id)
            {
                case "bran":
                    BranSweepVisual.Begin(actor, CombatRange(p, hero),
                        UltimateColor(p, hero, UltFx.Gold), UltimateVictims(p, fx));
                    break;
                case "fang":
                    FangRageVisual.On(actor, UltimateColor(p, hero, UltFx.Rage)).Trigger();
                    break;
                case "lira":
                    LiraSwiftVisual.On(actor, UltimateColor(p, hero, UltFx.Swift)).Trigger();
                    break;
                case "morr":
                {
                    // The shot ends on the road: RoadDistance searches from the foe's current
                    // distance up to 3.75 beyond it, so a foe at 10 gives a window of 10 to 13.75.
                    // With no matching foe, both ends stay at 0.
                    var map = Catalog.Maps[mapIndex];
                    var foe = p.enemies.Find(e => e.uid == fx.target);
                    var from = foe != null ? foe.distance : 0f;
                    var to = from;
                    if (foe != null)
                        to = UltFx.RoadDistance(map, WorldArt.V(fx.to, 0.15f), from, from + 3.75f);
                    actors.TryGetValue(fx.target, out var victim);
                    // The victim view is passed only while the foe is still alive. It is null when
                    // the target has no actor entry.
                    MorrGraveShotVisual.Begin(actor, WorldArt.V(fx.to, 0.45f), map, to,
                        from, UltimateColor(p, hero, UltFx.Grave), foe != null && foe.hp > 0 ? victim : null);
                    break;
                }
                case "solara":
                    SolaraDawnVisual.Begin(actor, CombatRange(p, hero),
                        UltimateColor(p, hero, UltFx.Dawn), UltimateVictims(p, fx));
                    break;
                case "aelira":
                    AeliraTideVisual.Begin(actor, ElfActors(p, hero), UltimateColor(p, hero, UltFx.Starlight));
                    break;
                case "azar":
                    break;
                default:
                    PlayRareEpicUltimate(p, hero, actor, fx);
                    break;
            }
        }

        void PlayRareEpicUltimate(Player p, Hero hero, ActorView actor, Effect fx)
        {
            var ability = Catalog.Hero(hero.id).ultimateSkill;
            // The visual reaches a quarter further than the ability, so a radius of 2 draws at
            // 2.5. With no ultimate skill the range is 0.
            var range = ability != null ? ability.radius * 1.25f : 0f;
            // focus stays null when the target uid has no actor.
            actors.TryGetValue(fx.target, out var focus);
            switch (hero.id)
            {
                case "taire":
                    var fan = TaireFanVisual.Begin(actor, WorldArt.V(fx.to, 0.7f), range,
                        UltimateColor(p, hero, UltFx.Ice));
                    // The condition is a lambda, so HoldMarks can read the fan's Impacted flag
                    // later rather than its value at cast time.
                    HoldMarks(FreshlySlowed(p, hero), () => fan.Impacted);
                    break;
                case "runa":
                    var moon = RunaMoonVisual.Begin(actor, focus, WorldArt.V(fx.to, 0.45f), range,
                        UltimateColor(p, hero, UltFx.Moon));
                    HoldMarks(FreshlySlowed(p, hero), () => moon.Impacted);
                    break;
                case "vespa":
                    var fog = VespaFogVisual.Begin(actor, WorldArt.V(fx.to, 0.15f), range,
                        ability != null ? ability.duration : 3f, UltimateColor(p, hero, UltFx.Plague));
                    HoldMarks(FreshlySlowed(p, hero), () => fog.Released);
                    break;
                case "aldren":
                    var sun = UltimateColor(p, hero, UltFx.Sun);
                    var hammer = AldrenHammerVisual.Begin(focus, WorldArt.V(fx.to, 0.45f), range, sun);
                    // Each hit target is stopped with the sun colour, and the same ids are then
                    // held until the hammer lands.
                    var aldrenVictims = UltimateVictimIds(p, fx);
                    foreach (var uid in aldrenVictims)
                        NoteStop(uid, sun, false);
                    HoldMarks(aldrenVictims, () => hammer.Impacted);
                    break;
                case "elion":
                    var elionRoots = UltimateColor(p, hero, UltFx.Root);
                    ElionRootsVisual.Begin(actor, Catalog.Maps[mapIndex], elionRoots);
                    // Unlike the other cases, every living enemy is stopped, not only those hit
                    // after the cast.
                    foreach (var enemy in p.enemies)
                        if (enemy.hp > 0) NoteStop(enemy.uid, elionRoots, true);
                    break;
                case "nox":
                    float soulDamage = 0;
                    // Only damage dealt to the cast's own target counts: hits of 40 and 25 on it
                    // give 65, and hits on other enemies add nothing.
                    foreach (var hit in UltimateHits(p, fx))
                        if (hit.target == fx.target) soulDamage += hit.damage;
                    NoxSoulVisual.Begin(actor, focus, WorldArt.V(fx.to, 0.45f), soulDamage,
                        UltimateColor(p, hero, UltFx.Soul));
                    break;
                case "gar":
                    var storm = UltimateColor(p, hero, UltFx.Storm);
                    // Every strike stops its target, but only targets with a live actor reach the
                    // thunder visual, each with its index and count.
                    var strikes = GarrStrikes(p, fx);
                    var garrVictims = new List<(ActorView actor, int index, int count)>();
                    foreach (var stroke in strikes)
                    {
                        NoteStop(stroke.target, storm, false);
                        if (actors.TryGetValue(stroke.target, out var garrActor) && garrActor)
                            garrVictims.Add((garrActor, stroke.index, stroke.count));
                    }
                    GarrThunderVisual.Begin(garrVictims, storm);
                    break;
            }
        }

        // The strikes queued behind this ultimate's cast, in order.
        static List<PendingStrike> GarrStrikes(Player p, Effect cast)
        {
            // Strikes are matched by the cast's uid and sorted by index, so the visual plays them
            // in queue order whatever order p.strikes holds.
            var list = new List<PendingStrike>();
            foreach (var stroke in p.strikes)
                if (stroke.cast == cast.uid) list.Add(stroke);
            list.Sort((a, b) => a.index.CompareTo(b.index));
            return list;
        }

        // Everything the command put on screen between the cast and whatever follows it.
        List<Effect> UltimateHits(Player p, Effect cast)
        {
            var list = new List<Effect>();
            // A cast that is no longer in the effect list yields no hits.
            var index = p.effects.IndexOf(cast);
            if (index < 0) return list;
            // Example: cast by A, hit A→5, hit B→7, hit A→6, attack A, hit A→8 gives the hits on 5
            // and 6. B's effect is skipped and A's attack ends the walk.
            for (var i = index + 1; i < p.effects.Count; i++)
            {
                var effect = p.effects[i];
                if (effect.source != cast.source) continue;
                if (effect.kind == "attack" || effect.kind == "ultimate") break;
                if (effect.kind == "hit") list.Add(effect);
            }
            return list;
        }

        List<int> UltimateVictimIds(Player p, Effect cast)
        {
            var ids = new List<int>();
            // Ids keep the order of their first hit, with no duplicates.
            foreach (var hit in UltimateHits(p, cast))
                if (!ids.Contains(hit.target)) ids.Add(hit.target);
            // With no hits, a non-zero cast target stands in as the only victim.
            if (ids.Count == 0 && cast.target != 0) ids.Add(cast.target);
            return ids;
        }

        /// <summary>
        /// Walks the effects the same way as UltimateHits, but collects distinct actor views. Hits
        /// on uids with no actor or a destroyed one are dropped.
        /// </summary>
        List<ActorView> UltimateVictims(Player p, Effect cast)
        {
            var list = new List<ActorView>();
            var index = p.effects.IndexOf(cast);
            if (index < 0) return list;
            for (var i = index + 1; i < p.effects.Count; i++)
            {
                var effect = p.effects[i];
                if (effect.source != cast.source) continue;
                if (effect.kind == "attack" || effect.kind == "ultimate") break;
                if (effect.kind == "hit" && actors.TryGetValue(effect.target, out var victim) && victim && !list.Contains(victim))
                    list.Add(victim);
            }
            return list;
        }

        // Visual states are owned by the server's effects. Restored actors show them, too.
        void SyncUltimateStates(Player p)
        {
            // Turning ultimate effects off skips every sync, so any existing views are left
            // without samples.
            if (!BattlePreferences.UltimateEffects) return;
            foreach (var hero in p.heroes)
            {
                // Benched heroes and heroes without a live actor get no state visuals.
                if (hero.bench || !actors.TryGetValue(hero.uid, out var actor) || !actor) continue;
                // Star tide is synced for every hero, because any hero can carry another hero's
                // star buff.
                SyncStarTide(p, hero, actor);
                if (hero.id != "fang" && hero.id != "lira") continue;
                if (hero.id == "fang")
                {
                    // Rage is Fang's own timed state, started by this ultimate alone.
                    var remaining = 0f;
                    // Remaining time is the longest left on Fang's own slot-2 timed haste. Expiry
                    // 12.5 at time 10 gives 2.5, and expired buffs cannot go below the starting 0.
                    foreach (var buff in hero.buffs)
                        if (buff.slot == 2 && buff.kind == AbilityKind.TimedHaste && buff.source == hero.uid)
                            remaining = Mathf.Max(remaining, buff.expires - state.time);
                    var rage = actor.GetComponent<FangRageVisual>();
                    // The component is only created while rage remains. An existing one is still
                    // sampled, with 0 once nothing is left.
                    if (!rage && remaining > 0f) rage = FangRageVisual.On(actor, UltimateColor(p, hero, UltFx.Rage));
                    if (rage) rage.Sample(remaining);
                    continue;
                }
                var swift = 0;
                // Lira's trail is fed a count of her own live wave-haste stacks rather than a
                // time.
                foreach (var buff in hero.buffs)
                    if (buff.slot == 2 && buff.kind == AbilityKind.WaveHaste && buff.source == hero.uid && buff.expires > state.time)
                        swift++;
                var trail = actor.GetComponent<LiraSwiftVisual>();
                if (!trail && swift > 0) trail = LiraSwiftVisual.On(actor, UltimateColor(p, hero, UltFx.Swift));
                if (trail) trail.Sample(swift);
            }
        }

        // The latest-expiring star gives the halo its colour;
        // the view keeps going for as long as any star is still in force.
        void SyncStarTide(Player p, Hero h, ActorView a)
        {
            var stars = 0;
            HeroBuff newest = null;
            float remaining = 0;
            // Stars are counted from any source. Remaining is the longest time left, and newest is
            // the buff that expires last.
            foreach (var buff in h.buffs)
                if (buff.slot == 2 && buff.kind == AbilityKind.RaceStackHaste && buff.expires > state.time)
                {
                    stars++;
                    remaining = Mathf.Max(remaining, buff.expires - state.time);
                    if (newest == null || buff.expires > newest.expires) newest = buff;
                }
            var view = a.GetComponent<AeliraStarBuffView>();
            // A view that already exists is still sampled when no stars remain, with a count and
            // time of 0.
            if (!view && stars == 0) return;
            var bearer = newest != null ? p.heroes.Find(x => x.uid == newest.source) : null;
            // On is called again each sync that finds a bearer, so the tint follows the
            // latest-expiring star's caster. If the bearer is not among this player's heroes, an
            // existing view keeps its tint and a new one takes the default starlight.
            if (!view || bearer != null)
                view = AeliraStarBuffView.On(a, bearer != null ? UltimateColor(p, bearer, UltFx.Starlight) : UltFx.Starlight);
            view.Sample(stars, remaining);
        }

        List<ActorView> ElfActors(Player p, Hero caster)
        {
            // Gathers fielded allies of the caster's race that have a live actor, leaving out the
            // caster itself.
            var race = Catalog.Hero(caster.id).race;
            var list = new List<ActorView>();
            foreach (var hero in p.heroes)
            {
                if (hero.bench || hero.uid == caster.uid || Catalog.Hero(hero.id).race != race) continue;
                if (actors.TryGetValue(hero.uid, out var actor) && actor) list.Add(actor);
            }
            return list;
        }

        static bool GuardianSummon(Hero h) => h != null && h.id == "azar";

        // Aldren's passive guardian, shown only while attack effects are on.
        static bool AldrenGuardian(Hero h) => h != null && h.id == "aldren"
            && BattlePreferences.AttackEffects;

        ActorView SpawnMinion(Player p, Minion m)
        {
            // Forget the sides of minions that are no longer in the game.
            // ToArray first: removing from the dictionary while a lazy Where still reads it would throw.
            foreach (var uid in minionSides.Keys.Where(id => !p.minions.Exists(x => x.uid == id)).ToArray())
                minionSides.Remove(uid);
            var owner = p.heroes.Find(h => h.uid == m.owner);
            // Only Azar's slot-2 minion is a guardian.
            var guardian = GuardianSummon(owner) && m.slot == 2;
            var fang = new GameObject("Призванный страж");
            if (guardian)
            {
                // If another guardian of the same owner already holds side 0, this one takes side
                // 1, otherwise side 0. Side 0 stands 0.36 to the right of the tile and side 1 the
                // same distance to the left.
                var front = p.minions.Exists(o => o != m && o.owner == m.owner && minionSides.TryGetValue(o.uid, out var s) && s == 0) ? 1 : 0;
                minionSides[m.uid] = front;
                fang.transform.position = WorldArt.V(m.position, HeroStandY) + new Vector3(front == 0 ? 0.36f : -0.36f, 0, -0.28f);
                fang.transform.rotation = Quaternion.Euler(0, 180, 0); // faces the camera
            }
            else
                fang.transform.position = WorldArt.V(m.position, 0.15f) + new Vector3(0.4f, 0.1f, 0.4f);
            var view = fang.AddComponent<ActorView>();
            view.Setup("Skeleton", WorldArt.Race[1], 0.6f, false);
            if (guardian)
            {
                // Only a freshly cast summon plays its rise.
                actors.TryGetValue(owner.uid, out var casterView);
                var night = Catalog.Hero(owner.id).ultimateSkill;
                // Time since the summon began is now minus (expiry − duration). Expiry 20,
                // duration 8 and time 12.2 give 0.2, which is under 0.35, so the rise plays. With
                // no skill the age is 0, so the summon counts as fresh.
                var rose = night != null ? state.time - (m.expires - night.duration) : 0f;
                AzarGuardianView.Attach(view, casterView, UltimateColor(p, owner, UltFx.Oblivion), rose < 0.35f);
            }
            else if (AldrenGuardian(owner) && m.slot == 1)
            {
                // The passive's guardian, without a caster link.
                var passive = Catalog.Hero(owner.id).passive;
                var rose = passive != null ? state.time - (m.expires - passive.duration) : 0f;
                // Aldren's slot-1 minion reuses the guardian view with no caster view and the sun
                // colour.
                AzarGuardianView.Attach(view, null, UltimateColor(p, owner, UltFx.Sun), rose < 0.35f, true);
            }
            // Destroyed strikers are purged before the new one is added, so the list only grows by
            // live views.
            strikers.RemoveAll(s => !s);
            strikers.Add(MinionStrikeView.On(view, m.owner, m.uid, m.interval, world));
            return view;
        }

        // The attack cooldown the minion just spent, read off the server's own clock.
        void NoteMinionAttacks(Player p)
        {
            // minionFired is rebuilt on every call, so owed strikes last only until the next sync.
            minionFired.Clear();
            var seen = new HashSet<int>();
            foreach (var m in p.minions)
            {
                seen.Add(m.uid);
                if (minionClock.TryGetValue(m.uid, out var was) && m.nextAttack > was + 0.0001f)
                    minionFired[m.uid] = Mathf.Max(1, Mathf.RoundToInt((m.nextAttack - was) / Mathf.Max(0.05f, m.interval)));
                minionClock[m.uid] = m.nextAttack;
            }
            // A minion that has left the game still owes one strike if its last next-attack time
            // was already due, and its clock entry is removed.
            foreach (var uid in minionClock.Keys.Where(id => !seen.Contains(id)).ToArray())
            {
                if (minionClock[uid] <= state.time + 0.0001f) minionFired[uid] = 1;
                minionClock.Remove(uid);
            }
        }

        // The minion striking alongside this attack, if any.
        bool MinionStrike(Player p, Hero hero, Effect fx)
        {
            strikers.RemoveAll(s => !s);
            MinionStrikeView mine = null;
            var at = WorldArt.V(fx.to, 0.45f);
            // A striker of this source that still owes strikes wins at once. Otherwise the striker
            // closest to the hit point is used.
            foreach (var s in strikers)
            {
                if (s.owner != fx.source) continue;
                if (minionFired.TryGetValue(s.minion, out var owed) && owed > 0) { mine = s; break; }
                if (mine && (s.transform.position - at).sqrMagnitude >= (mine.transform.position - at).sqrMagnitude) continue;
                mine = s;
            }
            if (!mine) return false;
            // One owed strike is spent per call, so a minion owing 2 answers two attacks.
            if (minionFired.TryGetValue(mine.minion, out var left) && left > 0) minionFired[mine.minion] = left - 1;
            // A guardian keeps its own tint; other minions take the hero's effect colour.
            var rift = mine.GetComponent<AzarGuardianView>();
            Color colour;
            // With no hero the strike falls back to gold.
            if (hero == null) colour = Gold;
            else if (rift) colour = rift.Tint;
            else colour = HeroEffectColor(p, hero, out _);
            mine.Strike(at, colour);
            return true;
        }

        // The hero's skin colour for their own ultimate: the side their team wears.
        Color UltimateColor(Player owner, Hero hero, Color fallback)
        {
            // The skin is resolved through EffectiveSkin from the hero's catalog entry and the
            // owner's chosen skin. A colour counts as set only when its alpha is above zero.
            var skin = BalanceAssetLibrary.FindSkin(EffectiveSkin(Catalog.Hero(hero.id), SkinCatalog.For(owner, hero.id)));
            // Balance-authored ultimate colour wins; effect colour brightened as the fallback.
            if (skin && skin.ultimateColor.a > 0f) return skin.ultimateColor;
            if (skin && skin.effectColor.a > 0f) return UltFx.Bright(skin.effectColor);
            return fallback;
        }

        // Opens the first map as an ordinary training battle.
        public void StartEnvironmentPreview()
        {
            // Does nothing outside play mode.
            if (!Application.isPlaying) return;
            mapIndex = 0;
            Training();
        }

        /// <summary>
        /// The arena is built from the map asset at the current mapIndex.
        /// </summary>
        Transform BuildCurrentWorld() => GridWorldArt.Build(MapAssetLibrary.Get(mapIndex));

        Player Me => FindPlayer(playerId);
        Player FindPlayer(string id)
        {
            // Returns null before any state exists or when no player has that id, so Me can be
            // null.
            if (state == null) return null;
            var players = state.players;
            for (var i = 0; i < players.Count; i++)
                if (players[i].id == id) return players[i];
            return null;
        }

        IEnumerator Start()
        {
            GraphicsQuality.ApplyFrameRate();
            DisplaySettings.ApplyAtStartup();
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Screen.autorotateToPortraitUpsideDown = Screen.autorotateToPortrait = false;
            Screen.autorotateToLandscapeRight = Screen.autorotateToLandscapeLeft = true;
            Screen.orientation = ScreenOrientation.AutoRotation;
            ShowBootScreen();
            // The boot screen stays up for at least 6 frames and at least 0.2 seconds since
            // bootStarted, but never longer than 62 frames.
            for (var frame = 0;
                (frame < 6 || Time.realtimeSinceStartup - bootStarted < 0.2f)
                    && frame < 62;
                frame++)
                yield return null;
            BootStage("boot frames shown");
            LoadCameraPreferences();
            BalanceAssetLibrary.Reload();
            MapAssetLibrary.Reload();
            BootStage("balance and maps");
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // An orthographic camera high behind the origin looks down at it. Its culling mask
            // leaves out layer 30.
            camera3d = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)).GetComponent<Camera>();
            camera3d.tag = "MainCamera";
            camera3d.transform.position = new Vector3(0, 10, -13);
            camera3d.transform.LookAt(new Vector3(0, 0, 0));
            camera3d.orthographic = true;
            camera3d.orthographicSize = 5.9f;
            camera3d.backgroundColor = WorldArt.Hex("294758");
            camera3d.clearFlags = CameraClearFlags.SolidColor;
            camera3d.farClipPlane = 100f;
            camera3d.cullingMask = ~(1 << 30);
            camera3d.GetUniversalAdditionalCameraData().renderPostProcessing = GraphicsQuality.PostProcessingActive;
            WorldArt.Lighting();
            GraphicsQuality.Apply();
            world = BuildCurrentWorld();
            BootStage("arena");
            canvas = new GameObject($"Mobile interface", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster))
                .GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Expand matching against 1600×900 keeps the whole reference area visible on any
            // aspect ratio.
            scaler.referenceResolution = new Vector2(1600, 900);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            // The safe-area root is stretched over the whole canvas with zero offsets. UI built
            // later hangs under it.
            ui = new GameObject("Safe area", typeof(RectTransform)).GetComponent<RectTransform>();
            ui.SetParent(canvas.transform, false);
            ui.anchorMin = Vector2.zero; ui.anchorMax = Vector2.one; ui.offsetMin = ui.offsetMax = Vector2.zero;
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)).GetComponent<EventSystem>()
                .pixelDragThreshold = TouchSlop;
            // A server saved in PlayerPrefs wins over the platform default.
            server = PlayerPrefs.GetString("server", Application.platform == RuntimePlatform.Android ? "ws://10.0.2.2:8788" : "ws://localhost:8788");
            LoadTrainingSettings();
            ApplyPresentation();
            RebuildPlacementFeedback();
            // Content is initialized only after the content check coroutine has finished.
            yield return StartCoroutine(WaitForContentCheck());
            InitializeContent();
            InitializeAccount();
            BootStage("account");
            BuildHome();
            BootStage("menus");
            booted = true;
            // The resume hook is set only once booting is complete and the home screen is built.
            BattleSession.ResumeRequested = ResumeStoredBattle;
            StartCoroutine(HideBootScreen());

            // Engineering switches for the editor and record captures; ignored otherwise.
            var args = System.Environment.GetCommandLineArgs();
            if (args.Contains("-td-demo")) Demo();
            if (args.Contains("-td-view-wolves")) Codex(3);
            var at = System.Array.IndexOf(args, "-td-capture");
            // The capture path is the argument after the flag, used only if one follows.
            if (at >= 0 && at + 1 < args.Length) StartCoroutine(Capture(args[at + 1]));
        }

        IEnumerator Capture(string path)
        {
            // Waits four seconds of scaled game time before taking the screenshot.
            yield return new WaitForSeconds(4);
            ScreenCapture.CaptureScreenshot(path);
        }

        void Demo()
        {
            Training();
            profileTraining = null;
            Me.gold = 1800;
            string[] roster = { "lira", "aelira", "morr", "aldren", "runa", "skoll" };
            for (int i = 0; i < roster.Length; i++)
                Me.heroes.Add(new Hero { uid = state.nextId++, id = roster[i], slot = i, stars = (i % 3) + 1 });
            simulation.Act(playerId, new Command { type = "ready" });
            simulation.StartWave();
            // One hundred steps of 0.1 move the simulation 10 seconds into the first wave.
            for (int i = 0; i < 100; i++) simulation.Step(0.1f);
            uiKey = "";
        }

        void Training()
        {
            // Starting training drops any pending resume of a stored battle.
            resumePending = resumeFromMenu = false;
            ResetBattleEmotes();
            battleEmoteSlots = ProfileCatalog.EquippedEmotes(account?.Progress);
            SaveTrainingProgress(true);
            ResetBattleResults();
            Time.timeScale = 1;
            CloseModal();
            // Any online connection is disposed before the local player id "you" is set.
            network?.Dispose();
            network = null; online = false;
            queuedFormat = 0;
            home = false;
            started = true;
            playerId = "you";
            viewedPlayerId = "";
            accumulator = 0;
            movingUid = -1;
            firstHeroPlaced = false;
            ResetCameraGesture();
            BeginProfileTraining();
            // state is taken from the simulation only after BeginProfileTraining, and ResetWorld
            // and BuildHud then read it.
            state = simulation.State;
            ResetWorld();
            uiKey = "";
            BuildHud();
        }

        void ResetWorld()
        {
            // Every battle starts from a fresh world: nothing fades or sways in from the one before it.
            ResetGroundZones();
            ResetBossIndicators();
            ResetTreasurerPresentation();
            ResetLootPresentation();
            // Outside the home screen the saved camera view comes back. At home the camera is left
            // as it is.
            if (!home)
                RestoreCameraView();
            HideRange();
            // Actor and orb objects are destroyed before their maps are cleared, so nothing from
            // the old battle stays in the scene.
            foreach (var view in actors.Values) if (view) Destroy(view.gameObject);
            actors.Clear();
            foreach (var orb in orbs.Values) if (orb) Destroy(orb);
            orbs.Clear();
            effects.Clear();
            if (world) Destroy(world.gameObject);
            // The world is rebuilt from mapIndex, so a map change takes effect here.
            world = BuildCurrentWorld();
            ApplyPresentation();
            RebuildPlacementFeedback();
        }
    }
}
