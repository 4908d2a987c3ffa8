// Stand-in for the engine API: Resources (placeholders in Obvera_Data/Resources), AssetBundle and JsonUtility.
// A Resources file gives a blank object of the asked type; a GameObject placeholder lists its component types,
// one per line, or a primitive's name (Capsule, Cube...) for its mesh and renderer; a ScriptableObject placeholder
// may hold its fields as JSON, naming a referred asset by its Resources path; a TextAsset gives the file's text;
// a missing file gives null.
// A GameObject placeholder may instead be one JSON object (a node):
//   {"layer": 8, "position": {"x":0,"y":0,"z":0}, "rotation": {euler angles}, "scale": {...},
//    "components": {"TypeName": {"field": value, ...}, "Cube": {}},
//    "children": {"ChildName": {a node}, ...}}
// A component's values fill its fields (public or not) and its settable properties. A value of an engine object's
// type is a path: inside the prefab first ("" the root, "Ground/Edge" a child; the object or its component of that
// type), else a Resources path; a mesh may be a primitive's name ("Plane"); a JSON object makes a new blank object of
// that type with those values (for example a Terrain's "terrainData": {"size": {...}}).
// A bundle file (AssetBundle.LoadFromFile) is text: one asset a line, "assetName ResourcesPath".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine {

