// Stand-in for Unity's rendering types (Shader, Material, textures, Mesh, renderers, Camera,
// CommandBuffer, Light, ReflectionProbe), written from what the plug-in calls. Nothing is drawn:
// materials keep their shader and property values, meshes keep their arrays and bounds, cameras
// fire their events each frame, command buffers record their commands.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine {
    /// <summary>
    /// Plain classes hold every value the plug-in reads back: property ids come from one static
    /// name table, materials and property blocks keep values in dictionaries keyed by those ids,
    /// and cameras keep their command buffers in a list. Where this stub answers with a fixed value
    /// or ignores an argument, the comments below say how Unity differs.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444, RGB24, RGBA32, ARGB32, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444, BGRA32, RHalf, RGHalf, RGBAHalf, RFloat, RGFloat, RGBAFloat, R8 = 63 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Shadowmap, RGB565, ARGB4444, ARGB1555, Default, ARGB2101010, DefaultHDR, ARGB64, ARGBFloat, RGFloat, RGHalf, RFloat, RHalf, R8, ARGBInt, RGInt, RInt, BGRA32, RGB111110Float = 22, RG32, RGBAUShort, RG16, BGRA10101010_XR, BGR101010_XR, R16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum ShadowProjection { CloseFit, StableFit }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Shader : Object {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        internal readonly List<(string name, ShaderPropertyType type, object value)> properties = new List<(string, ShaderPropertyType, object)>();
        public int passCount = 1;
        public int renderQueue = 2000;
        /// <summary>
        /// Any shader object that has not been destroyed reports itself supported; Unity answers
        /// from whether the graphics hardware can run one of its subshaders.
        /// </summary>
        public bool isSupported { get { return this; } }
        /// <summary>Makes a shader that declares the given properties (the host's and the bundle's shaders).</summary>
        public static Shader Create(string name, int passes, params (string name, ShaderPropertyType type)[] declared) {
            var shader = new Shader { name = name, passCount = passes };
            foreach (var p in declared) shader.properties.Add((p.name, p.type, DefaultOf(p.name, p.type)));
            return shader;
        }
        /// <summary>Registers a shader so that Shader.Find answers it, as a shader built into the game is.</summary>
        public static void Register(Shader shader) { known[shader.name] = shader; }
        internal static object DefaultOf(string name, ShaderPropertyType type) {
            switch (type) {
                case ShaderPropertyType.Color: return name == "_Color" || name == "_SpecColor" || name == "_ReflectColor" ? (object)Color.white : Color.black;
                case ShaderPropertyType.Vector: return Vector4.zero;
                case ShaderPropertyType.Texture: return null;
                default: return 0f;
            }
        }
        public static Shader Find(string name) { return known.TryGetValue(name, out var s) && s ? s : null; }
        public static int PropertyToID(string name) {
            // Ids are counted from 1 in the order names are first asked for, so the same name gets
            // a different number than in Unity; code should compare ids only with ids from this
            // call.
            lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        }
        internal static string NameOf(int id) { lock (ids) return ids.FirstOrDefault(p => p.Value == id).Key; }
        public static void SetGlobalFloat(string name, float value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalFloat(int id, float value) { globals[id] = value; }
        public static float GetGlobalFloat(int id) { return globals.TryGetValue(id, out var v) && v is float f ? f : 0f; }
        public static float GetGlobalFloat(string name) { return GetGlobalFloat(PropertyToID(name)); }
        public static void SetGlobalMatrix(int id, Matrix4x4 value) { globals[id] = value; }
        public static void SetGlobalMatrix(string name, Matrix4x4 value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalTexture(int id, Texture value) { globals[id] = value; }
        public static void SetGlobalTexture(string name, Texture value) { globals[PropertyToID(name)] = value; }
        public static void SetGlobalVector(int id, Vector4 value) { globals[id] = value; }
        public int GetPropertyCount() { return properties.Count; }
        public string GetPropertyName(int index) { return properties[index].name; }
        public int GetPropertyNameId(int index) { return PropertyToID(properties[index].name); }
        public ShaderPropertyType GetPropertyType(int index) { return properties[index].type; }
        public int FindPropertyIndex(string name) { return properties.FindIndex(p => p.name == name); }
        internal bool Declares(int id) { var name = NameOf(id); return name != null && FindPropertyIndex(name) >= 0; }
        internal object DefaultValue(int id) { var i = FindPropertyIndex(NameOf(id) ?? ""); return i < 0 ? null : properties[i].value; }
    }

    public class Material : Object {
        private Shader shaderRef;
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        internal Dictionary<int, (Vector2 scale, Vector2 offset)> placement = new Dictionary<int, (Vector2, Vector2)>();
        internal Dictionary<string, string> tags = new Dictionary<string, string>();
        private List<string> keywords = new List<string>();
        private int queue = -1;
        public bool enableInstancing;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public Material(Shader shader) { shaderRef = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shaderRef = source.shaderRef; name = source.name; CopyPropertiesFromMaterial(source); queue = source.queue; tags = new Dictionary<string, string>(source.tags); enableInstancing = source.enableInstancing; }
        public Shader shader { get { return shaderRef; } set { shaderRef = value; } }
        public int renderQueue { get { return queue >= 0 ? queue : shaderRef != null ? shaderRef.renderQueue : 2000; } set { queue = value; } }
        public string[] shaderKeywords { get { return keywords.ToArray(); } set { keywords = new List<string>(value ?? new string[0]); } }
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void DisableKeyword(string k) { keywords.Remove(k); }
        public bool IsKeywordEnabled(string k) { return keywords.Contains(k); }
        public bool HasProperty(int id) { return shaderRef != null && shaderRef.Declares(id); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        private T Get<T>(int id) {
            if (values.TryGetValue(id, out var v) && v is T t) return t;
            var d = shaderRef?.DefaultValue(id);
            return d is T dt ? dt : default;
        }
        public float GetFloat(int id) { return Get<float>(id); }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public void SetFloat(int id, float value) { values[id] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetInt(int id, int value) { values[id] = (float)value; }
        public void SetInt(string name, int value) { SetInt(Shader.PropertyToID(name), value); }
        public Color GetColor(int id) { return values.TryGetValue(id, out var v) && v is Vector4 vec ? (Color)vec : Get<Color>(id); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public void SetColor(int id, Color value) { values[id] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public Vector4 GetVector(int id) { return values.TryGetValue(id, out var v) && v is Color c ? (Vector4)c : Get<Vector4>(id); }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public void SetVector(int id, Vector4 value) { values[id] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVectorArray(int id, Vector4[] value) { values[id] = value.ToArray(); }
        public void SetVectorArray(string name, Vector4[] value) { SetVectorArray(Shader.PropertyToID(name), value); }
        public void SetMatrix(int id, Matrix4x4 value) { values[id] = value; }
        public void SetMatrix(string name, Matrix4x4 value) { SetMatrix(Shader.PropertyToID(name), value); }
        public Texture GetTexture(int id) { return Get<Texture>(id); }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public void SetTexture(int id, Texture value) { values[id] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public Vector2 GetTextureScale(int id) { return placement.TryGetValue(id, out var p) ? p.scale : Vector2.one; }
        public Vector2 GetTextureOffset(int id) { return placement.TryGetValue(id, out var p) ? p.offset : Vector2.zero; }
        public void SetTextureScale(int id, Vector2 value) { placement[id] = (value, GetTextureOffset(id)); }
        public void SetTextureOffset(int id, Vector2 value) { placement[id] = (GetTextureScale(id), value); }
        public Vector2 GetTextureScale(string name) { return GetTextureScale(Shader.PropertyToID(name)); }
        public Vector2 GetTextureOffset(string name) { return GetTextureOffset(Shader.PropertyToID(name)); }
        public void SetTextureScale(string name, Vector2 value) { SetTextureScale(Shader.PropertyToID(name), value); }
        public void SetTextureOffset(string name, Vector2 value) { SetTextureOffset(Shader.PropertyToID(name), value); }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public bool doubleSidedGI;
        /// <summary>
        /// Gives "PASS" followed by the index; Unity gives the pass name written in the shader.
        /// </summary>
        public string GetPassName(int pass) { return "PASS" + pass; }
        /// <summary>
        /// Always true, whatever the pass name; in Unity a pass turned off with
        /// SetShaderPassEnabled answers false.
        /// </summary>
        public bool GetShaderPassEnabled(string pass) { return true; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public int passCount { get { return shaderRef != null ? shaderRef.passCount : 0; } }
        public void CopyPropertiesFromMaterial(Material source) {
            values = new Dictionary<int, object>(source.values);
            placement = new Dictionary<int, (Vector2, Vector2)>(source.placement);
            keywords = new List<string>(source.keywords);
        }
        /// <summary>
        /// Only tags set on this material are seen and searchFallbacks is ignored; Unity also reads
        /// the tags declared by the shader and, when asked, its fallbacks.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") { return tags.TryGetValue(tag, out var v) ? v : defaultValue; }
        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value; }
    }

    public sealed class MaterialPropertyBlock {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty { get { return values.Count == 0; } }
        public void Clear() { values.Clear(); }
        public void SetFloat(int id, float value) { values[id] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetColor(int id, Color value) { values[id] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetVector(int id, Vector4 value) { values[id] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVectorArray(int id, Vector4[] value) { values[id] = value.ToArray(); }
        public void SetTexture(int id, Texture value) { values[id] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetMatrix(int id, Matrix4x4 value) { values[id] = value; }
        public float GetFloat(int id) { return values.TryGetValue(id, out var v) && v is float f ? f : 0f; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public Color GetColor(int id) { return values.TryGetValue(id, out var v) && v is Color c ? c : default; }
        public Vector4 GetVector(int id) { return values.TryGetValue(id, out var v) && v is Vector4 c ? c : default; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return values.TryGetValue(id, out var v) ? v as Texture : null; }
    }

    public class Texture : Object {
        public int width, height, mipmapCount = 1;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public bool isReadable = true;
    }

    public sealed class Texture2D : Texture {
        private static Texture2D black, white;
        public static Texture2D blackTexture { get { return black ? black : black = Solid("UnityBlack", Color.clear); } }
        public static Texture2D whiteTexture { get { return white ? white : white = Solid("UnityWhite", Color.white); } }
        private static Texture2D Solid(string name, Color c) { var t = new Texture2D(4, 4) { name = name }; t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
        public TextureFormat format;
        private Color[] pixels;
        internal byte[] raw;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain ? -1 : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat format, int mipCount, bool linear) {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color[width * height];
            mipmapCount = mipCount < 0 ? 1 + (int)Math.Log(Math.Max(1, Math.Max(width, height)), 2) : Math.Max(1, mipCount);
        }
        public Color32[] GetPixels32() { return pixels.Select(p => (Color32)p).ToArray(); }
        /// <summary>
        /// Coordinates outside the texture are clamped to the edge whatever wrapMode says; Unity
        /// clamps or repeats them according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) { return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixels(Color[] colors) { pixels = colors.ToArray(); }
        public void SetPixels32(Color32[] colors) { pixels = colors.Select(c => (Color)c).ToArray(); }
        /// <summary>Mip levels other than 0 are kept only as the level-0 pixels are; the stand-in samples level 0.</summary>
        public void SetPixels32(Color32[] colors, int miplevel) { if (miplevel == 0) SetPixels32(colors); }
        /// <summary>The stand-in decodes no PNG or JPEG data.</summary>
        public bool LoadImage(byte[] data) { return false; }
        /// <summary>
        /// The bytes are kept only in raw and the pixels GetPixel reads are left as they were;
        /// Unity decodes the data into the texture's pixels.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { raw = data.ToArray(); }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Pixels stay readable here after isReadable goes false; in Unity, reading pixels of a
        /// texture made unreadable this way throws.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class RenderTexture : Texture {
        public static RenderTexture active;
        public RenderTextureFormat format;
        public int depth, antiAliasing = 1;
        public bool useMipMap, autoGenerateMips = true;
        public TextureDimension dimension = TextureDimension.Tex2D;
        private bool created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        /// <summary>
        /// The readWrite argument is dropped, so the texture carries no linear or sRGB choice as it
        /// would in Unity.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public bool Create() { created = true; return true; }
        public bool IsCreated() { return created && this; }
        public void Release() { created = false; }
        public void GenerateMips() { }
    }

    public sealed class Cubemap : Texture {
        /// <summary>
        /// Format and mipChain are ignored and mipmapCount stays 1.
        /// </summary>
        public Cubemap(int width, TextureFormat format, bool mipChain) { this.width = height = width; }
    }

    public sealed class SystemInfo {
        /// <summary>
        /// Fixed answers as for a Direct3D 11 device without asynchronous readback; in Unity they
        /// come from the running device.
        /// </summary>
        public static bool supportsAsyncGPUReadback { get { return false; } }
        public static bool graphicsUVStartsAtTop { get { return true; } }
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Direct3D11; } }
        public static CopyTextureSupport copyTextureSupport { get { return CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture; } }
        /// <summary>
        /// Any format is reported supported, while Unity reports false for formats the device
        /// lacks.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
    }

    public struct CombineInstance {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public struct BoneWeight {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object {
        private Vector3[] verts = new Vector3[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0], uv2 = new Vector2[0];
        public Color[] colors = new Color[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public IndexFormat indexFormat;
        public bool isReadable = true;
        public int blendShapeCount;
        public bool HasVertexAttribute(VertexAttribute attribute) {
            switch (attribute) {
                case VertexAttribute.Position: return verts.Length > 0;
                case VertexAttribute.Normal: return normals.Length > 0;
                case VertexAttribute.Tangent: return tangents.Length > 0;
                case VertexAttribute.Color: return colors.Length > 0;
                case VertexAttribute.TexCoord0: return uv.Length > 0;
                case VertexAttribute.TexCoord1: return uv2.Length > 0;
                case VertexAttribute.BlendWeight: case VertexAttribute.BlendIndices: return boneWeights.Length > 0;
                default: return false;
            }
        }
        public Mesh() { }
        public Vector3[] vertices { get { return verts.ToArray(); } set { verts = value.ToArray(); RecalculateBounds(); } }
        public int vertexCount { get { return verts.Length; } }
        public int subMeshCount { get { return subMeshes.Count; } set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); } }
        public int[] triangles { get { return subMeshes.SelectMany(s => s).ToArray(); } set { subMeshes = new List<int[]> { value.ToArray() }; } }
        public int[] GetTriangles(int submesh) { return subMeshes[submesh].ToArray(); }
        public int[] GetIndices(int submesh) { return GetTriangles(submesh); }
        public uint GetIndexCount(int submesh) { return (uint)subMeshes[submesh].Length; }
        /// <summary>
        /// Every submesh reports triangles; the stub keeps no other topology.
        /// </summary>
        public MeshTopology GetTopology(int submesh) { return MeshTopology.Triangles; }
        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true); }
        /// <summary>
        /// Bounds are left as they were even when calculateBounds is true; Unity recalculates them
        /// from the vertices in that case.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; subMeshes[submesh] = triangles.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetTriangles(triangles.ToArray(), submesh); }
        public void SetVertices(List<Vector3> values) { vertices = values.ToArray(); }
        public void SetNormals(List<Vector3> values) { normals = values.ToArray(); }
        public void SetTangents(List<Vector4> values) { tangents = values.ToArray(); }
        public void SetColors(List<Color> values) { colors = values.ToArray(); }
        /// <summary>
        /// Only channels 0 and 1 are kept and other channels are dropped without error; Unity
        /// stores up to eight channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values) { if (channel == 0) uv = values.ToArray(); else if (channel == 1) uv2 = values.ToArray(); }
        /// <summary>
        /// Only x and y of each coordinate are kept, so z and w passed here read back as lost.
        /// </summary>
        public void SetUVs(int channel, List<Vector4> values) { SetUVs(channel, values.Select(v => new Vector2(v.x, v.y)).ToList()); }
        public void SetUVs(int channel, List<Vector3> values) { SetUVs(channel, values.Select(v => new Vector2(v.x, v.y)).ToList()); }
        public void RecalculateBounds() {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Every vertex gets the tangent (1, 0, 0, 1) whatever its normals and UVs; Unity computes
        /// tangents from the normals and UV channel 0.
        /// </summary>
        public void RecalculateTangents() { tangents = Enumerable.Repeat(new Vector4(1, 0, 0, 1), verts.Length).ToArray(); }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public void Clear() { verts = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; uv = uv2 = new Vector2[0]; colors = new Color[0]; boneWeights = new BoneWeight[0]; subMeshes = new List<int[]> { new int[0] }; bounds = new Bounds(); }
        /// <summary>Appends the instances' vertices (moved by their matrices) and their submeshes.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true) {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var u = new List<Vector2>(); var u2 = new List<Vector2>(); var c = new List<Color>();
            var subs = new List<int[]>();
            foreach (var ci in combine) {
                var m = ci.mesh; if (m == null) continue;
                var matrix = useMatrices ? ci.transform : Matrix4x4.identity;
                int offset = v.Count;
                v.AddRange(m.verts.Select(p => matrix.MultiplyPoint3x4(p)));
                n.AddRange(Pad(m.normals, m.vertexCount, Vector3.up).Select(p => matrix.MultiplyVector(p).normalized));
                t.AddRange(Pad(m.tangents, m.vertexCount, new Vector4(1, 0, 0, 1)));
                u.AddRange(Pad(m.uv, m.vertexCount, Vector2.zero)); u2.AddRange(Pad(m.uv2, m.vertexCount, Vector2.zero)); c.AddRange(Pad(m.colors, m.vertexCount, Color.white));
                subs.Add(m.subMeshes[Math.Min(ci.subMeshIndex, m.subMeshes.Count - 1)].Select(i => i + offset).ToArray());
            }
            verts = v.ToArray(); normals = n.ToArray(); tangents = t.ToArray(); uv = u.ToArray(); uv2 = u2.ToArray(); colors = c.ToArray();
            subMeshes = mergeSubMeshes ? new List<int[]> { subs.SelectMany(s => s).ToArray() } : subs;
            if (subMeshes.Count == 0) subMeshes.Add(new int[0]);
            RecalculateBounds();
        }
        private static IEnumerable<T> Pad<T>(T[] values, int count, T fill) { return values.Length == count ? values : Enumerable.Repeat(fill, count); }
    }

    public class Renderer : Component {
        internal Material[] materialsRef = new Material[0];
        private bool enabledFlag = true;
        internal MaterialPropertyBlock block;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true, forceRenderingOff;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public bool enabled { get { return enabledFlag; } set { enabledFlag = value; } }
        public Material[] sharedMaterials { get { return materialsRef.ToArray(); } set { materialsRef = (value ?? new Material[0]).ToArray(); } }
        public Material sharedMaterial { get { return materialsRef.Length > 0 ? materialsRef[0] : null; } set { if (materialsRef.Length == 0) materialsRef = new Material[1]; materialsRef[0] = value; } }
        /// <summary>As in Unity, reading material(s) gives the renderer its own instances.</summary>
        public Material[] materials {
            get { for (int i = 0; i < materialsRef.Length; ++i) materialsRef[i] = Instance(materialsRef[i]); return materialsRef.ToArray(); }
            set { sharedMaterials = value; }
        }
        public Material material { get { if (materialsRef.Length == 0) return null; materialsRef[0] = Instance(materialsRef[0]); return materialsRef[0]; } set { sharedMaterial = value; } }
        private readonly HashSet<Material> owned = new HashSet<Material>();
        private Material Instance(Material m) {
            if (m == null || owned.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            owned.Add(copy);
            return copy;
        }
        internal virtual Bounds LocalMeshBounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(); } }
        public Bounds localBounds { get { return LocalMeshBounds; } set { } }
        public Bounds bounds { get { return Transformed(LocalMeshBounds, transform.localToWorldMatrix); } }
        internal static Bounds Transformed(Bounds local, Matrix4x4 m) {
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            var e = local.extents;
            for (int i = 0; i < 8; ++i)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            foreach (var p in properties.values) block.values[p.Key] = p.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (block != null) foreach (var p in block.values) dest.values[p.Key] = p.Value; }
        public bool HasPropertyBlock() { return block != null && !block.isEmpty; }
        public void GetSharedMaterials(List<Material> result) { result.Clear(); result.AddRange(materialsRef); }
        public Matrix4x4 localToWorldMatrix { get { return transform.localToWorldMatrix; } }
        public Matrix4x4 worldToLocalMatrix { get { return transform.worldToLocalMatrix; } }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component {
        public Mesh sharedMesh;
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public sealed class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh;
        private Transform[] boneList = new Transform[0];
        public Transform[] bones { get { return boneList.ToArray(); } set { boneList = (value ?? new Transform[0]).ToArray(); } }
        public Transform rootBone;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        private Bounds? boundsOverride;
        internal override Bounds LocalMeshBounds { get { return boundsOverride ?? (sharedMesh != null ? sharedMesh.bounds : new Bounds()); } }
        public new Bounds localBounds { get { return LocalMeshBounds; } set { boundsOverride = value; } }
        public new Bounds bounds { get { return Transformed(LocalMeshBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix); } }
        /// <summary>Skins the mesh on its bones into the renderer's own space.</summary>
        public void BakeMesh(Mesh mesh) {
            var source = sharedMesh;
            mesh.Clear();
            if (source == null) return;
            var toLocal = transform.worldToLocalMatrix;
            var weights = source.boneWeights;
            var skin = bones.Select((b, i) => b != null && i < source.bindposes.Length ? toLocal * b.localToWorldMatrix * source.bindposes[i] : toLocal * transform.localToWorldMatrix).ToArray();
            var verts = source.vertices;
            var normals = source.normals;
            for (int v = 0; v < verts.Length; ++v) {
                if (weights.Length != verts.Length || skin.Length == 0) continue;
                var w = weights[v];
                Vector3 p = Vector3.zero, n = Vector3.zero;
                void Add(int bone, float weight) {
                    if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
                    p += skin[bone].MultiplyPoint3x4(verts[v]) * weight;
                    if (v < normals.Length) n += skin[bone].MultiplyVector(normals[v]) * weight;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                verts[v] = p;
                if (v < normals.Length) normals[v] = n.normalized;
            }
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.tangents = source.tangents;
            mesh.uv = source.uv; mesh.uv2 = source.uv2; mesh.colors = source.colors;
            mesh.subMeshCount = source.subMeshCount;
            for (int s = 0; s < source.subMeshCount; ++s) mesh.SetTriangles(source.GetTriangles(s), s);
            mesh.RecalculateBounds();
        }
        /// <summary>
        /// useScale is ignored, so both overloads bake the same way.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) { BakeMesh(mesh); }
        /// <summary>
        /// Weights are stored and read back but BakeMesh does not apply blend shapes, which Unity's
        /// bake includes.
        /// </summary>
        private float[] blendWeights = new float[0];
        public float GetBlendShapeWeight(int index) { return index < blendWeights.Length ? blendWeights[index] : 0f; }
        public void SetBlendShapeWeight(int index, float value) { if (index >= blendWeights.Length) Array.Resize(ref blendWeights, index + 1); blendWeights[index] = value; }
    }

    public sealed class Light : Behaviour {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, bounceIntensity = 1f, cookieSize = 10f;
        public Texture cookie;
        public LightShadows shadows;
        public int cullingMask = -1;
        public LightRenderMode renderMode;
    }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class ReflectionProbe : Behaviour {
        public ReflectionProbeMode mode;
        public ReflectionProbeRefreshMode refreshMode;
        public ReflectionProbeTimeSlicingMode timeSlicingMode;
        public ReflectionProbeClearFlags clearFlags;
        public Texture customBakedTexture, bakedTexture;
        public Texture texture { get { return mode == ReflectionProbeMode.Custom ? customBakedTexture : bakedTexture; } }
        public Vector3 size = new Vector3(10, 10, 10), center;
        public float intensity = 1f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public int resolution = 128, cullingMask = -1;
        public bool hdr = true, boxProjection;
        public Color backgroundColor;
        public Bounds bounds { get { return new Bounds(transform.position + center, size); } }
    }

    public static class RenderSettings {
        public static Texture customReflection;
        public static DefaultReflectionMode defaultReflectionMode;
    }

    public static class QualitySettings {
        public static ShadowProjection shadowProjection = ShadowProjection.CloseFit;
    }

    public static class Graphics {
        /// <summary>
        /// Both overloads leave the destination unchanged; Unity copies the texture data on the
        /// GPU.
        /// </summary>
        public static void CopyTexture(Texture src, Texture dst) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) { }
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
    }

    public static class GL {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        /// <summary>Converts an OpenGL-style projection to the device's (Direct3D: depth 0..1, reversed).</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 projection, bool renderIntoTexture) { return projection; }
    }

    public class Camera : Behaviour {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, aspect = 16f / 9f, orthographicSize = 5f;
        public bool orthographic, allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
        public Rect rect = new Rect(0, 0, 1, 1);
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = Color.black;
        public RenderTexture targetTexture;
        public DepthTextureMode depthTextureMode;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// Player settings are taken to mean deferred shading here; Unity resolves them from the
        /// project settings and what the device supports.
        /// </summary>
        public RenderingPath actualRenderingPath { get { return renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath; } }
        private Matrix4x4? projectionOverride, viewOverride;
        internal readonly List<(CameraEvent evt, CommandBuffer buffer)> buffers = new List<(CameraEvent, CommandBuffer)>();
        /// <summary>
        /// Width and height ignore rect, and the setter of pixelRect below is dropped; in Unity
        /// they are the part of the screen or target that rect covers.
        /// </summary>
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public Rect pixelRect { get { return new Rect(0, 0, pixelWidth, pixelHeight); } set { } }
        public static Camera main { get { return allCameras.FirstOrDefault(c => c.tag == "MainCamera"); } }
        public static Camera[] allCameras { get { return Object.FindObjectsOfType<Camera>(); } }
        public Matrix4x4 projectionMatrix {
            get { return projectionOverride ?? (orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane)); }
            set { projectionOverride = value; }
        }
        /// <summary>
        /// Assigned values are dropped and the regular projection is returned; Unity stores a
        /// separate matrix here.
        /// </summary>
        public Matrix4x4 nonJitteredProjectionMatrix { get { return projectionMatrix; } set { } }
        public void ResetProjectionMatrix() { projectionOverride = null; }
        /// <summary>World to view space: the camera's rotation and position, with z turned to look down -z.</summary>
        public Matrix4x4 worldToCameraMatrix {
            get { return viewOverride ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse; }
            set { viewOverride = value; }
        }
        public void ResetWorldToCameraMatrix() { viewOverride = null; }
        public void ResetCullingMatrix() { }
        /// <summary>Copies the other camera's settings and its position and rotation.</summary>
        public void CopyFrom(Camera other) {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; depth = other.depth; aspect = other.aspect;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; targetTexture = other.targetTexture; depthTextureMode = other.depthTextureMode; renderingPath = other.renderingPath;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling; rect = other.rect;
            projectionOverride = other.projectionOverride; viewOverride = other.viewOverride;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) {
            var clip = projectionMatrix * worldToCameraMatrix * new Vector4(p.x, p.y, p.z, 1f);
            var view = worldToCameraMatrix.MultiplyPoint3x4(p);
            return new Vector3(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f, -view.z);
        }
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { buffers.Add((evt, buffer)); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { buffers.RemoveAll(b => b.evt == evt && b.buffer == buffer); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) { return buffers.Where(b => b.evt == evt).Select(b => b.buffer).ToArray(); }
        /// <summary>Fires this camera's events as a render would; nothing is drawn.</summary>
        public void Render() {
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
        }
        /// <summary>
        /// Both overloads fire one Render and ignore faceMask and the target; Unity renders each
        /// chosen face into the cubemap.
        /// </summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask = 63) { Render(); return true; }
        public bool RenderToCubemap(Cubemap cubemap, int faceMask = 63) { Render(); return true; }
        internal static void RenderAll() {
            foreach (var cam in allCameras.OrderBy(c => c.depth).ToList()) if (cam.Live) cam.Render();
        }
    }
}

namespace UnityEngine.Rendering {
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum IndexFormat { UInt16, UInt32 }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
    public enum GraphicsDeviceType { OpenGL2, Direct3D9, Direct3D11, OpenGLES2 = 8, OpenGLES3 = 11, Null = 4, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3 }

    public struct RenderTargetIdentifier {
        internal readonly object target;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { target = type; }
        public RenderTargetIdentifier(Texture texture) { target = texture; }
        public RenderTargetIdentifier(int id) { target = id; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(Texture texture) { return new RenderTargetIdentifier(texture); }
        public static implicit operator RenderTargetIdentifier(int id) { return new RenderTargetIdentifier(id); }
    }

    /// <summary>Records its commands by name and arguments; nothing executes them.</summary>
    public class CommandBuffer : IDisposable {
        public string name = "";
        public readonly List<(string command, object[] args)> commands = new List<(string, object[])>();
        private void Add(string command, params object[] args) { commands.Add((command, args)); }
        public void Clear() { commands.Clear(); }
        public void Release() { commands.Clear(); }
        public void Dispose() { Release(); }
        public void SetRenderTarget(RenderTargetIdentifier rt) { Add("SetRenderTarget", rt.target); }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { Add("SetRenderTarget", color.target, depth.target); }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { Add("ClearRenderTarget", clearDepth, clearColor, backgroundColor); }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { Add("ClearRenderTarget", clearDepth, clearColor, backgroundColor, depth); }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { Add("DrawRenderer", renderer, material, submeshIndex, shaderPass); }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { Add("DrawMesh", mesh, matrix, material, submeshIndex, shaderPass, properties); }
        public void SetGlobalFloat(int id, float value) { Add("SetGlobalFloat", id, value); }
        public void SetGlobalFloat(string name, float value) { SetGlobalFloat(Shader.PropertyToID(name), value); }
        public void SetGlobalVector(string name, Vector4 value) { SetGlobalVector(Shader.PropertyToID(name), value); }
        public void SetGlobalMatrix(string name, Matrix4x4 value) { SetGlobalMatrix(Shader.PropertyToID(name), value); }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { SetGlobalTexture(Shader.PropertyToID(name), value); }
        public void SetViewport(Rect pixelRect) { Add("SetViewport", pixelRect); }
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, RenderTargetIdentifier dst, int dstElement, int dstMip) { Add("CopyTexture", src.target, srcElement, srcMip, dst.target, dstElement, dstMip); }
        public void SetGlobalVector(int id, Vector4 value) { Add("SetGlobalVector", id, value); }
        public void SetGlobalMatrix(int id, Matrix4x4 value) { Add("SetGlobalMatrix", id, value); }
        public void SetGlobalTexture(int id, RenderTargetIdentifier value) { Add("SetGlobalTexture", id, value.target); }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 projection) { Add("SetViewProjectionMatrices", view, projection); }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Add("Blit", source.target, dest.target); }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material material, int pass = -1) { Add("Blit", source.target, dest.target, material, pass); }
        public void GetTemporaryRT(int id, int width, int height, int depth = 0, FilterMode filter = FilterMode.Point, RenderTextureFormat format = RenderTextureFormat.Default) { Add("GetTemporaryRT", id, width, height, depth, filter, format); }
        public void ReleaseTemporaryRT(int id) { Add("ReleaseTemporaryRT", id); }
    }
}
