// Stand-in for Unity's rendering objects (meshes, shaders, materials, textures, sprites, renderers, lights,
// particles, LOD groups): they keep the data set on them and compute what can be computed; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off, Front, Back }
}

namespace UnityEngine
{
    // Arrays are copied in and out, as in Unity, so callers may reuse theirs.
    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Vector2[] m_uv = new Vector2[0];
        private int[] m_triangles = new int[0];

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public Bounds bounds { get; set; }

        // Setting triangles recalculates the bounds, as Unity does by default.
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            // Indices are not checked against the vertex array here, whereas Unity refuses
            // triangles that point past the last vertex and logs an error.
            set { m_triangles = (int[])value.Clone(); RecalculateBounds(); }
        }

        // Only a hint for GPU buffers, which the stand-in does not have.
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var normals = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                normals[a] += face; normals[b] += face; normals[c] += face;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            m_normals = normals;
        }

        // Tangents along each triangle's u direction (its first edge without uvs), orthogonal to the normal.
        public void RecalculateTangents()
        {
            if (m_normals.Length != m_vertices.Length) RecalculateNormals();
            var sums = new Vector3[m_vertices.Length];
            bool hasUv = m_uv.Length == m_vertices.Length;
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                Vector3 dir = e1;
                if (hasUv)
                {
                    Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) > 1e-12f) dir = (e1 * d2.y - e2 * d1.y) / det;
                }
                sums[a] += dir; sums[b] += dir; sums[c] += dir;
            }
            var tangents = new Vector4[m_vertices.Length];
            for (int i = 0; i < tangents.Length; i++)
            {
                Vector3 n = m_normals[i], t = (sums[i] - n * Vector3.Dot(n, sums[i])).normalized;
                // The w component is always 1 here, whereas Unity sets it to -1 where the uv
                // mapping is mirrored, so binormals of mirrored faces point the other way.
                tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
            m_tangents = tangents;
        }
    }

    // Shaders are made by the host (new Shader(name, properties)) and found by name.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new();
        private static readonly Dictionary<string, Shader> shaders = new();
        internal readonly HashSet<string> properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            shaders[name] = this;
        }

        public static Shader Find(string name) => shaders.TryGetValue(name, out Shader shader) && shader != null ? shader : null;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private Dictionary<int, object> values = new();
        private HashSet<string> keywords = new();
        private int queue = -1;
        private Shader m_shader;
        private static readonly int MainTex = Shader.PropertyToID("_MainTex"), MainTexSt = Shader.PropertyToID("_MainTex_ST"), ColorId = Shader.PropertyToID("_Color");

        public Material(Shader shader) => m_shader = shader;

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            queue = source.queue;
            CopyPropertiesFromMaterial(source);
        }

        // Assigning a shader drops a custom render queue back to the shader's (Geometry, 2000).
        public Shader shader { get => m_shader; set { m_shader = value; queue = -1; } }
        public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        public Vector2 mainTextureScale
        {
            get { Vector4 st = TextureSt; return new Vector2(st.x, st.y); }
            set { Vector4 st = TextureSt; SetVector(MainTexSt, new Vector4(value.x, value.y, st.z, st.w)); }
        }

        public Vector2 mainTextureOffset
        {
            get { Vector4 st = TextureSt; return new Vector2(st.z, st.w); }
            set { Vector4 st = TextureSt; SetVector(MainTexSt, new Vector4(st.x, st.y, value.x, value.y)); }
        }

        private Vector4 TextureSt => values.TryGetValue(MainTexSt, out object st) ? (Vector4)st : new Vector4(1f, 1f, 0f, 0f);

        /// <summary>
        /// This is also true for any property merely set on this material, whereas Unity asks only
        /// the material's shader.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name)) || (m_shader != null && m_shader.properties.Contains(name));

        private T Get<T>(int id) => values.TryGetValue(id, out object value) && value is T typed ? typed : default;

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public void SetFloatArray(int nameID, float[] values) => this.values[nameID] = (float[])values.Clone();

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        // Tags and passes only matter to a renderer, which the stand-in has not.
        public void SetOverrideTag(string tag, string val) { }
        public void SetShaderPassEnabled(string passName, bool enabled) { }

        // Copies the property values and keywords, not the shader.
        public void CopyPropertiesFromMaterial(Material mat)
        {
            values = mat.values.ToDictionary(pair => pair.Key, pair => pair.Value is float[] array ? array.Clone() : pair.Value);
            keywords = new HashSet<string>(mat.keywords);
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    // A CPU-side texture: pixels live in memory, so Apply has nothing to upload.
    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        /// <summary>
        /// The format, mip chain and linear arguments are ignored; pixels are always kept as
        /// Color32 with no mip levels, whereas Unity stores them in the requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false) => Reinitialize(width, height);

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
            return true;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be width * height.");
            pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];

        // Coordinates wrap like the default repeat mode.
        private int Index(int x, int y) => ((y % height + height) % height) * width + (x % width + width) % width;

        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private bool instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set { m_materials = (Material[])value.Clone(); instanced = false; } }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => sharedMaterials = new[] { value }; }

        // The first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!instanced && sharedMaterial != null)
                {
                    m_materials = (Material[])m_materials.Clone();
                    m_materials[0] = new Material(m_materials[0]) { name = m_materials[0].name + " (Instance)" };
                    instanced = true;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        // World bounds of the mesh drawn on this object (a point at its position without one).
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null
                    ? Collider.WorldBounds(transform, filter.sharedMesh.bounds)
                    : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        private bool owned;
        public Mesh sharedMesh { get; set; }

        // The first read of mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (!owned && sharedMesh != null) { sharedMesh = Instantiate(sharedMesh); owned = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; owned = true; }
        }
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => positions.Length;
            set { var resized = new Vector3[value]; Array.Copy(positions, resized, Math.Min(value, positions.Length)); positions = resized; }
        }

        public void SetPositions(Vector3[] positions)
        {
            var copy = (Vector3[])this.positions.Clone();
            Array.Copy(positions, copy, Math.Min(positions.Length, copy.Length));
            this.positions = copy;
        }

        public Vector3 GetPosition(int index) => positions[index];
    }

    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    // Particles are only counted: Emit adds, Clear removes; nothing is simulated.
    public sealed class ParticleSystem : Component
    {
        private bool playing;
        public bool isPlaying => playing;
        public int particleCount { get; private set; }

        public void Play(bool withChildren = true) { foreach (ParticleSystem system in Systems(withChildren)) system.playing = true; }
        public void Stop(bool withChildren = true) { foreach (ParticleSystem system in Systems(withChildren)) system.playing = false; }
        public void Clear(bool withChildren = true) { foreach (ParticleSystem system in Systems(withChildren)) system.particleCount = 0; }
        /// <summary>
        /// There is no upper limit here, whereas Unity stops adding particles at the system's
        /// maximum particle count.
        /// </summary>
        public void Emit(int count) => particleCount += count;

        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    /// <summary>
    /// Holds no LOD levels here, whereas Unity's LODGroup keeps an array of levels and switches
    /// their renderers by screen size.
    /// </summary>
    public class LODGroup : Component { }
}
