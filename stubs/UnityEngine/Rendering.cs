// Stand-in for Unity's meshes, renderers, materials, textures, particles, asset bundles and input codes. Nothing is
// drawn: each keeps the values it is given, for the plug-in and the example to read back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum GraphicsDeviceType { Null, Direct3D11, Vulkan, OpenGLCore, Metal }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum ParticleSystemSimulationSpace { Local, World }

    /// <summary>
    /// These members count up from zero, so their numbers differ from Unity's, which gives most
    /// keys their character code; only the names match.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2
    }

    // No graphics device is SystemInfo's answer on a dedicated server; the game stand-in sets it.
    public static class SystemInfo
    {
        /// <summary>
        /// Unity's property is read-only; this one can be set, and it starts as Direct3D11.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// Unity's vertices and triangles are properties that copy the array and check the indices;
        /// here they are plain fields with no check.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public int blendShapeCount;

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 vertex in vertices) bounds.Encapsulate(vertex);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // The mesh's bounds in world space.
        public Bounds bounds
        {
            get
            {
                // For a skinned renderer this takes the shared mesh's bounds at the renderer's own
                // transform and ignores localBounds, rootBone and bones, whereas Unity's bounds
                // follow the skinned pose.
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh is null) return new Bounds(transform.position, Vector3.zero);
                Vector3 low = mesh.bounds.min, high = mesh.bounds.max;
                var world = new Bounds(transform.TransformPoint(low), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (corner & 1) != 0 ? high.x : low.x, (corner & 2) != 0 ? high.y : low.y, (corner & 4) != 0 ? high.z : low.z)));
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
        [SerializeField] private float[] _weights = new float[0];

        public void SetBlendShapeWeight(int index, float value)
        {
            // Any index grows the weights here, with no check against the mesh's blendShapeCount
            // as Unity makes.
            if (index >= _weights.Length) Array.Resize(ref _weights, index + 1);
            _weights[index] = value;
        }

        public float GetBlendShapeWeight(int index) => index < _weights.Length ? _weights[index] : 0f;
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        [SerializeField] private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public sealed class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public sealed class Shader : Object
    {
        public Shader(string name) { this.name = name; }
        public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        /// <summary>
        /// In Unity, color and mainTexture are the _Color and _MainTex properties; here they are
        /// separate fields, so SetColor does not change color.
        /// </summary>
        public Color color = Color.white;
        public Texture mainTexture;

        public Material(Shader shader) { this.shader = shader; }
        public void SetFloat(string property, float value) => _floats[property] = value;
        public float GetFloat(string property) => _floats.TryGetValue(property, out float value) ? value : 0f;
        public void SetColor(string property, Color value) => _colors[property] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int width, height;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] pixels)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            // Any length is accepted here; Unity rejects an array whose length is not width times
            // height.
            _pixels = (Color32[])pixels.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) { isReadable = false; _pixels = null; }
        }
    }

    public sealed class Sprite : Object { }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// In Unity these modules are structs whose values, such as startLifetime and rateOverTime,
        /// are curves; here they are classes holding plain floats.
        /// </summary>
        public readonly MainModule main = new MainModule();
        public readonly EmissionModule emission = new EmissionModule();

        [Serializable]
        public sealed class MainModule
        {
            public Color startColor = Color.white;
            public float startLifetime = 5f, startSize = 1f, startSpeed = 5f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        [Serializable]
        public sealed class EmissionModule
        {
            public float rateOverTime = 10f;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    // A real bundle is made by the Unity editor. This reads the placeholder form: '#' lines are comments, and each
    // "Shader <name>" line is a shader the bundle holds.
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _assets = new List<Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var reader = new StreamReader(stream);
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string[] parts = line.Trim().Split(' ', 2);
                if (parts.Length == 2 && parts[0] == "Shader") bundle._assets.Add(new Shader(parts[1].Trim()));
            }
            // Unity gives null for data that is not a bundle.
            return bundle._assets.Count > 0 ? bundle : null;
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
    }
}
