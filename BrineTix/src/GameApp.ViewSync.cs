/*
 * Keeps the Unity scene in step with the simulated state of the viewed player, and builds the
 * portraits and layout helpers the UI uses. SyncViews reconciles per call: it creates, moves and
 * retires actors for heroes, enemies and minions keyed by uid, does the same for reward orbs, and
 * plays each new effect once by remembering its uid. Skin choice runs through EffectiveSkin, which
 * HeroModel, ApplySkinMaterials and the portrait code all consult, so a skin only shows when its
 * assets belong to that hero and are loaded. Rendered portraits are cached per hero and skin and
 * released in OnDestroy.
 */
using System.Collections.Generic;
using System.Linq;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static BrineTix.Core.Catalog;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        private void SyncViews()
        {
            var p = ViewedPlayer;
            // Returns without touching anything when no player is viewed, so the scene keeps its
            // last state.
            if (p == null) return;
            // Placement complete once any hero is out of the bench.
            if (Me != null && Me.heroes.Any(h => !h.bench)) firstHeroPlaced = true;
            // Every uid that still exists this call is collected here; actors whose uid is missing
            // are retired in the sweep after the minions.
            var alive = new HashSet<int>();
            foreach (var c in p.heroes.Where(h => !h.bench))
            {
                alive.Add(c.uid);
                var d = Hero(c.id);
                string skin = EffectiveSkin(d, SkinCatalog.For(p, c.id));
                // A changed effective skin is not patched in place: the old actor is destroyed and
                // dropped so the block below rebuilds it. This also picks up a skin whose content
                // arrives after SkinContent.Request, since EffectiveSkin then returns the id
                // instead of an empty string.
                if (actors.TryGetValue(c.uid, out var av) && av && av.skin != skin)
                { Destroy(av.gameObject); actors.Remove(c.uid); }
                if (!actors.TryGetValue(c.uid, out var a))
                {
                    var go = new GameObject(d.name);
                    a = go.AddComponent<ActorView>(); go.transform.position = WorldArt.V(Catalog.Maps[mapIndex].slots[c.slot], HeroStandY);
                    var scale = HeroReadability.DefenderScale;
                    // Size grows with rarity before the defender scale: rarity 3 gives 1.25 + 0.24
                    // = 1.49, times DefenderScale.
                    a.Setup(HeroModel(d, skin), WorldArt.RaceColor(d.race), (1.25f + d.rarity * 0.08f) * scale, false);
                    // Collider for host raycast (the tap target below).
                    var col = go.AddComponent<BoxCollider>();
                    col.center = Vector3.up * 0.3f * scale; col.size = new Vector3(0.75f, 0.5f, 0.75f) * scale;
                    // Tagged as a "hero" tap target carrying the uid, so a tap on the collider
                    // resolves to this hero.
                    var tt = go.AddComponent<TapTarget>(); tt.kind = "hero"; tt.id = c.uid;
                    Decorate(a, d, scale); ApplySkinMaterials(a, d, skin);
                    HeroReadability.ApplyRim(a, false);
                    // Models face the player.
                    go.transform.rotation = Quaternion.Euler(0, 180, 0);
                    actors[c.uid] = a;
                }
                // Position is reapplied on every call, so a hero moved to another slot snaps
                // there; setting target to the same point keeps the actor from walking.
                a.transform.position = WorldArt.V(Catalog.Maps[mapIndex].slots[c.slot], HeroStandY);
                a.target = a.transform.position;
            }
            SyncHeroLightSpots(p);
            // Enemies are shown only in combat while the player has hp left; otherwise the
            // sequence is empty, their uids stay out of alive and the sweep removes them.
            foreach (var e in state.phase == "combat" && p.hp > 0 ? p.enemies : System.Linq.Enumerable.Empty<Enemy>())
            {
                alive.Add(e.uid);
                if (!actors.TryGetValue(e.uid, out var a))
                {
                    var go = new GameObject(e.boss ? "Boss" : "Invader"); go.transform.position = WorldArt.V(e.position, 0.15f);
                    a = go.AddComponent<ActorView>();
                    // Indexed by species for ordinary invaders, so species must lie in 0..8.
                    string[] models = { "GloomySlime", "NightfangBat", "GoblinWizard", "GoblinThief", "IronfangOrc", "NightfangBat", "Demon", "Wolf", "IronfangOrc" };
                    if (!string.IsNullOrEmpty(e.heroId))
                    {
                        var heroDefinition = Hero(e.heroId); go.name = "Attacking hero · " + heroDefinition.name;
                        string skin = EffectiveSkin(heroDefinition, SkinCatalog.For(InvasionOwner(p, e), e.heroId));
                        a.Setup(HeroModel(heroDefinition, skin), WorldArt.RaceColor(heroDefinition.race), 1.25f + heroDefinition.rarity * 0.08f, true);
                        ApplySkinMaterials(a, heroDefinition, skin);
                    }
                    else if (e.treasurer) DressTreasurer(a, e);
                    else
                    {
                        // Bosses pick one of three models by species / 3: species 5 gives index 1,
                        // IronfangOrc.
                        string model = e.boss ? new[] { "GoblinWizard", "IronfangOrc", "Demon" }[e.species / 3] : models[e.species];
                        // Scale is 1.5 for any boss, 1.1 for Demon and IronfangOrc, 0.8 for
                        // GoblinWizard, 0.7 for GoblinThief and 0.65 for the rest.
                        a.Setup(model, Color.red, e.boss ? 1.5f : model == "Demon" || model == "IronfangOrc" ? 1.1f : model == "GoblinThief" ? .7f : model == "GoblinWizard" ? .8f : .65f, true);
                    }
                    HeroReadability.ApplyRim(a, true);
                    if (e.shadow && a.body) ShadowCopyVisual.Begin(a);
                    // Boss health bars are hidden by deactivating the bar's parent.
                    if (e.boss && a.health) a.health.parent.gameObject.SetActive(false);
                    a.moving = true; actors[e.uid] = a;
                }
                a.target = WorldArt.V(e.position, .15f);
                // Animation speed for hero invaders: 0.35 while held, 0 while stopped, 1 -
                // slowPower while slowed (slowPower 0.4 gives 0.6), else 1; held wins over
                // stopped, stopped over slowed.
                if (!string.IsNullOrEmpty(e.heroId)) a.SetInvaderMotion(e.heldBy != 0 ? .35f : e.stoppedUntil > state.time ? 0 : e.slowUntil > state.time ? 1 - e.slowPower : 1);
                SyncAbyssHeld(a, e);
                if (e.treasurer) SyncTreasurer(a, e);
                // The bar's x scale is the health fraction: 30 of 120 hp gives 0.25.
                if (a.health) a.health.localScale = new Vector3(Mathf.Clamp01(e.hp / e.maxHp), 1, 1);
            }
            NoteTreasurer(p);
            foreach (var m in p.minions)
            {
                alive.Add(m.uid);
                if (!actors.TryGetValue(m.uid, out var a)) { a = SpawnMinion(p, m); actors[m.uid] = a; }
                // Minions stay where SpawnMinion placed them.
                a.target = a.transform.position;
            }
            NoteMinionAttacks(p);

            // Keys are copied with ToArray because entries are removed inside the loop. Each entry
            // leaves the dictionary first; when HoldVerdict returns true the object is not
            // destroyed here. AzarGuardianView actors are dismissed through their view; others are
            // deactivated at once, since Destroy only takes effect at the end of the frame.
            foreach (var id in actors.Keys.Where(id => !alive.Contains(id)).ToArray())
            {
                var dead = actors[id]; actors.Remove(id);
                if (HoldVerdict(p, id, dead)) continue;
                var av = dead ? dead.GetComponent<AzarGuardianView>() : null;
                if (av) av.Dismiss(); else if (dead) { dead.gameObject.SetActive(false); Destroy(dead.gameObject); }
            }

            foreach (var o in p.orbs)
                if (!orbs.ContainsKey(o.uid))
                {
                    // Each new orb gets a gold crystal, a ring below it, a spin and a sphere
                    // collider tagged as an "orb" tap target with its uid.
                    var go = new GameObject("Сфера награды"); go.transform.position = WorldArt.V(o.position, .6f);
                    WorldArt.Crystal(go.transform, Vector3.zero, 0.3f, WorldArt.Mat(Gold, 0, 2));
                    WorldArt.Ring(go.transform, new Vector3(0, -0.35f, 0), .3f, .02f, WorldArt.Mat(Gold, 0, 1), 48);
                    go.AddComponent<Drift>().spin = new Vector3(0, 40, 0);
                    var col = go.AddComponent<SphereCollider>();
                    col.radius = 0.45f;
                    var tt = go.AddComponent<TapTarget>(); tt.kind = "orb"; tt.id = o.uid;
                    orbs[o.uid] = go;
                }
            // Orbs whose uid no longer appears in the player's list are destroyed and forgotten.
            foreach (var id in orbs.Keys.Where(id => !p.orbs.Any(o => o.uid == id)).ToArray()) { Destroy(orbs[id]); orbs.Remove(id); }
            SyncGroundZones(p, state.time);
            // effects holds every effect uid already handled; Add is false for a seen uid, so each
            // effect plays once however many calls it stays in the list.
            foreach (var fx in p.effects)
                if (effects.Add(fx.uid))
                {
                    if (fx.kind == "collect") StartLootFlight(fx);
                    else if (fx.kind == "groundFire") { /* persistent field */ }
                    else if (fx.kind == "abyss" || fx.kind == "abyssBlast") { /* the view throws it */ }
                    else if (TreasurerEffect(p, fx)) { }
                    else if (fx.kind == "death") { }
                    else
                    {
                        // Remaining kinds are drawn from their source: hero is null when the
                        // source is not one of this player's heroes, and av is null when that uid
                        // has no actor.
                        var hero = p.heroes.Find(h => h.uid == fx.source); actors.TryGetValue(fx.source, out var av);
                        if (fx.kind == "attack" || fx.kind == "ultimate")
                        {
                            if (hero != null && av)
                            {
                                var definition = Hero(hero.id);
                                bool ultimate = fx.kind == "ultimate";
                                // Swing time is the effect's attackInterval when positive, else
                                // the hero cooldown, never under 0.08 s: interval 0 with cooldown
                                // 0.05 gives 0.08.
                                float swing = Mathf.Max(
                                    0.08f,
                                    fx.attackInterval > 0 ? fx.attackInterval : hero.cooldown);
                                if (av.miraThrow)
                                {
                                    // A throw already begun this frame skips the rest of this
                                    // effect entirely; its uid is already recorded, so it is not
                                    // replayed.
                                    if (av.miraThrow.StartedThisFrame) continue;
                                    if (ultimate
                                        && definition.ultimateSkill.kind
                                            == AbilityKind.GroundFire)
                                        av.miraThrow.ConfigureGroundFire(
                                            definition.ultimateSkill.releaseFraction,
                                            definition.ultimateSkill.flightSeconds);
                                    else
                                    {
                                        // The closure captures the target uid, not the enemy, and
                                        // looks it up at each call: it yields null once that enemy
                                        // is gone or at 0 hp, else where it will be after the
                                        // given seconds.
                                        int victim = fx.target;
                                        av.miraThrow.PredictTarget = (seconds) =>
                                        {
                                            var live = ViewedPlayer?.enemies.Find(
                                                e2 => e2.uid == victim && e2.hp > 0);
                                            return live == null
                                                ? (Vector3?)null
                                                : MiraThrowVisual.PredictLanding(
                                                    Catalog.Maps[mapIndex], live, state.time,
                                                    seconds);
                                        };
                                    }
                                }
                                // packageUltimate means the authored ultimate visual plays. Attack
                                // draws its own projectile for ordinary attacks, and for ultimates
                                // only when that visual is off and PlainUltimateArrow agrees;
                                // throwers aim near the ground (0.06) rather than at body height
                                // (0.7).
                                bool packageUltimate = ultimate
                                    && BattlePreferences.UltimateEffects;
                                av.Attack(
                                    WorldArt.V(fx.to, av.miraThrow ? .06f : .7f), swing,
                                    !ultimate || !packageUltimate && PlainUltimateArrow(hero));
                                if (ultimate
                                    && definition.ultimateSkill.kind
                                        == AbilityKind.Abyss)
                                    ThrowAbyss(av, fx, definition.ultimateSkill);
                                if (packageUltimate) PlayUltimateVisual(p, hero, av, fx);
                                else if (ultimate) PlayPlainUltimate(p, hero, av, fx);
                                HeroAttackRelease.Begin(av);
                                // Fallback path, taken for every ultimate, when attack effects are
                                // switched off, or when PlayAttackVisual reports it drew nothing;
                                // PlayAttackVisual is not called in the first two cases.
                                if (ultimate || !BattlePreferences.AttackEffects
                                    || !PlayAttackVisual(p, hero, av, fx))
                                {
                                    if (!ultimate
                                        && GenericAttackBolt(hero, av, definition))
                                    {
                                        var boltColor = HeroEffectColor(
                                            p, hero, out var boltAccent);
                                        // The bolt goes through HeroAttackRelease so it spawns at
                                        // the release point of the swing begun above.
                                        HeroAttackRelease.Show(av, () =>
                                            SpawnCombatVisual(
                                                fx, boltColor, definition.ability, boltAccent));
                                    }
                                    if (!ultimate && hero.id == "azar")
                                        PlainChainHops(p, hero, av, fx);
                                }
                            }
                        }
                        else if ((fx.kind == "hit" || fx.kind == "double") && av && av.fangClaws)
                        {
                            av.fangClaws.Hit(WorldArt.V(fx.to, .45f));
                        }
                        else if (fx.kind == "minion" && MinionStrike(p, hero, fx)) { }
                        else if (BattlePreferences.AttackEffects
                            && PlayGarrStrike(p, hero, fx)) { }
                        else if (BattlePreferences.AttackEffects
                            && PlayAzarVerdict(p, hero, av, fx)) { }
                        else
                        {
                            // CombatVisualKind turns kinds with no generic visual into null;
                            // summons are also skipped for heroes whose guardian summon has its
                            // own view.
                            string shown = CombatVisualKind(fx.kind);
                            if (shown != null
                                && !(shown == "summon"
                                    && (GuardianSummon(hero) || AldrenGuardian(hero))))
                            {
                                Color accentColor = default;
                                // Effects without a hero source fall back to Gold with no accent.
                                Color color = hero != null
                                    ? HeroEffectColor(p, hero, out accentColor) : Gold;
                                HeroAttackRelease.Show(av, () =>
                                    SpawnCombatVisual(fx, color, shown, accentColor));
                            }
                        }
                    }
                }
            SyncUltimateStates(p); SyncAttackStates(p); NoteEnemyHealth(p); SyncCrowdControl(p);
            // Bounds the seen-effect set: past 8000 ids it is emptied whole rather than trimmed.
            if (effects.Count > 8000) effects.Clear();
            UpdatePlacementFeedback();
        }
        /// <summary>
        /// Maps an effect kind to the visual name SpawnCombatVisual takes, or null for kinds drawn
        /// elsewhere or not at all.
        /// </summary>
        private static string CombatVisualKind(string kind)
        {
            switch (kind)
            {
                case "hit": case "double":
                case "poison": case "plague": case "fire": case "passive":
                case "abyss": case "abyssBlast":
                    return null;
                default:
                    return kind;
            }
        }
        private void SpawnCombatVisual(Effect fx, Color color, string kind, Color accent = default)
        {
            var go = new GameObject("Magic • " + kind);
            var view = go.AddComponent<MagicEffect>();
            // Parented under world when one exists, keeping its world position; the bolt runs from
            // 0.85 above the source point to 0.45 above the target point.
            if (world) go.transform.SetParent(world, true);
            view.Init(WorldArt.V(fx.from, .85f), WorldArt.V(fx.to, .45f), color, kind, accent);
        }
        private Player InvasionOwner(Player p, Enemy e)
        {
            // The invader's owner is its sourcePlayerId, or this player's opponent when that is
            // empty; null with no state or no match.
            return state?.players.Find(x => x.id == (string.IsNullOrEmpty(e.sourcePlayerId) ? p.opponentId : e.sourcePlayerId));
        }
        private string EffectiveSkin(HeroDef d, string skin)
        {
            // Returns the skin id only if its asset is loaded, the catalog lists it for this hero,
            // and it carries a model or at least one non-null material; otherwise "", the base
            // look. A named skin with no asset yet is requested, so a later call can succeed.
            var asset = BalanceAssetLibrary.FindSkin(skin);
            if (!asset && !string.IsNullOrEmpty(skin))
                SkinContent.Request(skin);
            return d != null && asset
                && SkinCatalog.Find(skin)?.heroId == d.id
                && (asset.model || (asset.materials != null
                    && asset.materials.Any(m => m != null)))
                ? skin : "";
        }
        private string OwnerSkin(Player owner, HeroDef d) => d == null ? "" : EffectiveSkin(d, SkinCatalog.For(owner, d.id));
        /// <summary>
        /// On the home screen or without a game state the account's selected skin is used; in a
        /// match, the viewed player's.
        /// </summary>
        private string ViewSkin(HeroDef d) => d == null ? "" : EffectiveSkin(d, home || state == null
            ? SkinCatalog.Selected(account?.Progress, d.id) : SkinCatalog.For(ViewedPlayer, d.id));

        private GameObject HeroModel(HeroDef d, string skin = "")
        {
            var asset = BalanceAssetLibrary.FindSkin(skin);
            // Lookup order: skin model for this hero, the hero's library model, Models/ plus
            // d.model from Resources, then Models/Warrior.
            if (asset && asset.model && SkinCatalog.Find(skin)?.heroId == d.id) return asset.model;
            var definition = BalanceAssetLibrary.Find(d.id);
            return definition?.model
                ?? Resources.Load<GameObject>("Models/" + d.model)
                ?? Resources.Load<GameObject>("Models/Warrior");
        }
        private void ApplySkinMaterials(ActorView actor, HeroDef d, string skin)
        {
            // Records the skin even when nothing is recoloured, since SyncViews compares it to
            // decide whether to rebuild the actor.
            actor.skin = skin ?? "";
            var asset = BalanceAssetLibrary.FindSkin(skin);
            // Only material-only skins are applied here; model skins already came through
            // HeroModel.
            if (asset && !asset.model && asset.materials != null && asset.materials.Length > 0
                && SkinCatalog.Find(skin)?.heroId == d.id)
            {
                // Skin materials fill slots in order across all renderers under body, inactive
                // ones included, and null entries keep the original. With renderers of 2 and 3
                // slots and 4 materials, the first gets materials 0 and 1, the second 2 and 3, and
                // its third slot is untouched.
                int i = 0; foreach (var renderer in actor.body.GetComponentsInChildren<Renderer>(true))
                { var mats = renderer.sharedMaterials;
                  for (int j = 0; j < mats.Length && i < asset.materials.Length; j++, i++)
                      if (asset.materials[i]) mats[j] = asset.materials[i];
                  renderer.sharedMaterials = mats; }
            }
        }

        private void Decorate(ActorView actor, HeroDef d, float scale = 1)
        {
            if (BalanceAssetLibrary.Find(d.id)?.wolfDecoration == true) WolfDesign.Apply(actor, d);
            // Rarity ornaments go only on actors without the hero animation, taireShot or
            // miraThrow components: a spinning ring from rarity 2, plus at rarity 3 three crystals
            // 120° apart on a 0.42 radius.
            if (!actor.heroAnimation && !actor.taireShot && !actor.miraThrow)
            {              var mat = WorldArt.Mat(WorldArt.RaceColor(d.race), 0.25f, 1f);
                if (d.rarity >= 2) WorldArt.Ring(actor.transform, new Vector3(0, 1.25f * scale, 0), 0.25f * scale, .014f * scale, mat, 24).AddComponent<Drift>().spin = new Vector3(0, 20, 0);
                if (d.rarity == 3) for (int i = 0; i < 3; i++)
                {
                    float a = i * Mathf.PI * 2 / 3f;
                    WorldArt.Crystal(actor.transform, new Vector3(Mathf.Cos(a) * .42f, .75f, Mathf.Sin(a) * .42f) * scale, .12f * scale, mat).AddComponent<Drift>();
                }
            }
            // visualBounds grows by the eight corners of each decoration mesh outside body, in the
            // actor's local space; corner i takes +x, +y, +z from its bits 1, 2, 4, so i = 5 is
            // (+x, -y, +z).
            foreach (var mesh in actor.GetComponentsInChildren<MeshFilter>())
                if (!mesh.transform.IsChildOf(actor.body) && mesh.sharedMesh)
                {
                    var bounds = mesh.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                        actor.visualBounds.Encapsulate(actor.transform.InverseTransformPoint(mesh.transform.TransformPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))));
                }
        }
        /// <summary>Portrait for a hero, cached: a real card art if the pack
        /// ships one (see CardArt.cs), otherwise a live 3D render of the
        /// game's own model through a scratch RenderTexture. Either way the
        /// portrait shows exactly what the player will see on the field.</summary>
        private Texture Portrait(HeroDef d) => SkinPortrait(d, ViewSkin(d));

        /// <summary>
        /// Null for an unknown hero. The skin's card art, then its portrait, is used whenever the
        /// catalog ties the skin to this hero, without EffectiveSkin's model or material check;
        /// otherwise portrait art or a model render follows.
        /// </summary>
        public Texture SkinPortrait(string heroId, string skinId)
        {
            var d = Hero(heroId);
            if (d == null) return null;
            var a = BalanceAssetLibrary.FindSkin(skinId);
            var art = a && SkinCatalog.Find(skinId)?.heroId == d.id
                ? ArtTexture(CardArt.Resolve(a.card)) ?? ArtTexture(CardArt.Resolve(a.portrait))
                : null;
            return art ? art : SkinPortrait(d, skinId);
        }

        private Texture SkinPortrait(HeroDef d, string skin) => ArtTexture(PortraitArt(d, skin)) ?? ModelPortrait(d, skin);

        /// <summary>Authored portrait art for the card surface: the skin's
        /// portrait when the skin is in effect, else the hero's own, or null
        /// when the bundle ships no real art — the card then takes the
        /// rendered 3-D portrait. Art is resolved by path
        /// (CardArt.Resolve).</summary>
        private UnityEngine.Object PortraitArt(HeroDef d, string skin)
        {
            skin = EffectiveSkin(d, skin);
            UnityEngine.Object a = string.IsNullOrEmpty(skin)
                ? BalanceAssetLibrary.Find(d.id)?.portrait
                : BalanceAssetLibrary.FindSkin(skin).portrait;
            a = CardArt.Resolve(a);
            return IsArt(a) ? a : null;
        }

        /// <summary>
        /// The Unity bool test rejects destroyed or missing objects, and other asset types fail the
        /// type checks.
        /// </summary>
        private static bool IsArt(Object art)
            => (art is Texture2D t && t) || (art is Sprite s && s);

        /// <summary>Texture behind an art asset: a Texture2D used directly,
        /// or a Sprite's packed texture (the renderers want Texture).</summary>
        private static Texture2D ArtTexture(Object art)
        {
            if (art is Texture2D tex && tex) return tex;
            if (art is Sprite sprite && sprite) return sprite.texture;
            return null;
        }

        private Texture ModelPortrait(HeroDef d, string skin = "")
        {
            skin = EffectiveSkin(d, skin);
            // Cached per hero and effective skin, so a skin that falls back to the base look
            // shares the base entry; entries are RenderTextures kept until OnDestroy.
            string key = d.id + "|" + skin;
            if (portraits.TryGetValue(key, out var t)) return t;
            // One model under the pedestal, a camera straight on it; nothing else
            // on the portrait layer. The scene is parked out of view until the shot is done.
            var pod = new GameObject("Portrait studio " + key);
            // Parked away from the play area; layer 30 on every child plus the camera mask 1 << 30
            // limits the shot to this model.
            pod.transform.position = new Vector3(100, 20f, 0);
            var actor = pod.AddComponent<ActorView>();
            actor.Setup(HeroModel(d, skin), WorldArt.RaceColor(d.race), 1.8f, false);
            Decorate(actor, d);
            ApplySkinMaterials(actor, d, skin);
            // Turned a quarter toward the light so the face and the character read.
            pod.transform.rotation = Quaternion.Euler(0, 155, 0);
            foreach (var tr in pod.GetComponentsInChildren<Transform>()) tr.gameObject.layer = 30;
            var cam = new GameObject("Portrait camera").AddComponent<Camera>();
            cam.transform.position = new Vector3(100, 21.15f, -3.5f);
            cam.transform.LookAt(new Vector3(100, 20.9f, 0));
            // Orthographic size 1.12 frames 2.24 units of height around the look point.
            cam.orthographic = true; cam.orthographicSize = 1.12f;
            cam.cullingMask = 1 << 30; cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = Color.clear;
            var rt = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32);
            // Renders once on demand, then detaches the target so the camera no longer writes to
            // the cached texture.
            cam.targetTexture = rt; cam.Render(); cam.targetTexture = null;
            // Deactivated before Destroy, which only takes effect at frame end, so neither appears
            // for the rest of the frame.
            pod.SetActive(false); cam.gameObject.SetActive(false);
            Destroy(cam.gameObject); Destroy(pod);
            return portraits[key] = rt;
        }

        private void OnDestroy()
        {
            Time.timeScale = 1;          // never leave the scene frozen
            FlushCameraPreferences();
            network?.Dispose();
            // Clears the static hook only if it still holds this instance's handler; delegate
            // equality compares target and method, so a handler set by another object stays.
            if (BattleSession.ResumeRequested == new System.Action<BattleSession.Active>(ResumeStoredBattle))
                BattleSession.ResumeRequested = null;
            // Releases the cached portrait render textures and battle sprites.
            foreach (var t in portraits.Values) Destroy(t);
            foreach (var sprite in battleSprites.Values) Destroy(sprite);
        }

        /// <summary>
        /// Places a rect by 1600x900 layout coordinates measured from the top-left with y downward:
        /// anchored top-centre with a top-left pivot, so x - 800 makes x relative to the centre.
        /// </summary>
        private RectTransform LayoutRect(string name, Transform parent, float x, float y, float w, float h)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x - 800, -y);
            rt.sizeDelta = new Vector2(w, h);
            if (parent == ui)
            {
                // Under the root ui the layout is scaled to fit and centred vertically: at
                // 1600x1200 scale is 1 and content shifts down (1200 - 900) * 0.5 = 150; at
                // 1920x1080 scale is 1.2 and x = 0 lands at -960. Horizontal centring comes from
                // the centre anchor.
                float scale = Mathf.Min(ui.rect.width / 1600f, ui.rect.height / 900f);
                rt.localScale = Vector3.one * scale;
                rt.anchoredPosition = new Vector2((x - 800) * scale, -y * scale - (ui.rect.height - 900 * scale) * .5f);
            }
            return rt;
        }
        private RectTransform Box(Transform parent, float x, float y, float w, float h, Color color, string name = "Panel")
        {
            var rt = LayoutRect(name, parent, x, y, w, h);
            rt.gameObject.AddComponent<Image>().color = color;
            return rt;
        }
        private Text Label(Transform parent, string text, float x, float y, float w, float h, int size = 22, Color? color = null, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var t = LayoutRect("Text", parent, x, y, w, h).gameObject.AddComponent<RiftUGUIText>();
            t.font = font;
            LocalizedUGUIFont.Attach(t);
            // Labels wrap, truncate at the bottom and take no raycasts, so they do not block taps
            // on controls beneath.
            t.text = text; t.fontSize = size; t.color = color ?? White; t.alignment = align; t.supportRichText = true; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate;
            BossInlineIcons.Attach(t);
            return t;
        }
    }
}
