// Stand-in for the engine API: textures, sprites, materials, shaders, meshes, text assets and Gizmos.
// Nothing is drawn: they are plain objects that keep what is set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear }
public enum RenderTextureFormat { ARGB32 = 0 }

public class Texture : Object {
    internal int m_width, m_height;
    public virtual int width { get => m_width; set => m_width = value; }
    public virtual int height { get => m_height; set => m_height = value; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
}

public sealed class Texture2D : Texture {
    Color[] m_pixels;
    public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { m_width = width; m_height = height; format = textureFormat; m_pixels = Blank(width, height); }
    static Color[] Blank(int w, int h) { var p = new Color[Math.Max(0, w) * Math.Max(0, h)]; for (int i = 0; i < p.Length; i++) p[i] = new Color(0.804f, 0.804f, 0.804f, 0.804f); return p; }
    static Texture2D s_white;
    static Texture2D Solid(string n, Color c) { var t = new Texture2D(4, 4) { name = n }; t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
    public static Texture2D whiteTexture => s_white ?? (s_white = Solid("White", Color.white));
    public Color GetPixel(int x, int y) => m_pixels.Length == 0 ? Color.clear : m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
    /// <summary>
    /// Unlike Unity, which blends neighbouring texels, this stub scales u and v to pixel indices
    /// and returns the one clamped pixel that GetPixel gives.
    /// </summary>
    public Color GetPixelBilinear(float u, float v) => GetPixel(Mathf.FloorToInt(u * m_width), Mathf.FloorToInt(v * m_height));
    public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = c; }
    public Color[] GetPixels() => (Color[])m_pixels.Clone();
    public void SetPixels(Color[] colors) { if (colors.Length != m_pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data to fill"); m_pixels = (Color[])colors.Clone(); }
    public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
    /// <summary>
    /// Apply does nothing in this stub. In Unity it uploads the changed pixels to the GPU.
    /// </summary>
    public void Apply() { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    public bool Reinitialize(int width, int height) { m_width = width; m_height = height; m_pixels = Blank(width, height); return true; }
    /// <summary>
    /// Unlike Unity, which decodes PNG and JPG data into pixels, this stub gives an 8x8 blank
    /// texture for any data without a PNG signature, JPG included, and still returns true.
    /// </summary>
    public bool LoadImage(byte[] data) {
        // PNG: width and height from the IHDR chunk; pixels stay blank (no decoder in the headless player).
        if (data != null && data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P') {
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return Reinitialize(w, h);
        }
        return Reinitialize(8, 8);
    }
    internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.m_pixels = (Color[])m_pixels.Clone(); return t; }
}

public class RenderTexture : Texture {
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_width = width; m_height = height; this.depth = depth; this.format = format; }
    public int depth { get; set; }
    public RenderTextureFormat format { get; set; }
    public int antiAliasing { get; set; } = 1;
    public bool isCreated { get; private set; }
    /// <summary>
    /// Create here only sets the flag, while Unity allocates the render texture on the GPU.
    /// </summary>
    public bool Create() { isCreated = true; return true; }
    public void Release() { isCreated = false; }
    public bool IsCreated() => isCreated;
}
public sealed class Sprite : Object {
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; } = 100f;
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
}

public sealed class Shader : Object {
    static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
    static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
    static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
    Shader() { }
    /// <summary>Every name gives a shader: the headless player has no shader variants to miss.</summary>
    public static Shader Find(string name) {
        if (string.IsNullOrEmpty(name)) return null;
        if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader { name = name };
        return s;
    }
    /// <summary>
    /// Every shader in this stub reports queue 2000. In Unity the queue comes from the shader's own
    /// Queue tag.
    /// </summary>
    public int renderQueue => 2000;
    public static int PropertyToID(string name) { lock (s_ids) { if (!s_ids.TryGetValue(name, out var id)) s_ids[name] = id = s_ids.Count + 1; return id; } }
    public static void SetGlobalFloat(string name, float v) => SetGlobalFloat(PropertyToID(name), v);
    public static void SetGlobalFloat(int id, float v) => s_globals[id] = v;
    public static void SetGlobalColor(string name, Color v) => SetGlobalColor(PropertyToID(name), v);
    public static void SetGlobalColor(int id, Color v) => s_globals[id] = (Vector4)v;
    public static void SetGlobalVector(string name, Vector4 v) => SetGlobalVector(PropertyToID(name), v);
    public static void SetGlobalVector(int id, Vector4 v) => s_globals[id] = v;
    public static void SetGlobalVectorArray(string name, Vector4[] v) => s_globals[PropertyToID(name)] = (Vector4[])v.Clone();
    public static void SetGlobalTexture(string name, Texture v) => s_globals[PropertyToID(name)] = v;
    public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
    public static float GetGlobalFloat(int id) => s_globals.TryGetValue(id, out var v) && v is float f ? f : 0f;
    public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
    public static Vector4 GetGlobalVector(int id) => s_globals.TryGetValue(id, out var v) && v is Vector4 f ? f : Vector4.zero;
}

// Properties kept by id: floats, vectors (colours too), textures, matrices, arrays.
internal sealed class PropertySheet {
    internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
    internal readonly Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>(), offsets = new Dictionary<int, Vector2>();
    internal PropertySheet Clone() { var p = new PropertySheet(); foreach (var kv in values) p.values[kv.Key] = kv.Value; foreach (var kv in scales) p.scales[kv.Key] = kv.Value; foreach (var kv in offsets) p.offsets[kv.Key] = kv.Value; return p; }
    internal T Get<T>(int id, T dflt) => values.TryGetValue(id, out var v) && v is T t ? t : dflt;
}

public class Material : Object {
    internal PropertySheet m_props = new PropertySheet();
    int m_queue = -1;
    public Material(Shader shader) { this.shader = shader; name = ""; }
    public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); }
    public Shader shader { get; set; }
    public int renderQueue { get => m_queue >= 0 ? m_queue : shader != null ? shader.renderQueue : 2000; set => m_queue = value; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
    public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
    public void CopyPropertiesFromMaterial(Material m) { m_props = m.m_props.Clone(); m_queue = m.m_queue; }
    /// <summary>
    /// HasProperty returns true for any name here. Unity returns false for a property the
    /// material's shader does not declare.
    /// </summary>
    public bool HasProperty(string name) => true;
    public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
    public void SetFloat(int id, float v) => m_props.values[id] = v;
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    public float GetFloat(int id) => m_props.Get(id, 0f);
    public void SetColor(string name, Color v) => SetColor(Shader.PropertyToID(name), v);
    public void SetColor(int id, Color v) => m_props.values[id] = (Vector4)v;
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public Color GetColor(int id) => m_props.Get(id, (Vector4)Color.white);
    public void SetTexture(string name, Texture v) => SetTexture(Shader.PropertyToID(name), v);
    public void SetTexture(int id, Texture v) => m_props.values[id] = v;
    public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    public Texture GetTexture(int id) => m_props.Get<Texture>(id, null);
    public void SetTextureScale(string name, Vector2 v) => m_props.scales[Shader.PropertyToID(name)] = v;
    public Vector2 GetTextureScale(string name) => m_props.scales.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.one;
    public void SetTextureOffset(string name, Vector2 v) => m_props.offsets[Shader.PropertyToID(name)] = v;
    public Vector2 GetTextureOffset(string name) => m_props.offsets.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.zero;
    internal override Object CloneAsset() { var m = (Material)base.CloneAsset(); m.m_props = m_props.Clone(); return m; }
}

