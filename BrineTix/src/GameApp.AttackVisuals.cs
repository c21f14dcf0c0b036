/*
 * Draws the hero badges, portraits and ability and item artwork, and plays the per-hero attack
 * visuals, battle sounds and augment choice overlay of the match screen. Attack visuals read the
 * player's effect list in order: an attack effect is linked to the later effects from the same
 * source up to that source's next attack or ultimate. Grey versions of icons are built once per
 * source texture and cached in greyTextures. ExecuteDoubled can fall back to the enemyHealth
 * snapshot that NoteEnemyHealth fills. The augment overlay is rebuilt only when a composite key
 * string changes, and is then kept at a fixed place among the ui children each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Places up to two badges in a row, class first and pair second. k only advances when the
        /// class badge is drawn, so a hero with no valid class index gets its pair badge at x
        /// instead of x + step. The pair badge is greyed when there is no player or PairLit says
        /// the pair is not lit for that player.
        /// </summary>
        void MarkBadges(Transform parent, Player p, HeroDef d, float x, float y, float size, float step)
        {
            if (d == null) return;
            var k = 0;
            if (d.classIndex >= 0 && d.classIndex < Marks.Classes.Length)
            {
                MarkBadge("Class badge", parent, ClassIcon(Marks.Classes[d.classIndex].id), x + step * k++, y, size, false);
            }
            if (d.pairIndex >= 0 && d.pairIndex < Marks.Pairs.Length)
            {
                MarkBadge("Pair badge", parent, PairIcon(Marks.Pairs[d.pairIndex].id), x + step * k, y, size, p == null || !PairLit(p, d.pairIndex));
            }
        }

        void MarkBadge(string name, Transform parent, string icon, float x, float y, float size, bool grey)
        {
            // The surface is a size by size square; the icon inside is 80% of the side, rounded,
            // and centred by offsetting it half the leftover space (size 30 gives a 24 icon at
            // offset 3).
            var badge = DockSurface(name, parent, x, y, size, size, new Color(.035f, .055f, .1f, .94f), new Color(.02f, .03f, .06f, .94f), size * .5f);
            badge.stroke = 1f;
            // A grey badge keeps the gold border colour but drops its alpha from .85 to .35.
            badge.border = new Color(Gold.r, Gold.g, Gold.b, grey ? .35f : 0.85f);
            var inner = Mathf.Round(size * 0.8f);
            var image = SkinPicture(name + " icon", badge.transform, icon, (size - inner) * .5f, (size - inner) * .5f, inner, inner);
            if (grey) Greyed(image, 0.8f);
        }

        /// <summary>
        /// Returns a scaled greyscale copy of a texture, cached per source. A cache hit is reused
        /// only while the cached texture is still alive. The key ignores scale, so a later call
        /// with another scale gets the first cached result.
        /// </summary>
        static Texture2D GreyTexture(Texture source, float scale)
        {
            if (!source) return null;
            if (greyTextures.TryGetValue(source, out var texture) && texture) return texture;
            // Each side is clamped to at least 1 pixel so a tiny scale cannot produce a zero-sized
            // texture.
            var width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            var height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
            var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render target is saved here and restored after ReadPixels, so the
            // temporary target is not left active for later rendering.
            var previous = RenderTexture.active;
            // The source is blitted on the GPU into the smaller target and then read back, which
            // also rescales it to width by height.
            Graphics.Blit(source, target);
            RenderTexture.active = target;
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false) { wrapMode = TextureWrapMode.Clamp, name = source.name + " grey" };
            texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            var pixels = texture.GetPixels32();
            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // The weights 77, 150 and 29 sum to 256, so the shift by 8 gives a weighted
                // average that stays in 0 to 255.
                var value = (p.r * 77 + p.g * 150 + p.b * 29) >> 8;
                // Grey is dimmed to 90% and blue raised by 6. White traces 255 to 229, giving
                // (229, 229, 235); alpha is kept unchanged.
                value = value * 9 / 10;
                pixels[i] = new Color32((byte)value, (byte)value, (byte)Math.Min(255, value + 6), p.a);
            }
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy, since the pixels are not read again
            // after this.
            texture.Apply(false, true);
            greyTextures[source] = texture;
            return texture;
        }

        /// <summary>
        /// Greys a UI graphic in place and tints it with the given alpha. Textures are shrunk so
        /// their largest shown side is at most 192 pixels: a 512 by 256 RawImage with a full uvRect
        /// gives scale 0.375, or 192 by 96.
        /// </summary>
        void Greyed(Graphic graphic, float alpha = .8f)
        {
            if (!graphic) return;
            if (graphic is RawImage direct && direct.texture)
            {
                // The shown size uses uvRect, so a RawImage that shows only part of its texture is
                // scaled by that visible part.
                var largest = Mathf.Max(1f, Mathf.Max(direct.texture.width * direct.uvRect.width, direct.texture.height * direct.uvRect.height));
                direct.texture = GreyTexture(direct.texture, Mathf.Min(1f, 192f / largest));
            }
            else if (graphic is Image painted && painted.sprite)
            {
                var sprite = painted.sprite;
                var texture = sprite.texture;
                var rect = sprite.textureRect;
                var host = painted.gameObject;
                var aspect = painted.preserveAspect;
                // Unity allows only one Graphic per GameObject, so the Image must go at once
                // before a RawImage can be added to the same object. Callers still holding the old
                // Image reference now hold a destroyed component.
                DestroyImmediate(painted);
                var replacement = host.AddComponent<RawImage>();
                replacement.raycastTarget = false;
                replacement.texture = GreyTexture(texture, Mathf.Min(1f, 192f / Mathf.Max(1f, Mathf.Max(rect.width, rect.height))));
                // The sprite's pixel rect is turned into a normalised uvRect, so a sprite packed
                // in an atlas still shows only its own region of the grey texture.
                replacement.uvRect = new Rect(rect.x / texture.width, rect.y / texture.height, rect.width / texture.width, rect.height / texture.height);
                graphic = replacement;
            }
            else if (!(graphic is RawImage) && !(graphic is Image)) return;
            graphic.color = new Color(0.85f, .87f, .9f, alpha);
        }

        /// <summary>
        /// While a capture frame rate is set, each frame advances by the fixed capture step so
        /// recorded frames stay even. Otherwise it uses real time, unaffected by timeScale.
        /// </summary>
        static float MoodDelta => Time.captureFramerate <= 0 ? Time.unscaledDeltaTime : Time.captureDeltaTime;

        /// <summary>
        /// Drives the arena reaction, boss mood and firefly effects from the match state on each
        /// call.
        /// </summary>
        void UpdateArenaReactions()
        {
            // Outside a running match, every effect is ticked as inactive and reactionWave is
            // cleared, so the next match resyncs without firing a wave start.
            if (home || state == null || !started)
            {
                reactionWave = -1;
                ArenaReactions.Tick(false, float.PositiveInfinity);
                ArenaBossMood.Tick(false, MoodDelta);
                ArenaFireflies.Tick(false, false);
                return;
            }
            // On the first wave seen, or if the wave number goes back as it would in a new match,
            // the boss mood restarts and no wave start is reported.
            if (reactionWave < 0 || state.wave < reactionWave)
            {
                ArenaBossMood.Restart();
                reactionWave = state.wave;
            }
            else if (state.wave > reactionWave)
            {
                // WaveStarted fires only for a step of exactly one wave during combat; larger
                // jumps just resync reactionWave silently.
                var nextWave = state.wave == reactionWave + 1 && state.phase == "combat";
                reactionWave = state.wave;
                if (nextWave) ArenaReactions.WaveStarted(state.waveEnemies.Any(e => e.boss));
            }
            // untilSpawned estimates the seconds until the last pending enemy appears: the current
            // spawn clock plus one interval per remaining enemy after the next, divided by combat
            // speed. With 3 pending, clock 0.4, interval 1 and speed 2, that is (0.4 + 2) / 2 =
            // 1.2.
            var pending = state.waveEnemies.Count - state.spawned;
            var untilSpawned = pending <= 0
                ? 0f
                : (Mathf.Max(0f, state.spawnClock) + (pending - 1) * Core.Balance.Data.enemies.waves.SpawnInterval(state.wave, false)) / Mathf.Max(1, CombatSpeed);
            ArenaReactions.Tick(state.phase == "combat", untilSpawned);
            var bossWave = state.phase == "combat" && state.waveEnemies.Any(e => e.boss);
            var viewed = ViewedPlayer;
            // The boss counts as live while the boss wave is still spawning, or while the viewed
            // player still has a boss enemy with health above zero.
            var bossLive = bossWave && (pending > 0 || viewed != null && viewed.enemies.Any(e => e.boss && e.hp > 0f));
            ArenaBossMood.Tick(bossLive, MoodDelta);
            ArenaFireflies.Tick(state.phase == "combat", bossLive);
        }

        Graphic Artwork(string name, RectTransform parent, UnityEngine.Object asset, Rect? crop = null, float inset = 0f)
        {
            return ItemArtworkVisual.Artwork(name, parent, asset, crop, inset);
        }

        /// <summary>
        /// Uses the skin currently viewed for this hero.
        /// </summary>
        void HeroPortrait(string name, RectTransform parent, HeroDef hero, Rect? modelCrop = null)
        {
            HeroPortrait(name, parent, hero, ViewSkin(hero), modelCrop);
        }

        void HeroPortrait(string name, RectTransform parent, HeroDef hero, string skin, Rect? modelCrop = null)
        {
            UnityEngine.Object art = PortraitArt(hero, skin);
            UnityEngine.Object shown = art;
            // The plain reference check falls back to the model portrait only when no art object
            // exists at all. The crop below applies only when art is not a live Unity object, that
            // is, for the model portrait.
            if ((object)art == null) shown = ModelPortrait(hero, skin);
            Artwork(name, parent, shown, art ? default(Rect?) : modelCrop, 0f);
        }

        /// <summary>
        /// Picks the skin's tavern artwork when a skin is in effect, or else the hero's own.
        /// Anything that IsArt rejects falls back to the model portrait.
        /// </summary>
        UnityEngine.Object TavernArtwork(HeroDef hero, string skin)
        {
            skin = EffectiveSkin(hero, skin);
            UnityEngine.Object art = CardArt.Resolve(string.IsNullOrEmpty(skin)
                ? BalanceAssetLibrary.Find(hero.id)?.tavernArtwork
                : BalanceAssetLibrary.FindSkin(skin).tavernArtwork);
            if (!IsArt(art)) return ModelPortrait(hero, skin);
            return art;
        }

        void TavernPortrait(Transform parent, HeroDef hero, float x, float y)
        {
            // An empty layout rect of the fixed tavern size holds the artwork, which then fills it
            // with no crop and no inset.
            var bounds = LayoutRect("Tavern portrait bounds " + hero.id, parent, x, y, HeroArtworkLayout.TavernSize.x, HeroArtworkLayout.TavernSize.y);
            Artwork("Tavern artwork " + hero.id, bounds, TavernArtwork(hero, ViewSkin(hero)), null, 0f);
        }

        void AbilityArtwork(RectTransform parent, HeroDef hero, SkillSlot slot)
        {
            var definition = BalanceAssetLibrary.Find(hero.id);
            UnityEngine.Object art;
            // The passive and attack slots map to their own artwork; every other slot value uses
            // the ultimate artwork.
            switch (slot)
            {
                case SkillSlot.Passive:
                    art = (object)definition == null ? null : definition.passiveArtwork;
                    break;
                case SkillSlot.Attack:
                    art = (object)definition == null ? null : definition.attackArtwork;
                    break;
                default:
                    art = (object)definition == null ? null : definition.ultimateArtwork;
                    break;
            }
            // Only a Texture2D or Sprite from the asset definition is used; anything else,
            // including null, falls back to the ability library entry for the hero and slot
            // number.
            UnityEngine.Object shown = art is Texture2D || art is Sprite ? art : AbilityArtworkLibrary.Get(hero.id, (int)slot);
            Artwork("Ability image", parent, shown, null, 2f);
        }

        RectTransform ItemArtwork(string name, Transform parent, string id, float x, float y, float size, bool rim = true)
        {
            var item = string.IsNullOrEmpty(id) ? null : Items.Get(id);
            // An empty or unknown id gets the BookLine rim colour; otherwise the rim follows the
            // item's rarity. The artwork lookup still runs with the given id.
            return ItemArtworkVisual.Create(name, parent, BalanceAssetLibrary.FindItem(id)?.artwork, item != null ? ItemRarityColor(item.rarity) : BookLine, x, y, size, rim);
        }

        /// <summary>
        /// Starts the hero-specific attack visual for an attack effect and returns true, or returns
        /// false when the hero has none or its conditions are not met. A target with no actor view
        /// is passed on as null.
        /// </summary>
        bool PlayAttackVisual(Player p, Hero hero, ActorView actor, Effect fx)
        {
            switch (hero.id)
            {
                case "runa":
                {
                    actors.TryGetValue(fx.target, out var target);
                    // Echoes are other living enemies that this hero's passive has just slowed.
                    // Their actor views go to the shot so it can also reach them.
                    var echoes = FreshEchoes(p, hero, fx.target);
                    var echoActors = new List<ActorView>();
                    foreach (var uid in echoes)
                    {
                        if (actors.TryGetValue(uid, out var echo) && echo) echoActors.Add(echo);
                    }
                    var shot = RunaFrostShotVisual.Begin(actor, target, WorldArt.V(fx.to, .45f), echoActors, UltimateColor(p, hero, UltFx.Moon));
                    // Capturing Serial lets the hold predicates tell this shot apart from a later
                    // use of the same visual object.
                    var serial = shot.Serial;
                    // Marks stay held only while the shot still carries the serial captured at
                    // start and has not landed. Once it lands or its Serial changes, the holds lapse.
                    HoldMarks(new[] { fx.target }, () => shot == null || shot.Serial != serial || shot.Impacted);
                    HoldMarks(echoes, () => shot == null || shot.Serial != serial || shot.Impacted);
                    return true;
                }
                case "vespa":
                {
                    actors.TryGetValue(fx.target, out var target);
                    var attack = Catalog.Hero(hero.id).attack;
                    // The splash radius is the catalog attack radius, or 0.5 when none is set,
                    // enlarged by 1.25. The plague flag is set when a plague effect follows this
                    // attack.
                    VespaPlagueShotVisual.Begin(actor, target, WorldArt.V(fx.to, .15f), (attack != null ? attack.radius : .5f) * 1.25f, FollowsAttack(p, fx, "plague"), UltimateColor(p, hero, PlagueDrop));
                    return true;
                }
                case "taire":
                {
                    // This visual plays only when the actor is flagged for it and a passive effect
                    // follows the attack; otherwise false is returned.
                    if (!actor.taireShot || !FollowsAttack(p, fx, "passive")) return false;
                    actors.TryGetValue(fx.target, out var target);
                    var arrow = TaireFrostArrowVisual.Begin(actor, target, WorldArt.V(fx.to, .7f), UltimateColor(p, hero, UltFx.Ice));
                    var serial = arrow.Serial;
                    HoldMarks(new[] { fx.target }, () => arrow == null || arrow.Serial != serial || arrow.Impacted);
                    return true;
                }
                case "aldren":
                {
                    actors.TryGetValue(fx.target, out var target);
                    var seal = AldrenSealVisual.Begin(actor, target, WorldArt.V(fx.to, .15f), UltimateColor(p, hero, UltFx.Sun));
                    var serial = seal.Serial;
                    HoldMarks(new[] { fx.target }, () => seal == null || seal.Serial != serial || seal.Impacted);
                    return true;
                }
                case "elion":
                {
                    actors.TryGetValue(fx.target, out var target);
                    ElionThornVisual.Begin(actor, target, WorldArt.V(fx.to, .15f), UltimateColor(p, hero, UltFx.Root));
                    return true;
                }
                case "nox":
                {
                    actors.TryGetValue(fx.target, out var target);
                    // The reap's doubled flag is true when the execute threshold was already met
                    // at the moment of the hit.
                    var reap = NoxReapVisual.Begin(actor, target, WorldArt.V(fx.to, .45f), ExecuteDoubled(p, hero, fx), UltimateColor(p, hero, UltFx.Soul));
                    var serial = reap.Serial;
                    HoldMarks(new[] { fx.target }, () => reap == null || reap.Serial != serial || reap.Impacted);
                    return true;
                }
                case "gar":
                {
                    actors.TryGetValue(fx.target, out var target);
                    var attack = Catalog.Hero(hero.id).attack;
                    // Same radius rule as above with a 0.68 default. The false flag marks a normal
                    // bolt, unlike the passive strike in PlayGarrStrike.
                    GarrBoltVisual.Begin(actor, target, WorldArt.V(fx.to, .15f), (attack != null ? attack.radius : .68f) * 1.25f, false, UltimateColor(p, hero, UltFx.Storm));
                    return true;
                }
                case "azar":
                case "skoll":
                    return PlayLegendaryAttack(p, hero, actor, fx);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Plays a bolt only for this hero's passive effects. It has no source actor and zero
        /// radius, and the flag is set to true.
        /// </summary>
        bool PlayGarrStrike(Player p, Hero hero, Effect fx)
        {
            if (hero == null || hero.id != "gar" || fx.kind != "passive") return false;
            actors.TryGetValue(fx.target, out var target);
            GarrBoltVisual.Begin(null, target, WorldArt.V(fx.to, .15f), 0f, true, UltimateColor(p, hero, UltFx.Storm));
            return true;
        }

        /// <summary>
        /// Decides whether an execute attack struck a target that was already below the threshold
        /// share of its max health. It first finds the hit from the same source on the same target,
        /// searching only up to that source's next attack or ultimate.
        /// </summary>
        bool ExecuteDoubled(Player p, Hero hero, Effect attack)
        {
            var config = Catalog.Hero(hero.id).attack;
            if (config == null || config.kind != AbilityKind.Execute) return false;
            var start = p.effects.IndexOf(attack);
            var hit = -1;
            if (start < 0) return false;
            for (var i = start + 1; i < p.effects.Count; i++)
            {
                var e = p.effects[i];
                if (e.source != attack.source) continue;
                if (e.kind == "attack" || e.kind == "ultimate") break;
                if (e.kind == "hit" && e.target == attack.target)
                {
                    hit = i;
                    break;
                }
            }
            if (hit < 0) return false;
            float health, maxHealth;
            var enemy = p.enemies.Find(x => x.uid == attack.target);
            // If the target still lives, its health at the hit is rebuilt by adding back damage
            // from the hit onward, from any source, with death effects excluded. Example:
            // threshold 0.3, max 100, current 20, later damage 15 gives 35, which is not below 30.
            if (enemy != null && enemy.hp > 0f)
            {
                health = enemy.hp;
                maxHealth = enemy.maxHp;
                for (var i = hit; i < p.effects.Count; i++)
                {
                    var e = p.effects[i];
                    if (e.target == enemy.uid && e.damage > 0f && e.kind != "death") health += e.damage;
                }
            }
            else
            {
                // If the target is gone, health comes from the last NoteEnemyHealth snapshot minus
                // damage before the hit. Without a snapshot entry the result is false.
                if (!enemyHealth.TryGetValue(attack.target, out var noted)) return false;
                health = noted.Item1;
                maxHealth = noted.Item2;
                for (var i = 0; i < hit; i++)
                {
                    var e = p.effects[i];
                    if (e.target == attack.target && e.damage > 0f && e.kind != "death") health -= e.damage;
                }
            }
            return health < maxHealth * config.threshold;
        }

        void NoteEnemyHealth(Player p)
        {
            // Clearing first means only enemies alive at this call have entries, each holding
            // current and max health.
            enemyHealth.Clear();
            foreach (var enemy in p.enemies)
            {
                if (enemy.hp > 0f) enemyHealth[enemy.uid] = (enemy.hp, enemy.maxHp);
            }
        }

        /// <summary>
        /// For each active hero of this kind that has an actor view, finds the longest remaining
        /// time among its own slot 1 periodic haste buffs. A bloom is created only when that time
        /// is positive, but an existing bloom is sampled even at zero. Nothing runs while attack
        /// effects are turned off.
        /// </summary>
        void SyncAttackStates(Player p)
        {
            if (!BattlePreferences.AttackEffects) return;
            foreach (var hero in p.heroes)
            {
                if (hero.bench || hero.id != "elion" || !actors.TryGetValue(hero.uid, out var actor) || !actor) continue;
                var left = 0f;
                foreach (var buff in hero.buffs)
                {
                    if (buff.slot == 1 && buff.kind == AbilityKind.PeriodicHaste && buff.source == hero.uid)
                        left = Mathf.Max(left, buff.expires - state.time);
                }
                var bloom = actor.GetComponent<ElionBloomVisual>();
                if (!bloom && left > 0f) bloom = ElionBloomVisual.On(actor, UltimateColor(p, hero, ElionBloom));
                if (bloom) bloom.Sample(left);
            }
        }

        /// <summary>
        /// Scans forward from the attack for an effect of the given kind from the same source.
        /// Effects from other sources are skipped, and the source's next attack or ultimate ends
        /// the search. An attack not found in the list gives false.
        /// </summary>
        static bool FollowsAttack(Player p, Effect attack, string kind)
        {
            var start = p.effects.IndexOf(attack);
            if (start < 0) return false;
            for (var i = start + 1; i < p.effects.Count; i++)
            {
                var e = p.effects[i];
                if (e.source != attack.source) continue;
                if (e.kind == "attack" || e.kind == "ultimate") break;
                if (e.kind == kind) return true;
            }
            return false;
        }

        /// <summary>
        /// Lists enemies, other than the main target, that hold a slow from this hero's slot 1
        /// whose expiry is near the full duration, meaning it was applied very recently. It applies
        /// only to the extra-slow-targets passive.
        /// </summary>
        List<int> FreshEchoes(Player p, Hero hero, int main)
        {
            var passive = Catalog.Hero(hero.id).passive;
            var echoes = new List<int>();
            if (passive == null || passive.kind != AbilityKind.ExtraSlowTargets) return echoes;
            // Uses the shorter of the normal and boss durations, where a negative boss duration
            // means the normal one. This way a fresh slow counts on bosses as well.
            var duration = Mathf.Min(passive.duration, passive.bossDuration >= 0f ? passive.bossDuration : passive.duration);
            foreach (var enemy in p.enemies)
            {
                if (enemy.uid == main || enemy.hp <= 0f) continue;
                foreach (var status in enemy.statuses)
                {
                    // With duration 2 and time 10, a slow counts when it expires after 11.85, i.e.
                    // was applied within about 0.15 seconds. Each enemy is added at most once.
                    if (status.kind == AbilityKind.Slow && status.source == hero.uid && status.slot == 1 && status.expires > state.time + duration - .15f)
                    {
                        echoes.Add(enemy.uid);
                        break;
                    }
                }
            }
            return echoes;
        }

        void Refuse(string text)
        {
            GameAudio.Play("ui_error", 1f);
            Toast(text, null, true);
        }

        /// <summary>
        /// Runs the action and plays a click only if the action played no sound of its own. It also
        /// stays silent when the action closed a modal that was open before.
        /// </summary>
        void Click(Action action)
        {
            var sounds = GameAudio.Count;
            bool hadModal = modal;
            action();
            if (hadModal && !modal) return;
            if (GameAudio.Count == sounds) GameAudio.Play("ui_click", 1f);
        }

        void UpdateBattleAudio()
        {
            GameAudio.InMatch = started && !home;
            var searching = Searching;
            // The match-found sound plays on the frame searching ends, and only with a non-empty
            // token.
            if (wasSearching && !searching && token != "") GameAudio.Play("match_found", 1f);
            wasSearching = searching;
            var me = home || !started ? null : Me;
            // Leaving the match clears the star and ultimate tracking, so the next match seeds
            // them afresh.
            if (me == null)
            {
                maxStarSeeded = false;
                maxStarHeroes.Clear();
                ultimatePlayer = "";
                seenUltimates.Clear();
                return;
            }
            // The first frame in a match only records heroes already at 4 stars or more, silently.
            // After that, each hero uid reaching 4 stars chimes once, because HashSet.Add returns
            // false for a uid already recorded.
            var seeding = !maxStarSeeded;
            maxStarSeeded = true;
            foreach (var hero in me.heroes)
            {
                if (hero.stars >= 4 && maxStarHeroes.Add(hero.uid) && !seeding) GameAudio.Play("hero_star_max", 1f);
            }
            PlayUltimateSounds(ViewedPlayer, seeding);
        }

        /// <summary>
        /// Plays a caster's ultimate sound once per new ultimate effect uid. Switching to another
        /// viewed player stays silent for that frame, so their existing ultimates are recorded but
        /// not played.
        /// </summary>
        void PlayUltimateSounds(Player viewed, bool silent)
        {
            if (viewed == null) return;
            silent |= viewed.id != ultimatePlayer;
            ultimatePlayer = viewed.id;
            liveUltimates.Clear();
            foreach (var effect in viewed.effects)
            {
                if (effect.kind != "ultimate") continue;
                liveUltimates.Add(effect.uid);
                if (!seenUltimates.Add(effect.uid) || silent) continue;
                var caster = viewed.heroes.Find(h => h.uid == effect.source);
                // The sound plays only when the caster is found among the viewed heroes and a clip
                // named for its id exists.
                if (caster != null && GameAudio.Has("ult_" + caster.id)) GameAudio.Play("ult_" + caster.id, 1f);
            }
            // Uids that have left the effect list are dropped, so seenUltimates tracks only
            // current effects.
            seenUltimates.IntersectWith(liveUltimates);
        }

        void PlayResultSound(bool won, bool draw)
        {
            // Plays at most once while the flag stays set; a draw sets the flag but plays nothing.
            if (resultSoundPlayed) return;
            resultSoundPlayed = true;
            if (!draw) GameAudio.Play(won ? "victory" : "defeat", 1f);
        }

        static float Px(float pixels) => pixels * MockupUnit;

        bool AugmentWindowShown => augmentWindow && augmentLayer && augmentLayer.gameObject.activeSelf;

        /// <summary>
        /// Keeps the augment choice overlay in step with the offers. The state checks run every 0.1
        /// seconds or at once when marked dirty, while the timer and placement update on every
        /// call.
        /// </summary>
        void UpdateAugmentChoice()
        {
            if (home || state == null || !started || Me == null || !ui)
            {
                ResetAugmentChoice();
                return;
            }
            var now = Time.unscaledTime;
            if (augmentDirty || now >= augmentKeyAt)
            {
                augmentKeyAt = now + .1f;
                augmentDirty = false;
                var open = AugmentChoiceOpen;
                // The choice id joins the wave with the offered ids, so a reroll or a new wave
                // counts as a new choice.
                var choice = open ? state.wave + ":" + string.Join(",", Me.augmentOffers) : "";
                if (choice != augmentChoiceId)
                {
                    if (choice != "")
                    {
                        // When a choice opens, the number of augments already taken is recorded,
                        // the view is expanded and any parameter step is cleared. A spectator is
                        // switched back to their own player.
                        if (augmentChoiceId == "") augmentTakenBefore = Me.augments.Count;
                        augmentExpanded = true;
                        augmentParam = -1;
                        if (IsSpectating && state.phase != "ended") WatchPlayer(playerId);
                    }
                    else
                    {
                        // When a choice closes with a new augment, a toast says it was picked at
                        // random, unless the newest augment is the one picked here within the last
                        // 10 seconds.
                        if (Me.augments.Count > augmentTakenBefore
                            && (Me.augments[Me.augments.Count - 1].id != augmentPickId || now - augmentPickAt > 10f))
                            Toast(RiftText.Get("battle.augment.random"), null, false);
                        augmentPickId = "";
                        augmentExpanded = true;
                        augmentParam = -1;
                    }
                    augmentChoiceId = choice;
                }
                if (!open || resultOpen || NeedsBattleResult || TutorialActive)
                {
                    HideAugmentLayer();
                    return;
                }
                // The key covers everything the layout depends on, including the localised title
                // for language changes and the ui size. Any change rebuilds the layer.
                var key = choice + "|" + Me.augmentRerolls + "|" + AugmentFitsUI("recruit") + "|" + augmentExpanded + "|" + augmentParam
                    + "|" + RiftText.Get("battle.augment.title") + "|" + ui.rect.width + "x" + ui.rect.height;
                if (key != augmentBuiltKey || !augmentLayer)
                {
                    BuildAugmentLayer();
                    augmentBuiltKey = key;
                }
            }
            if (!augmentLayer) return;
            UpdateAugmentTimer();
            PlaceAugmentLayer();
        }

        void ResetAugmentChoice()
        {
            HideAugmentLayer();
            augmentChoiceId = augmentPickId = "";
            augmentExpanded = true;
            augmentParam = -1;
            augmentDirty = false;
        }

        /// <summary>
        /// The layer is hidden before Destroy because Destroy only takes effect at the end of the
        /// frame. Clearing the key and the shown timer forces a full rebuild later.
        /// </summary>
        void HideAugmentLayer()
        {
            if (augmentLayer)
            {
                augmentLayer.gameObject.SetActive(false);
                Destroy(augmentLayer.gameObject);
            }
            augmentLayer = null;
            augmentWindow = null;
            augmentTimer = null;
            augmentBuiltKey = "";
            augmentTimerShown = -1;
        }

        void UpdateAugmentTimer()
        {
            if (!augmentTimer) return;
            // The text is rewritten only when the whole seconds change; 4.2 seconds left shows 5.
            var seconds = Mathf.CeilToInt(AugmentSecondsLeft);
            if (seconds == augmentTimerShown) return;
            augmentTimerShown = seconds;
            augmentTimer.text = RiftText.Get("battle.augment.timer", seconds);
        }

        /// <summary>
        /// The full window is kept topmost among the ui children, or second from top while the
        /// notice layer is the last child. The collapsed bar instead sits just after the last
        /// battle overlay or players panel child.
        /// </summary>
        void PlaceAugmentLayer()
        {
            var index = augmentLayer.GetSiblingIndex();
            var count = ui.childCount;
            if (augmentWindow)
            {
                var top = noticeLayer && noticeLayer.parent == ui && noticeLayer.GetSiblingIndex() == count - 1 ? count - 2 : count - 1;
                if (index < top) augmentLayer.SetAsLastSibling();
                return;
            }
            var above = -1;
            for (var i = 0; i < count; i++)
            {
                var child = ui.GetChild(i);
                if (child == augmentLayer) continue;
                if (child.name == "Battle overlay" || child == playersPanel) above = i;
            }
            if (above < 0) return;
            // Moving an earlier child to index above places it just after that child, because
            // removing it shifts the rest down. A later child is moved back to above + 1.
            if (index < above) augmentLayer.SetSiblingIndex(above);
            else if (index > above + 1) augmentLayer.SetSiblingIndex(above + 1);
        }

        /// <summary>
        /// Replaces any existing layer with a full-size one and resets the window and timer
        /// references for the builder to fill. A collapsed view gets only the bar; an expanded one
        /// gets a shade plus one screen: the parameter step, the mighty choice or the cards.
        /// </summary>
        void BuildAugmentLayer()
        {
            if (augmentLayer)
            {
                augmentLayer.gameObject.SetActive(false);
                Destroy(augmentLayer.gameObject);
            }
            augmentWindow = null;
            augmentTimer = null;
            augmentTimerShown = -1;
            augmentLayer = CardRect("Augment choice", ui, 0f, 0f, ui.rect.width, ui.rect.height);
            if (!augmentExpanded)
            {
                BuildAugmentBar();
                return;
            }
            FullScreenModalShade(augmentLayer, new Color(.01f, .025f, .05f, 0.55f)).name = "Augment choice shade";
            var offers = Me.augmentOffers;
            var chosen = augmentParam >= 0 && augmentParam < offers.Length ? Augments.Get(offers[augmentParam]) : null;
            if (chosen != null)
            {
                BuildAugmentParam(chosen);
                return;
            }
            if (AugmentChoiceMighty)
            {
                BuildAugmentMighty(offers);
                return;
            }
            BuildAugmentCards(offers);
        }

        static bool AugmentNeedsParam(AugmentConfig augment)
        {
            return augment.kind == "banner" || augment.kind == "blood" || augment.kind == "legend";
        }

        /// <summary>
        /// Augments of these kinds open a parameter step when AugmentFitsUI allows it; the dirty
        /// flag makes the next update rebuild at once. Other augments are sent straight away with
        /// an empty parameter.
        /// </summary>
        void AugmentPickCard(int index)
        {
            if (!AugmentChoiceOpen || index < 0 || index >= Me.augmentOffers.Length) return;
            var augment = Augments.Get(Me.augmentOffers[index]);
            if (augment == null) return;
            if (AugmentNeedsParam(augment) && AugmentFitsUI(augment))
            {
                augmentParam = index;
                augmentDirty = true;
                return;
            }
            SendAugment(index, "");
        }

        void AugmentPickParam(string param)
        {
            // Sends the parameter with the offer index stored when the step opened, and ignores
            // the call if the choice closed or that index is out of range.
            if (!AugmentChoiceOpen || augmentParam < 0 || augmentParam >= Me.augmentOffers.Length) return;
            SendAugment(augmentParam, param);
        }
    }
}
