using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Mesh the generator issued for one road tile: destroyed together with this component,
    /// so a re-issued road never strands meshes in memory.
    /// </summary>
    [ExecuteAlways]
    public sealed class OwnedRoadMesh : MonoBehaviour
    {
        public Mesh mesh;

        void OnDestroy()
        {
            // Nothing to free when no mesh was assigned or it is already destroyed.
            if (!mesh)
            {
                return;
            }
            // Destroy is deferred and only valid in play mode. ExecuteAlways lets this run in the
            // editor, where the mesh must go at once through DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(mesh);
            }
            else
            {
                DestroyImmediate(mesh);
            }
        }
    }

    /// <summary>
    /// View of one generated road tile: the grid coordinates and the road connections.
    /// View data only.
    /// </summary>
    public sealed class RoadTileView : MonoBehaviour
    {
        public int x;
        public int z;
        public RoadConnections connections;
    }
}
