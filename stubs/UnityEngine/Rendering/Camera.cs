// Stand-in for Unity's engine: Camera with Unity's perspective and orthographic projection math, and ray tests
// against the colliders' shapes in world space (Physics.Raycast). No renderer and no physics simulation: each
// frame every enabled camera only announces its rendering through RenderPipelineManager, in depth order.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>The live components of one kind, in creation order (Unity's lists of cameras, colliders, canvases).</summary>
    internal static class Registry<T> where T : Component
    {
        /// <summary>
        /// Components add themselves to a per-type registry on construction, and Live drops
        /// destroyed entries and keeps only those on active, non-asset objects whose behaviours are
        /// enabled. Camera.main, allCameras, the frame hook and the physics queries all read that
        /// list on each call, so nothing is cached between queries. Camera builds its pixel
        /// rectangle from the normalized rect and the target texture or screen size, and every
        /// screen, viewport and world conversion uses that rectangle with the projection and
        /// world-to-camera matrices, which are computed afresh unless set explicitly.
        /// Physics.RaycastAll filters colliders by enabled flag, layer mask and trigger rule, asks
        /// each shape for its own hit and sorts by distance, and Raycast and RaycastNonAlloc take
        /// their results from that list.
        /// </summary>
        static readonly List<T> s_All = new List<T>();
        internal static void Add(T c) => s_All.Add(c);
        internal static List<T> Live()
        {
            s_All.RemoveAll(c => c == null);
            var list = new List<T>();
            foreach (var c in s_All) if (c.gameObject != null && !c.gameObject.m_IsAsset && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)) list.Add(c);
            return list;
        }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public partial class Camera : Behaviour
    {
        public Camera() { Registry<Camera>.Add(this); }

        private float m_Aspect = -1f;
        private Matrix4x4? m_Projection, m_WorldToCamera;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public static Camera main
        {
            get
            {
                foreach (var c in Registry<Camera>.Live()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera[] allCameras => Registry<Camera>.Live().ToArray();

        private Vector2 TargetSize => targetTexture ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);
        public Rect pixelRect
        {
            get { var s = TargetSize; return new Rect(rect.x * s.x, rect.y * s.y, rect.width * s.x, rect.height * s.y); }
            set { var s = TargetSize; rect = new Rect(value.x / s.x, value.y / s.y, value.width / s.x, value.height / s.y); }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect { get => m_Aspect > 0f ? m_Aspect : pixelHeight > 0 ? pixelRect.width / pixelRect.height : 1f; set => m_Aspect = value; }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }

        /// <summary>World to camera space: the camera's unscaled transform inverted, z flipped so the camera looks down -z.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => m_WorldToCamera = value;
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>Screen pixels (x, y) and the distance in front of the camera (z).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w == 0f ? 1e-7f : clip.w;
            var r = pixelRect;
            return new Vector3(r.x + (clip.x / w + 1f) * 0.5f * r.width, r.y + (clip.y / w + 1f) * 0.5f * r.height, -view.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var s = WorldToScreenPoint(position);
            var r = pixelRect;
            return new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position) { var r = pixelRect; return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z); }

        /// <summary>The near and far clip plane points under a screen point, in camera space.</summary>
        private void Unproject(Vector2 screen, out Vector3 near, out Vector3 far)
        {
            var r = pixelRect;
            float x = (screen.x - r.x) / r.width * 2f - 1f, y = (screen.y - r.y) / r.height * 2f - 1f;
            var inverse = projectionMatrix.inverse;
            var n = inverse * new Vector4(x, y, -1f, 1f);
            var f = inverse * new Vector4(x, y, 1f, 1f);
            near = new Vector3(n.x, n.y, n.z) / n.w;
            far = new Vector3(f.x, f.y, f.z) / f.w;
        }

        /// <summary>The world point under a screen point at z world units in front of the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Unproject(position, out var near, out var far);
            float t = Mathf.Approximately(far.z, near.z) ? 0f : (-position.z - near.z) / (far.z - near.z);
            return cameraToWorldMatrix.MultiplyPoint3x4(near + (far - near) * t);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position) => ScreenToWorldPoint(ViewportToScreenPoint(position));

        /// <summary>From the near plane through the screen point.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Unproject(pos, out var near, out var far);
            var m = cameraToWorldMatrix;
            var a = m.MultiplyPoint3x4(near);
            return new Ray(a, (m.MultiplyPoint3x4(far) - a).normalized);
        }

        public Ray ViewportPointToRay(Vector3 pos) => ScreenPointToRay(ViewportToScreenPoint(pos));

        /// <summary>There is no renderer: rendering announces the camera to the pipeline's listeners.</summary>
        public void Render()
        {
            RenderPipelineManager.BeginCamera(this);
            RenderPipelineManager.EndCamera(this);
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterFrame()
        {
            StandIn.PlayerHooks.Frame.Add(() =>
            {
                var cameras = allCameras;
                Array.Sort(cameras, (a, b) => a.depth.CompareTo(b.depth));
                foreach (var c in cameras) if (c) c.Render();
            });
        }
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Colliders read their transforms at each query, so they are always in sync.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        /// <summary>Every enabled collider on an active object in the mask that the ray enters within maxDistance, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var dir = ray.direction.normalized;
            var result = new List<RaycastHit>();
            foreach (var c in Registry<Collider>.Live())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                if (c.RaycastShape(ray.origin, dir, out var hit) && hit.distance <= maxDistance) { hit.collider = c; result.Add(hit); }
            }
            // Hits come back sorted nearest first, while Unity gives no guaranteed order for
            // RaycastAll or RaycastNonAlloc results.
            result.Sort((a, b) => a.distance.CompareTo(b.distance));
            return result.ToArray();
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }
    }

    public partial class Collider : Component
    {
        public Collider() { Registry<Collider>.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world-space box around the shape.</summary>
        public Bounds bounds => LocalBoundsToWorld(LocalBounds(), transform.localToWorldMatrix);

        internal virtual Bounds LocalBounds() => new Bounds();

        internal static Bounds LocalBoundsToWorld(Bounds local, Matrix4x4 m)
        {
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            var e = local.extents;
            for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        /// <summary>The ray (unit direction) against the shape; a ray starting inside the shape does not hit it, as in Unity.</summary>
        internal virtual bool RaycastShape(Vector3 origin, Vector3 dir, out RaycastHit hit) => RaycastBox(LocalBounds(), origin, dir, out hit);

        /// <summary>The ray in the collider's local space against a local box; the hit point, normal and distance back in world space.</summary>
        internal bool RaycastBox(Bounds box, Vector3 origin, Vector3 dir, out RaycastHit hit)
        {
            hit = default;
            var toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(dir);
            Vector3 min = box.min, max = box.max;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || axis < 0) return false;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1f : 1f;
            var p = origin + dir * tmin;
            hit = new RaycastHit { point = p, distance = tmin, normal = (toLocal.transpose.MultiplyVector(n)).normalized };
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));

        /// <summary>The sphere in world space, its radius scaled by the largest axis of the object's scale.</summary>
        internal override bool RaycastShape(Vector3 origin, Vector3 dir, out RaycastHit hit)
        {
            hit = default;
            var s = transform.lossyScale;
            var c = transform.TransformPoint(center);
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var oc = origin - c;
            float b = Vector3.Dot(oc, dir), cc = Vector3.Dot(oc, oc) - r * r, h = b * b - cc;
            if (h < 0f || cc < 0f) return false;
            float t = -b - Mathf.Sqrt(h);
            if (t < 0f) return false;
            var p = origin + dir * t;
            hit = new RaycastHit { point = p, distance = t, normal = (p - c).normalized };
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            var size = Vector3.one * (radius * 2f);
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }

        /// <summary>The capsule in world space: a segment between the cap centres and a radius scaled by the object's scale.</summary>
        internal override bool RaycastShape(Vector3 origin, Vector3 dir, out RaycastHit hit)
        {
            hit = default;
            var s = transform.lossyScale;
            var axis = Vector3.zero;
            axis[direction] = Mathf.Max(0f, height / 2f - radius);
            float r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            Vector3 pa = transform.TransformPoint(center - axis), pb = transform.TransformPoint(center + axis);
            Vector3 ba = pb - pa, oa = origin - pa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, dir), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(dir, oa), oaoa = Vector3.Dot(oa, oa);
            float a = baba - bard * bard, b = baba * rdoa - baoa * bard, c = baba * oaoa - baoa * baoa - r * r * baba;
            float h = b * b - a * c, t = -1f;
            Vector3 normalBase = pa;
            if (h >= 0f && a > 1e-9f)
            {
                t = (-b - Mathf.Sqrt(h)) / a;
                float y = baoa + t * bard;
                if (y > 0f && y < baba) normalBase = pa + ba * (y / baba);
                else t = -1f;
            }
            if (t < 0f)
            {
                foreach (var cap in new[] { pa, pb })
                {
                    var oc = origin - cap;
                    float bb = Vector3.Dot(dir, oc), cc = Vector3.Dot(oc, oc) - r * r, hh = bb * bb - cc;
                    if (hh < 0f || cc < 0f) continue;
                    float tc = -bb - Mathf.Sqrt(hh);
                    if (tc >= 0f && (t < 0f || tc < t)) { t = tc; normalBase = cap; }
                }
                if (t < 0f) return false;
            }
            var p = origin + dir * t;
            hit = new RaycastHit { point = p, distance = t, normal = (p - normalBase).normalized };
            return true;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Ray tests go through the base box test on these bounds, so any ray that enters the
        /// mesh's bounding box counts as a hit, whereas Unity tests the mesh's triangles.
        /// </summary>
        internal override Bounds LocalBounds() => sharedMesh ? sharedMesh.bounds : new Bounds();
    }
}