public static class Resources {
    static readonly Dictionary<(string, Type), Object> s_cache = new Dictionary<(string, Type), Object>();
    internal static string Folder => Application.dataPath + "/Resources";
    static IEnumerable<string> FilesNamed(string path) {
        path = path.Replace('\\', '/').Trim('/');
        var full = Path.Combine(Folder, path);
        var dir = Path.GetDirectoryName(full); var stem = Path.GetFileName(full);
        if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
        return Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta") && (Path.GetFileNameWithoutExtension(f) == stem || Path.GetFileName(f) == stem)).OrderBy(f => f, StringComparer.Ordinal);
    }
    public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
    public static Object Load(string path, Type systemTypeInstance) {
        var file = FilesNamed(path).FirstOrDefault();
        return file == null ? null : FromFile(file, systemTypeInstance);
    }
    public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
    public static Object[] LoadAll(string path, Type type) {
        var dir = Path.Combine(Folder, path.Replace('\\', '/').Trim('/'));
        var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal).ToList() : new List<string>();
        files.AddRange(FilesNamed(path));
        return files.Distinct().Select(f => FromFile(f, type)).Where(o => o != null).ToArray();
    }

    static Type ByExtension(string file) {
        switch (Path.GetExtension(file).ToLowerInvariant()) {
            case ".prefab": return typeof(GameObject);
            case ".mat": return typeof(Material);
            case ".shader": return typeof(Shader);
            case ".png": case ".jpg": case ".tga": case ".psd": return typeof(Texture2D);
            case ".wav": case ".ogg": case ".mp3": return typeof(AudioClip);
            case ".anim": return typeof(AnimationClip);
            case ".ttf": case ".otf": return typeof(Font);
            default: return typeof(TextAsset);
        }
    }
    static Object FromFile(string file, Type type) {
        if (type == typeof(Object) || type.IsAbstract && !typeof(ScriptableObject).IsAssignableFrom(type)) { var e = ByExtension(file); if (!type.IsAssignableFrom(e)) return null; type = e; }
        if (typeof(Component).IsAssignableFrom(type)) { var go = (GameObject)FromFile(file, typeof(GameObject)); return go != null ? go.GetComponent(type) : null; }
        var key = (Path.GetFullPath(file), type);
        if (s_cache.TryGetValue(key, out var cached) && !Object.IsNull(cached)) return cached;
        var name = Path.GetFileNameWithoutExtension(file);
        Object o;
        if (type == typeof(TextAsset)) o = new TextAsset(File.ReadAllBytes(file));
        else if (type == typeof(GameObject)) { var text = File.ReadAllText(file); o = text.TrimStart().StartsWith("{") ? PrefabTree(name, text) : Prefab(name, File.ReadAllLines(file)); }
        else if (type == typeof(Texture2D) || type == typeof(Texture)) { var t = new Texture2D(4, 4); t.LoadImage(File.ReadAllBytes(file)); o = t; }
        else if (type == typeof(Sprite)) { var t = new Texture2D(4, 4) { name = name }; t.LoadImage(File.ReadAllBytes(file)); o = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f)); }
        else if (type == typeof(Material)) o = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        else if (type == typeof(Shader)) o = Shader.Find(name);
        else if (type == typeof(AudioClip)) o = AudioClip.Create(name, 44100, 1, 44100, false);
        else if (typeof(ScriptableObject).IsAssignableFrom(type)) { o = ScriptableObject.CreateInstance(type); var json = File.ReadAllText(file); if (json.TrimStart().StartsWith("{")) JsonConvert.PopulateObject(json, o, new JsonSerializerSettings { Converters = { new AssetPath() } }); }
        else o = (Object)Activator.CreateInstance(type, true);
        o.name = name;
        return s_cache[key] = o;
    }
    // A prefab asset: not in any scene, so its components stay asleep until it is instantiated.
    static GameObject Prefab(string name, string[] lines) {
        var go = GameObject.Asset(name);
        foreach (var l in lines.Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#"))) AddNamed(go, name, l);
        return go;
    }
    // A primitive's name adds its mesh and renderer (and gives null); a component type's name adds it unless it is there.
    static Component AddNamed(GameObject go, string prefab, string name) {
        if (Enum.TryParse(name, out PrimitiveType shape)) { go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(shape); go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")); return null; }
        var t = FindType(name);
        if (t == null || !typeof(Component).IsAssignableFrom(t)) { Debug.LogWarning($"Resources: '{prefab}' names an unknown component '{name}'"); return null; }
        return go.GetComponent(t) ?? go.AddComponent(t);
    }
    // A prefab placeholder in its JSON form: the hierarchy and components first, then the values, so that a value
    // may name any object of the prefab.
    static GameObject PrefabTree(string name, string json) {
        var root = GameObject.Asset(name);
        var values = new List<(Component, JObject)>();
        void Build(GameObject go, JObject node) {
            var t = go.transform;
            go.layer = (int?)node["layer"] ?? 0;
            if (node["position"] != null) t.m_localPosition = node["position"].ToObject<Vector3>();
            if (node["rotation"] != null) t.m_localRotation = Quaternion.Euler(node["rotation"].ToObject<Vector3>());
            if (node["scale"] != null) t.m_localScale = node["scale"].ToObject<Vector3>();
            foreach (var c in (node["components"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) {
                var component = AddNamed(go, name, c.Name);
                if (component != null && c.Value is JObject v && v.Count > 0) values.Add((component, v));
            }
            foreach (var ch in (node["children"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) {
                var child = GameObject.Asset(ch.Name);
                child.transform.AttachTo(t);
                Build(child, (JObject)ch.Value);
            }
        }
        Build(root, JObject.Parse(json));
        var serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new AllFields(), Converters = { new AssetPath { root = root } } });
        foreach (var (component, v) in values) using (var reader = v.CreateReader()) serializer.Populate(reader, component);
        return root;
    }
    // Every instance field, public or not (the nearest class's first), and every settable public property.
    sealed class AllFields : DefaultContractResolver {
        protected override List<MemberInfo> GetSerializableMembers(Type type) {
            var list = new List<MemberInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            list.AddRange(type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0));
            return list.GroupBy(m => m.Name).Select(g => g.First()).ToList();
        }
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms) { var p = base.CreateProperty(member, ms); p.Writable = true; return p; }
    }
    sealed class AssetPath : JsonConverter {
        internal GameObject root;
        public override bool CanConvert(Type t) => typeof(Object).IsAssignableFrom(t);
        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer s) {
            if (reader.TokenType == JsonToken.StartObject) {
                var o = (Object)Activator.CreateInstance(t, true);
                s.Populate(reader, o);
                return o;
            }
            if (!(reader.Value is string path)) return null;
            if (root != null && (typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject))) {
                var node = root.transform;
                foreach (var part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) node = node?.m_children.FirstOrDefault(c => c.m_gameObject.name == part);
                if (node != null) return t == typeof(GameObject) ? (object)node.gameObject : node.gameObject.GetComponent(t);
            }
            if (t == typeof(Mesh) && Enum.TryParse(path, out PrimitiveType shape)) return Mesh.Primitive(shape);
            return Load(path, t);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer s) => throw new NotSupportedException();
    }
    internal static Type FindType(string name) {
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) { var t = a.GetType(name, false); if (t != null) return t; }
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
            Type[] ts; try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types.Where(x => x != null).ToArray(); }
            var t = ts.FirstOrDefault(x => x.Name == name && typeof(Object).IsAssignableFrom(x)); if (t != null) return t;
        }
        return null;
    }
}

public class AssetBundleCreateRequest : AsyncOperation { internal AssetBundle m_bundle; public AssetBundle assetBundle => m_bundle; }
public class AssetBundleRequest : AsyncOperation { internal Object m_asset; public Object asset => m_asset; }

