// Stand-in for Unity's renderers, Camera, Light, LOD, Terrain, Cloth, Screen/Quality/Cursor, Gizmos, Graphics and UnityEngine.Rendering(.Universal) (Airmen build without Unity).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1 }
    public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum RenderingPath { Forward = 1 }
    public enum CursorLockMode { None, Locked, Confined }

    public class Renderer : Component
    {
        bool on = true;
        Material[] mats = new Material[0];
        int instancedFor;                  // instance id of the renderer that owns instanced copies (not this one after a clone)
        bool hasLocalBounds; Bounds localB;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool enabled { get => on; set => on = value; }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; m[0] = value; mats = m; instancedFor = 0; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instancedFor = 0; } }
        // First access to material(s) gives this renderer its own copies, as Unity does.
        void Instance()
        {
            if (instancedFor == GetInstanceID()) return;
            var m = new Material[mats.Length];
            for (int i = 0; i < m.Length; i++) if (mats[i]) m[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
            mats = m; instancedFor = GetInstanceID();
        }
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; instancedFor = GetInstanceID(); }
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; instancedFor = GetInstanceID(); }
        }
        internal virtual Mesh BoundsMesh => null;
        public Bounds localBounds
        {
            get { var m = BoundsMesh; return hasLocalBounds ? localB : m ? m.bounds : new Bounds(); }
            set { localB = value; hasLocalBounds = true; }
        }
        // World-space box around the local bounds' corners.
        public virtual Bounds bounds
        {
            get
            {
                var lb = localBounds; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var e = lb.extents;
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                }
                return b;
            }
        }
        public bool isVisible
        {
            get
            {
                if (!on || !gameObject.activeInHierarchy) return false;
                var b = bounds;
                foreach (var c in FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled && c.Sees(b)) return true;
                return false;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh { get { var f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public SkinQuality quality;
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public Vector2 size = Vector2.one;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[2];
        Gradient grad = new Gradient();
        AnimationCurve width = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier = 1f;
        public int numCornerVertices;
        public int positionCount { get => pts.Length; set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(pts, p, Math.Min(pts.Length, p.Length)); pts = p; } }
        public void SetPositions(Vector3[] positions)
        {
            var p = (Vector3[])pts.Clone();
            Array.Copy(positions, p, Math.Min(positions.Length, p.Length));
            pts = p;
        }
        static Gradient Copy(Gradient g) { var c = new Gradient(); c.SetKeys(g.colorKeys, g.alphaKeys); return c; }
        public Gradient colorGradient { get => Copy(grad); set => grad = Copy(value); }
        public AnimationCurve widthCurve { get => new AnimationCurve(width.keys); set => width = new AnimationCurve(value.keys); }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, orthographicSize = 5f;
        public bool orthographic;
        float aspectSet = -1f;
        public RenderTexture targetTexture;
        public DepthTextureMode depthTextureMode;
        public RenderingPath renderingPath = RenderingPath.Forward;
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect { get => aspectSet > 0 ? aspectSet : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set => aspectSet = value; }
        float HalfHeight(float depth) => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * depth;
        // Viewport: x,y in 0..1 across the view, z = distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hh = HalfHeight(l.z);
            if (hh == 0f) return new Vector3(0.5f, 0.5f, l.z);
            return new Vector3(l.x / (hh * aspect) * 0.5f + 0.5f, l.y / hh * 0.5f + 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hh = HalfHeight(position.z);
            var l = new Vector3((position.x - 0.5f) * 2f * hh * aspect, (position.y - 0.5f) * 2f * hh, position.z);
            return transform.position + transform.rotation * l;
        }
        // Bounding sphere against the view frustum's near and side planes.
        internal bool Sees(Bounds b)
        {
            float r = b.extents.magnitude;
            var l = Quaternion.Inverse(transform.rotation) * (b.center - transform.position);
            if (l.z < nearClipPlane - r) return false;
            if (orthographic) return Mathf.Abs(l.x) <= orthographicSize * aspect + r && Mathf.Abs(l.y) <= orthographicSize + r;
            float tv = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), th = tv * aspect;
            return (Mathf.Abs(l.x) - l.z * th) / Mathf.Sqrt(1f + th * th) <= r && (Mathf.Abs(l.y) - l.z * tv) / Mathf.Sqrt(1f + tv * tv) <= r;
        }
        public void Render() => RenderPipelineManager.BeginCamera(this);
        public void SetTargetBuffers(RenderBuffer colorBuffer, RenderBuffer depthBuffer) => targetTexture = colorBuffer.rt;
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public void SetLODs(LOD[] lods) => this.lods = (LOD[])lods.Clone();
    }

    public class Terrain : Behaviour
    {
        // No height data is loaded, so the ground is flat at the terrain's own height.
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }

    public class Cloth : Component
    {
        public bool enabled = true;
        public Vector3 externalAcceleration, randomAcceleration;
    }

    public struct Resolution
    {
        public int width, height;
        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 }, new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 }, new Resolution { width = 2560, height = 1440 }
        };
        public static Resolution currentResolution => new Resolution { width = width, height = height };
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    }

    // The level set at run time is kept for the next run, as the standalone player keeps it (its preference UnityGraphicsQuality).
    public static class QualitySettings
    {
        public static float lodBias = 1f;
        public static int vSyncCount = 1;
        public static int GetQualityLevel() => PlayerPrefs.GetInt("UnityGraphicsQuality", 5);
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => PlayerPrefs.SetInt("UnityGraphicsQuality", Mathf.Clamp(index, 0, 5));
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Gizmos
    {
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static class Graphics
    {
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties,
            ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera) { }
    }

    public sealed class GraphicsBuffer { }

    // Static rendering state back to its start values; for EngineHost.Reset.
    internal static class RenderingState
    {
        internal static void Reset()
        {
            Screen.SetResolution(1920, 1080, true); QualitySettings.SetQualityLevel(5); QualitySettings.lodBias = 1f; QualitySettings.vSyncCount = 1;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true; Gizmos.color = Color.white; Gizmos.matrix = Matrix4x4.identity;
            RenderTexture.active = null; Shader.ResetGlobals(); RenderPipelineManager.Clear();
            UnityEngine.Profiling.Profiler.enabled = UnityEngine.Profiling.Profiler.enableBinaryLog = false; UnityEngine.Profiling.Profiler.logFile = "";
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        // Handlers run inside the render loop in Unity: a throwing one is logged, not passed to Camera.Render's caller.
        internal static void BeginCamera(Camera c)
        {
            if (beginCameraRendering == null) return;
            foreach (Action<ScriptableRenderContext, Camera> h in beginCameraRendering.GetInvocationList())
                try { h(default, c); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void Clear() => beginCameraRendering = null;
    }

    public class VolumeComponent : ScriptableObject { public bool active = true; }

    public class Vector4Parameter
    {
        public Vector4 value; public bool overrideState;
        public Vector4Parameter(Vector4 value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(Vector4 x) { overrideState = true; value = x; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class LiftGammaGain : VolumeComponent { public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f)); }
    public sealed class MotionBlur : VolumeComponent { }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public class UniversalRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }

    public class UniversalRenderPipelineAsset : ScriptableObject { }
}
