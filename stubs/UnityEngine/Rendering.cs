// Stand-in for the Unity engine's renderer data (no drawing): meshes, materials and their property
// blocks, shaders, textures, sprites, line and trail renderers, lights and cameras hold what is set
// so it can be read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum LightShadows { None, Hard, Soft }

    public class Shader : Object
    {
        /// <summary>The engine's built-in shaders and every shader a loaded bundle holds, by shader name.</summary>
        internal static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal string[] properties = new string[0];

        /// <summary>
        /// Only these two built-in names are registered, each with just the listed properties. Any
        /// other built-in shader name gives null from Find here unless a bundle registered it,
        /// while Unity finds every shader included in the build.
        /// </summary>
        static Shader()
        {
            Register("Standard", "_Color", "_MainTex", "_EmissionColor", "_EmissionMap");
            Register("Legacy Shaders/Particles/Additive", "_TintColor", "_MainTex");
        }

        internal static Shader Register(string name, params string[] properties)
        {
            var shader = new Shader { name = name, properties = properties };
            known[name] = shader;
            return shader;
        }

        public static Shader Find(string name) => known.TryGetValue(name, out Shader shader) && shader ? shader : null;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4) { name = "UnityBlack" };
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name };
    }

    /// <summary>Named shader properties: colours, floats, vectors and textures.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;
    }

    public class Material : Object
    {
        internal MaterialPropertyBlock values = new MaterialPropertyBlock();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source.values.values) values.values[pair.Key] = pair.Value;
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// A property set on the material counts here even when its shader lacks it. Unity's
        /// HasProperty looks only at the shader.
        /// </summary>
        public bool HasProperty(string name) => values.values.ContainsKey(name) || shader && shader.properties.Contains(name);
        public void SetColor(string name, Color value) => values.SetColor(name, value);
        public void SetFloat(string name, float value) => values.SetFloat(name, value);
        public void SetVector(string name, Vector4 value) => values.SetVector(name, value);
        public void SetTexture(string name, Texture value) => values.SetTexture(name, value);
        /// <summary>
        /// A property never set gives default (all zeros) here, where Unity returns the shader's
        /// default value, such as white for the Standard shader's _Color.
        /// </summary>
        public Color GetColor(string name) => values.GetColor(name);
        public float GetFloat(string name) => values.GetFloat(name);
        public Texture GetTexture(string name) => values.GetTexture(name);
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private Vector3[] m_Normals = new Vector3[0];
        private int[] m_Triangles = new int[0];
        public Bounds bounds;
        /// <summary>
        /// Always 1 here, whatever the triangles. In Unity the count can be set and varies per
        /// mesh.
        /// </summary>
        public int subMeshCount => 1;
        public int vertexCount => m_Vertices.Length;
        public bool dynamic { get; private set; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                // The engine refuses indices past the vertex array and keeps the old triangles.
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= m_Vertices.Length))
                {
                    Debug.LogError("Mesh.triangles: some indices are referencing out of bounds vertices. " + name);
                    return;
                }
                // Bounds keep their old value here until RecalculateBounds runs. Unity
                // recalculates them whenever triangles are assigned.
                m_Triangles = (int[])value.Clone();
            }
        }

        public void MarkDynamic() => dynamic = true;
        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_UV = new Vector2[0]; m_Colors = new Color[0]; m_Normals = new Vector3[0]; m_Triangles = new int[0];
            bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var result = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 vertex in m_Vertices) result.Encapsulate(vertex);
            bounds = result;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>A copy of the renderer's materials, as the engine gives.</summary>
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            foreach (var pair in block.values) properties.values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.Clear();
            foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = new Vector3[0];
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
        public Color startColor = Color.white, endColor = Color.white;
        public int numCornerVertices;

        public int positionCount
        {
            get => m_Positions.Length;
            set { Array.Resize(ref m_Positions, Mathf.Max(0, value)); }
        }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float widthMultiplier = 1f;
        public float minVertexDistance = 0.1f;
        public int numCornerVertices;
        public AnimationCurve widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient = new Gradient();
        public bool emitting = true;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        /// <summary>The camera now rendering; set only while OnWillRenderObject runs.</summary>
        public static Camera current { get; internal set; }
    }
}