/// <summary>A bundle file that exists opens as a bundle of the assets it names; a missing file gives null.</summary>
public class AssetBundle : Object {
    readonly Dictionary<string, string> m_assets = new Dictionary<string, string>();
    public static AssetBundle LoadFromFile(string path) {
        if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
        var bundle = new AssetBundle { name = Path.GetFileName(path) };
        foreach (var l in File.ReadAllLines(path).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#"))) {
            var cut = l.IndexOf(' ');
            if (cut > 0) bundle.m_assets[l.Substring(0, cut)] = l.Substring(cut + 1).Trim();
        }
        return bundle;
    }
    public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest { m_bundle = LoadFromFile(path) };
    public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest { m_asset = m_assets.TryGetValue(name, out var path) ? Resources.Load(path, typeof(T)) : null };
    public void Unload(bool unloadAllLoadedObjects) { m_destroyed = true; }
}

/// <summary>The engine's JSON rules handed to Newtonsoft.Json: public and [SerializeField] fields (not [NonSerialized],
/// not readonly) of serializable types; no properties, dictionaries, interfaces or delegates; null strings, lists and
/// nested objects are written as empty values.</summary>
public static class JsonUtility {
    sealed class EngineRules : DefaultContractResolver {
        protected override List<MemberInfo> GetSerializableMembers(Type type) {
            var list = new List<MemberInfo>();
            var stack = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType) stack.Insert(0, t);
            foreach (var t in stack)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType, 0)) list.Add(f);
            return list;
        }
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms) {
            var p = base.CreateProperty(member, ms);
            p.Readable = p.Writable = true;
            var ft = ((FieldInfo)member).FieldType;
            if (ft == typeof(string) || ft.IsArray || IsList(ft) || ft.IsClass && !typeof(Object).IsAssignableFrom(ft)) p.ValueProvider = new NotNull(p.ValueProvider, ft);
            return p;
        }
        protected override JsonContract CreateContract(Type objectType) {
            var c = base.CreateContract(objectType);
            if (c is JsonObjectContract oc && oc.DefaultCreator == null && !objectType.IsAbstract) oc.DefaultCreator = () => System.Runtime.Serialization.FormatterServices.GetUninitializedObject(objectType);
            return c;
        }
    }
    sealed class NotNull : IValueProvider {
        readonly IValueProvider inner; readonly Type type;
        public NotNull(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }
        public void SetValue(object target, object value) => inner.SetValue(target, value);
        public object GetValue(object target) {
            var v = inner.GetValue(target);
            if (v != null) return v;
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            try { return Activator.CreateInstance(type, true); } catch (MissingMethodException) { return null; }
        }
    }
    static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
    static bool Serializable(Type t, int depth) {
        if (depth > 1) return false;
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
        if (typeof(Object).IsAssignableFrom(t)) return false;
        if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType(), depth + 1);
        if (IsList(t)) return Serializable(t.GetGenericArguments()[0], depth + 1);
        if (t.IsGenericType || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t) || t == typeof(object)) return false;
        if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
        return t.IsDefined(typeof(SerializableAttribute), false);
    }
    static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings {
        ContractResolver = new EngineRules(), ObjectCreationHandling = ObjectCreationHandling.Replace,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore, Culture = System.Globalization.CultureInfo.InvariantCulture,
        FloatFormatHandling = FloatFormatHandling.DefaultValue, MissingMemberHandling = MissingMemberHandling.Ignore,
    };
    static void CheckTop(Type t) {
        if (t.IsPrimitive || t == typeof(string) || t.IsArray || t.IsEnum || typeof(System.Collections.IEnumerable).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t) && t != typeof(string))
            throw new ArgumentException("JSON must represent an object type.");
    }
    public static string ToJson(object obj) {
        if (obj == null) return "";
        var t = obj.GetType();
        if (t.IsPrimitive || t == typeof(string) || t.IsArray || t.IsEnum || obj is System.Collections.IEnumerable) return "{}";
        return JsonConvert.SerializeObject(obj, s_settings);
    }
    public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
    public static object FromJson(string json, Type type) {
        if (string.IsNullOrEmpty(json)) return null;
        if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
        CheckTop(type);
        try { return JsonConvert.DeserializeObject(json, type, s_settings); }
        catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
    }
    public static void FromJsonOverwrite(string json, object objectToOverwrite) {
        if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
        if (string.IsNullOrEmpty(json)) return;
        try { JsonConvert.PopulateObject(json, objectToOverwrite, s_settings); }
        catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
    }
}
}
