/*
 * Keeps one ground-fire visual for each non-abyss zone of a player, keyed by the zone's uid. Each
 * sync creates missing visuals, samples every live zone at the simulation time, and destroys
 * visuals whose zone has disappeared. Abyss zones go through their own sync and reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;

namespace BrineTix {
  public sealed partial class GameApp {
    // Mirrors the player's ground fire zones: a visual per zone, sampled each
    // update, destroyed once the zone is gone.
    void SyncGroundZones(Player player, float simulationTime) {
      // Collects the uids seen in this pass, so visuals for zones that are gone can be found
      // afterwards.
      var ids = new HashSet<int>();
      SyncAbyssZones(player, simulationTime);
      foreach (var zone in player.zones) {
        if (zone.abyss) continue;
        ids.Add(zone.uid);
        // A view that Unity has already destroyed fails the bool check and is rebuilt.
        if (!groundZoneViews.TryGetValue(zone.uid, out var visual) || !visual) {
          var zoneNode = new UnityEngine.GameObject("Mira ground fire • " + zone.uid);
          zoneNode.transform.SetParent(world, false);
          visual = zoneNode.AddComponent<GroundFireVisual>();
          groundZoneViews[zone.uid] = visual;
        }
        visual.Sample(zone, simulationTime);
      }
      // The keys are copied with ToArray so the dictionary can be changed inside the loop.
      foreach (var id in groundZoneViews.Keys.Where(id => !ids.Contains(id)).ToArray()) {
        if (groundZoneViews[id]) UnityEngine.Object.Destroy(groundZoneViews[id].gameObject);
        groundZoneViews.Remove(id);
      }
    }
    void ResetGroundZones() {
      foreach (var visual in groundZoneViews.Values)
        if (visual) UnityEngine.Object.Destroy(visual.gameObject);
      groundZoneViews.Clear();
      ResetAbyssZones();
    }
  }
}
