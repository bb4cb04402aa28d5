// Stand-in for UnityEngine's mesh, renderer, material, shader and texture types, written for this plugin's tests; not the engine.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertexData = new Vector3[0], normalData = new Vector3[0];
        Vector2[] uvData = new Vector2[0];
        int[] triangleData = new int[0];
        BoneWeight[] weightData = new BoneWeight[0];
        Matrix4x4[] bindposeData = new Matrix4x4[0];
        string[] shapeNames = new string[0];
        internal bool isDynamic;

        public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set => vertexData = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalData.Clone(); set => normalData = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvData.Clone(); set => uvData = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weightData.Clone(); set => weightData = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposeData.Clone(); set => bindposeData = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        public int[] triangles
        {
            get => (int[])triangleData.Clone();
            set
            {
                value ??= new int[0];
                // Like the engine, an invalid index list is reported and not applied.
                if (value.Length % 3 != 0 || Array.Exists(value, i => i < 0 || i >= vertexData.Length))
                { Debug.LogError("Failed setting triangles: indices out of range or not a multiple of 3."); return; }
                triangleData = (int[])value.Clone();
            }
        }
        public int vertexCount => vertexData.Length;
        public int blendShapeCount => shapeNames.Length;
        public string GetBlendShapeName(int shapeIndex)
        {
            if (shapeIndex < 0 || shapeIndex >= shapeNames.Length) throw new ArgumentOutOfRangeException(nameof(shapeIndex));
            return shapeNames[shapeIndex];
        }
        public int GetBlendShapeIndex(string blendShapeName) => Array.IndexOf(shapeNames, blendShapeName);
        public void MarkDynamic() => isDynamic = true;

        // Host side: the bundle reader sets the named blend shapes.
        internal void SetBlendShapeNames(string[] names) => shapeNames = names == null ? new string[0] : (string[])names.Clone();

        // Axis-aligned bounds of the vertices in mesh space (the engine's Mesh.bounds).
        internal Bounds LocalBounds()
        {
            if (vertexData.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (Vector3 v in vertexData) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            return new Bounds((min + max) * 0.5f, max - min);
        }
        internal Vector3[] RawVertices => vertexData;
        internal BoneWeight[] RawWeights => weightData;
        internal Matrix4x4[] RawBindposes => bindposeData;

        internal override Object CloneForInstantiate()
        {
            var copy = (Mesh)base.CloneForInstantiate();
            copy.vertexData = (Vector3[])vertexData.Clone(); copy.normalData = (Vector3[])normalData.Clone();
            copy.uvData = (Vector2[])uvData.Clone(); copy.triangleData = (int[])triangleData.Clone();
            copy.weightData = (BoneWeight[])weightData.Clone(); copy.bindposeData = (Matrix4x4[])bindposeData.Clone();
            copy.shapeNames = (string[])shapeNames.Clone();
            return copy;
        }

        // World AABB of a mesh-space box carried through an affine matrix.
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents, min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z)));
                if (i == 0) { min = max = p; } else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
        /// <summary>Host side: a shader by name, for making materials.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object { }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public int width { get; }
        public int height { get; }
        /// <summary>
        /// The format and mipChain arguments are ignored, so every texture keeps one full-precision
        /// Color per pixel and has no mip levels. The engine stores pixels in the chosen format and
        /// allocates mips when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive.");
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        public void SetPixels(Color[] colors)
        {
            if (pixels == null) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture.");
            Array.Copy(colors, pixels, pixels.Length);
        }
        // makeNoLongerReadable drops the CPU copy, after which SetPixels fails as in the engine.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    }

    // Named float/vector/colour values keyed by Shader.PropertyToID; colours are stored as vectors.
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        static Vector4 V(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        static Color C(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        public void Clear() { floats.Clear(); vectors.Clear(); }
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        /// <summary>
        /// The colour is stored exactly as given. The engine converts a colour set this way to
        /// linear space when the project renders in linear colour space.
        /// </summary>
        public void SetColor(int nameID, Color value) => vectors[nameID] = V(value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => vectors.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => C(GetVector(nameID));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public bool HasFloat(string name) => floats.ContainsKey(Shader.PropertyToID(name));
        public bool HasVector(string name) => vectors.ContainsKey(Shader.PropertyToID(name));

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            Clear();
            if (source == null) return;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.vectors) vectors[kv.Key] = kv.Value;
        }
    }

    public class Material : Object
    {
        MaterialPropertyBlock values = new MaterialPropertyBlock();
        Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        static readonly int MainTex = Shader.PropertyToID("_MainTex");

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name; values.CopyFrom(source.values); textures = new Dictionary<int, Texture>(source.textures);
        }
        // Host side: a material built from bundle data starts with no properties.
        internal Material(string materialName) { name = materialName; }
        /// <summary>Host side: a plain material, as a game's suit material.</summary>
        public Material(Shader shader) { name = shader ? shader.name : ""; }

        public Texture mainTexture
        {
            get => textures.TryGetValue(MainTex, out Texture t) ? t : null;
            set => textures[MainTex] = value;
        }
        /// <summary>
        /// This is true only for properties set on this material or copied from a source material,
        /// since a shader here declares none. In the engine, HasProperty also reports every
        /// property the material's shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => values.floats.ContainsKey(nameID) || values.vectors.ContainsKey(nameID) || textures.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => values.SetFloat(name, value);
        public void SetFloat(int nameID, float value) => values.SetFloat(nameID, value);
        public void SetColor(string name, Color value) => values.SetColor(name, value);
        public void SetColor(int nameID, Color value) => values.SetColor(nameID, value);
        public void SetVector(string name, Vector4 value) => values.SetVector(name, value);
        public void SetVector(int nameID, Vector4 value) => values.SetVector(nameID, value);
        public float GetFloat(string name) => values.GetFloat(name);
        public float GetFloat(int nameID) => values.GetFloat(nameID);
        public Color GetColor(string name) => values.GetColor(name);
        public Color GetColor(int nameID) => values.GetColor(nameID);
        public Vector4 GetVector(string name) => values.GetVector(name);
        public Vector4 GetVector(int nameID) => values.GetVector(nameID);

        internal override Object CloneForInstantiate()
        {
            var copy = (Material)base.CloneForInstantiate();
            copy.values = new MaterialPropertyBlock(); copy.values.CopyFrom(values);
            copy.textures = new Dictionary<int, Texture>(textures);
            return copy;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] Material[] m_Materials = new Material[0];
        // Property blocks are runtime state, not serialized: Instantiate should not carry them.
        [NonSerialized] MaterialPropertyBlock rendererBlock;
        [NonSerialized] Dictionary<int, MaterialPropertyBlock> slotBlocks;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public Material[] sharedMaterials
        {
            get => m_Materials == null ? new Material[0] : (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
        public Bounds bounds => WorldBounds();

        // MeshRenderer: the sibling MeshFilter's mesh bounds through the transform.
        internal virtual Bounds WorldBounds()
        {
            var filter = GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            return mesh ? Mesh.TransformBounds(mesh.LocalBounds(), transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(rendererBlock);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
            => properties.CopyFrom(slotBlocks != null && slotBlocks.TryGetValue(materialIndex, out var b) ? b : null);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { rendererBlock = null; return; }
            (rendererBlock ??= new MaterialPropertyBlock()).CopyFrom(properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            slotBlocks ??= new Dictionary<int, MaterialPropertyBlock>();
            if (properties == null) { slotBlocks.Remove(materialIndex); return; }
            if (!slotBlocks.TryGetValue(materialIndex, out var b)) slotBlocks[materialIndex] = b = new MaterialPropertyBlock();
            b.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] Transform m_RootBone;
        [SerializeField] bool m_HasLocalBounds;
        [SerializeField] Bounds m_LocalBounds;
        // Per-instance weights, sized to the mesh's blend shape count and independent of the mesh.
        [SerializeField] float[] m_BlendShapeWeights = new float[0];

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set { m_Mesh = value; Array.Resize(ref m_BlendShapeWeights, value ? value.blendShapeCount : 0); }
        }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        // Until set, the local bounds are the mesh's own bounds.
        public Bounds localBounds
        {
            get => m_HasLocalBounds ? m_LocalBounds : m_Mesh ? m_Mesh.LocalBounds() : default;
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }

        float[] Weights()
        {
            int count = m_Mesh ? m_Mesh.blendShapeCount : 0;
            if (m_BlendShapeWeights == null || m_BlendShapeWeights.Length != count) Array.Resize(ref m_BlendShapeWeights, count);
            return m_BlendShapeWeights;
        }
        public float GetBlendShapeWeight(int index) { var w = Weights(); return index >= 0 && index < w.Length ? w[index] : 0f; }
        public void SetBlendShapeWeight(int index, float value) { var w = Weights(); if (index >= 0 && index < w.Length) w[index] = value; }

        // With explicit local bounds: those through the root bone (or own transform). Otherwise the
        // skinned vertices' world AABB when the bones match the bind poses, else the mesh bounds.
        internal override Bounds WorldBounds()
        {
            if (m_HasLocalBounds) return Mesh.TransformBounds(m_LocalBounds, (m_RootBone ? m_RootBone : transform).localToWorldMatrix);
            if (!m_Mesh) return new Bounds(transform.position, Vector3.zero);
            Vector3[] verts = m_Mesh.RawVertices; BoneWeight[] weights = m_Mesh.RawWeights; Matrix4x4[] binds = m_Mesh.RawBindposes;
            if (verts.Length == 0 || weights.Length != verts.Length || binds.Length == 0 || m_Bones.Length < binds.Length || Array.Exists(m_Bones, b => !b))
                return Mesh.TransformBounds(m_Mesh.LocalBounds(), transform.localToWorldMatrix);
            var skin = new Matrix4x4[binds.Length];
            for (int i = 0; i < binds.Length; i++) skin[i] = m_Bones[i].localToWorldMatrix * binds[i];
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < verts.Length; i++)
            {
                BoneWeight w = weights[i]; Vector3 v = verts[i];
                Vector3 p = skin[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + skin[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1
                          + skin[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 + skin[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
                if (i == 0) { min = max = p; } else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Camera : Behaviour { }
}