public sealed class MaterialPropertyBlock {
    internal PropertySheet m_props = new PropertySheet();
    public bool isEmpty => m_props.values.Count == 0;
    public void Clear() => m_props.values.Clear();
    public void SetFloat(string name, float v) => m_props.values[Shader.PropertyToID(name)] = v;
    public void SetColor(string name, Color v) => m_props.values[Shader.PropertyToID(name)] = (Vector4)v;
    public void SetVector(string name, Vector4 v) => m_props.values[Shader.PropertyToID(name)] = v;
    public void SetTexture(string name, Texture v) => m_props.values[Shader.PropertyToID(name)] = v;
    internal void CopyFrom(MaterialPropertyBlock o) { m_props = o.m_props.Clone(); }
}

public class TextAsset : Object {
    readonly string m_text;
    internal TextAsset(byte[] bytes) { m_text = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); }
    public string text => m_text;
    public override string ToString() => m_text;
}

public static class Gizmos {
    public static Color color { get; set; } = Color.white;
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    /// <summary>
    /// All Gizmos draw calls are empty here, while Unity draws them in the Scene view.
    /// </summary>
    public static void DrawLine(Vector3 from, Vector3 to) { }
    public static void DrawRay(Vector3 from, Vector3 direction) { }
    public static void DrawWireSphere(Vector3 center, float radius) { }
    public static void DrawWireCube(Vector3 center, Vector3 size) { }
}
}
