using UnityEngine;

namespace BrineTix
{
    // Keeps optional atmosphere outside Low and promotes only matching assets in child
    // prefabs. Meshes, collision proxies and locomotion data remain shared by all levels.
    [ExecuteAlways]
    public sealed class QualityDetail : MonoBehaviour
    {
        /// <summary>
        /// Child renderers are shown only at quality levels at or above this value.
        /// </summary>
        [Range(0, 3)] public int minimumLevel = 2;
        Renderer[] renderers;
        int applied = -1;
        /// <summary>
        /// Static cache shared by all instances, looked up again once the environment is destroyed.
        /// </summary>
        static ArenaEnvironment environment;
        // A prefab placed from Tools must wake already restored, even its first enable precedes LateUpdate.
        void OnEnable() { applied = -1; LateUpdate(); }
        void LateUpdate()
        {
            if (!environment) environment = FindAnyObjectByType<ArenaEnvironment>();
            // The scene's ArenaEnvironment quality wins. Failing that, GraphicsQuality.Level is
            // used in play mode and 2 in the editor.
            Apply(environment ? environment.quality :
                Application.isPlaying ? GraphicsQuality.Level : 2);
        }
        public void Apply(int level)
        {
            // Skips work when the level is unchanged. OnEnable resets applied to force a pass.
            if (level == applied) return;
            applied = level;
            // Cached on first use, including inactive children. Renderers added later are not
            // picked up.
            if (renderers == null) renderers = GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers) if (renderer) renderer.enabled = level >= minimumLevel;
        }
    }
}
