/*
 * Swaps material textures for same-named textures from the downloadable HD set, and swaps them
 * back. Materials are registered through Track or TrackHierarchy. Refresh uses the quality level,
 * platform, catalog readiness and pack install state to decide whether to load the "HD"
 * Addressables label, apply it, or undo and release it. The loaded set, the stored originals and
 * the loading flags are static state shared by these calls. Changed fires when the applied state
 * turns on or off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BrineTix.Content;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BrineTix {
/// <summary>
/// Applies the downloaded HD textures at the highest quality setting: tracked materials get the
/// replacement texture with the same name, and the originals are put back as soon as the set is
/// no longer wanted. Only textures are swapped.
/// </summary>
public static class HdTextures {
  public const string GeneratedFolder="Assets/BrineTix/HD/Generated";
  /// <summary>
  /// Downloads apply only on mobile or when SimulateMobile is set. On other platforms, InUse is
  /// true at quality 3 and above without any download.
  /// </summary>
  public static bool MobileDevice => UnityEngine.Application.isMobilePlatform || SimulateMobile;
  public static bool SimulateMobile;
  public static bool Downloadable => MobileDevice;

  public static event Action Changed=null;

  public static bool InUse => GraphicsQuality.Level>=3&&(!Downloadable||Active);
  /// True while the downloaded set is applied.
  public static bool Active {get;private set;}
  public static int SwappedTextures {get;private set;}
  public static int LoadedTextures => hd?.Count??0;

  static readonly List<UnityEngine.Material> tracked=new List<UnityEngine.Material>();
  static readonly Dictionary<UnityEngine.Material,List<KeyValuePair<int,UnityEngine.Texture>>> originals=new Dictionary<UnityEngine.Material,List<KeyValuePair<int,UnityEngine.Texture>>>();
  static Dictionary<string,UnityEngine.Texture2D> hd=null;
  static AsyncOperationHandle<IList<UnityEngine.Texture2D>> handle;
  static bool loading=false;
  static bool waitingForCatalog=false;

  [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
  static void Reset() { tracked.Clear(); originals.Clear(); hd=null; loading=false; waitingForCatalog=false; Active=false; SwappedTextures=0; } // domain reload off

  /// Registers a material so a later load refreshes it in place.
  public static void Track(UnityEngine.Material material) { if(!material) return; if(!tracked.Contains(material)) tracked.Add(material); if(Active) Swap(material); }
  /// <summary>
  /// Inactive children are included. Track ignores duplicates and swaps at once if the set is
  /// already active.
  /// </summary>
  public static void TrackHierarchy(UnityEngine.GameObject root) { if(!root) return; foreach(var r in root.GetComponentsInChildren<UnityEngine.Renderer>(true)) foreach(var m in r.sharedMaterials) Track(m); }

  static bool Wanted => GraphicsQuality.Level>=3&&Downloadable;

  /// (Re)evaluate after the quality, the pack state or the scene changed. Idempotent.
  public static void Refresh() {
    if(!Wanted) { Unload(); return; }
    // Only one wait on the catalog is queued, and when it completes Refresh runs again from the
    // top.
    if(!ContentPacks.IsReady) { if(waitingForCatalog) return; waitingForCatalog=true; ContentPacks.ReadyAsync().GetAwaiter().OnCompleted(()=>{waitingForCatalog=false;if(ContentPacks.IsReady)Refresh();}); return; }
    if(!HdPack.Installed) { Unload(); return; }
    if(hd!=null) { if(!Active) SwapAll(); return; }
    // A load already in flight is not started twice, because its completion handler finishes the
    // work.
    if(loading) return;
    loading=true;
    handle=Addressables.LoadAssetsAsync<UnityEngine.Texture2D>("HD",null);
    handle.Completed+=done=>{
      loading=false;
      // On failure the handle is released and cleared while hd stays null, so the next Refresh
      // starts a new load.
      if(done.Status!=AsyncOperationStatus.Succeeded||done.Result==null) { UnityEngine.Debug.LogError("[Content] HD textures failed to load: "+done.OperationException?.Message); if(done.IsValid()) Addressables.Release(done); handle=default(AsyncOperationHandle<IList<UnityEngine.Texture2D>>); return; }
      hd=new Dictionary<string,UnityEngine.Texture2D>(StringComparer.Ordinal);
      // Keys are texture names compared ordinally. A later texture with the same name replaces an
      // earlier one.
      foreach(var t in done.Result) if(t) hd[t.name]=t;
      UnityEngine.Debug.Log("[Content] HD textures loaded: "+hd.Count);
      // Checked again because the quality or pack state may have changed during the load.
      if(Wanted&&HdPack.Installed) SwapAll(); else Unload();
    };
  }

  static void SwapAll() {
    Active=true;
    tracked.RemoveAll(m=>!m);
    foreach(var m in tracked) Swap(m);
    Changed?.Invoke();
  }

  static void Swap(UnityEngine.Material material) {
    // A material that has stored originals is already swapped and is skipped. One where nothing
    // matched gets no entry, so it is scanned again next time.
    if(hd==null||originals.ContainsKey(material)) return;
    List<KeyValuePair<int,UnityEngine.Texture>> stored=null;
    foreach(var property in material.GetTexturePropertyNameIDs()) {
      var texture=material.GetTexture(property);
      UnityEngine.Texture2D replacement;
      if(!texture||!hd.TryGetValue(texture.name,out replacement)||replacement==texture) continue;
      (stored??(stored=new List<KeyValuePair<int,UnityEngine.Texture>>())).Add(new KeyValuePair<int,UnityEngine.Texture>(property,texture));
      material.SetTexture(property,replacement);
      SwappedTextures++;
    }
    if(stored!=null) originals[material]=stored;
  }

  /// Puts the original textures back.
  public static void RestoreAll() {
    foreach(var entry in originals) if(entry.Key)
      foreach(var stored in entry.Value) entry.Key.SetTexture(stored.Key,stored.Value);
    originals.Clear(); SwappedTextures=0; var wasActive=Active; Active=false;
    if(wasActive) Changed?.Invoke();
  }

  public static void Unload() {
    RestoreAll();
    // A running load keeps its handle. Its completion rechecks the conditions and unloads if they
    // no longer hold.
    if(loading) return;
    if(handle.IsValid()) Addressables.Release(handle);
    handle=default(AsyncOperationHandle<IList<UnityEngine.Texture2D>>);
    hd=null;
  }
}
}
