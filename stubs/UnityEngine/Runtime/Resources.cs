// Stand-in for UnityEngine.Resources and UnityEngine.AssetBundle (Unity is not here). Resources reads the
// folder $SCRIBE_RESOURCES_PATH, else the first folder named "Resources" found walking up from the program's
// folder, then from the current folder:
//   <path>.prefab.json  -> an inactive template GameObject (a prefab asset; Instantiate makes the live copy),
//   <path>.asset.json   -> a ScriptableObject (or another asset type named by "type") with its fields set,
//   <path>.txt/.json/.bytes/.xml/.csv -> a TextAsset,
//   art (Texture2D, Sprite, Material, Font, ...) -> a blank placeholder, made even when no file exists
//   (a PNG file next to the path gives the texture its pixels).
// A missing prefab, asset or text gives null, as in Unity. Loaded assets are cached per (path, type).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly object gate = new object();
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        static string s_RootFor;
        static string s_Root;

        static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml", ".fnt" };
        const string PrefabSuffix = ".prefab.json";
        const string AssetSuffix = ".asset.json";

        static readonly JsonDocumentOptions JsonOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        // ---- public API ----

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) throw new ArgumentNullException("path");
            if (systemTypeInstance == null) systemTypeInstance = typeof(Object);
            string normalized = Normalize(path);
            string key = normalized.ToLowerInvariant();   // Unity's resource paths ignore case
            lock (gate)
            {
                Object cached;
                // A cached asset that has since been destroyed compares equal to null. Its entry
                // is then dropped, and the file is read again into a new object.
                if (s_Cache.TryGetValue((key, systemTypeInstance), out cached))
                {
                    if (cached != null) return cached;
                    s_Cache.Remove((key, systemTypeInstance));
                }
                Object result = LoadUncached(normalized, systemTypeInstance);
                // Only non-null results are cached. A path that finds nothing goes to disk again
                // on every call, so a file added later is seen.
                if (result != null) s_Cache[(key, systemTypeInstance)] = result;
                return result;
            }
        }

        public static Object[] LoadAll(string path) { return LoadAll(path, typeof(Object)); }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            return LoadAll(path, typeof(T)).Cast<T>().ToArray();
        }

        /// <summary>Every asset of the type in the folder and its subfolders (art: one placeholder per file there).</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            if (path == null) throw new ArgumentNullException("path");
            if (systemTypeInstance == null) systemTypeInstance = typeof(Object);
            string folder = Normalize(path);
            string dir = FindDirectory(folder);
            List<Object> result = new List<Object>();
            if (dir == null) return result.ToArray();
            // Names are sorted ordinally and deduplicated. For example, "icon.png" and "icon.txt"
            // in one folder both strip to "icon", which is loaded once; an untyped call gives a
            // TextAsset, because LoadAllEntry tries text before art.
            SortedSet<string> names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
                string name = StripSuffix(rel);
                if (name != null) names.Add(folder.Length == 0 ? name : folder + "/" + name);
            }
            foreach (string assetPath in names)
            {
                Object o = LoadAllEntry(assetPath, systemTypeInstance);
                if (o != null && !result.Contains(o)) result.Add(o);
            }
            return result.ToArray();
        }

        public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }

        /// <summary>Loads at once; the request is already done when it is returned.</summary>
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            ResourceRequest request = new ResourceRequest();
            request.m_Asset = Load(path, type);
            request.Complete();
            return request;
        }

        /// <summary>Nothing to free here (cached assets stay while referenced); the operation is done at once.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is GameObject || assetToUnload is Component)
            {
                Debug.LogError("UnloadAsset may only be used on individual assets and can not be used on GameObject's / Components / AssetBundles");
                return;
            }
            lock (gate)
            {
                // Only the cache entries are removed and the object itself is not destroyed. A
                // later Load of the same path builds a separate new object.
                foreach (var key in s_Cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList())
                    s_Cache.Remove(key);
            }
        }

        /// <summary>A built-in asset (e.g. "Arial.ttf"): a placeholder of the type, named after the file.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return (T)GetBuiltinResource(typeof(T), path);
        }

        public static Object GetBuiltinResource(Type type, string path)
        {
            string name = Path.GetFileNameWithoutExtension(path ?? "");
            lock (gate)
            {
                string key = "builtin:" + path;
                Object cached;
                // Any path yields a placeholder of the asked type. It is cached under the
                // "builtin:" key, so repeated calls return one object.
                if (s_Cache.TryGetValue((key, type), out cached) && cached != null) return cached;
                Object o = MakePlaceholder(type, name);
                if (o != null) s_Cache[(key, type)] = o;
                return o;
            }
        }

        // For Host.Reset(): forget the cached assets (prefab templates are destroyed).
        internal static void ResetState()
        {
            lock (gate)
            {
                foreach (Object o in s_Cache.Values)
                    if (o is GameObject go && go != null) Object.DestroyImmediate(go);
                s_Cache.Clear();
                s_RootFor = null;
                s_Root = null;
            }
        }

        // ---- locating files ----

        static string Normalize(string path)
        {
            return path.Replace('\\', '/').Trim('/');
        }

        static string LastSegment(string path)
        {
            int i = path.LastIndexOf('/');
            return i >= 0 ? path.Substring(i + 1) : path;
        }

        /// <summary>The Resources folder in use, or null when there is none.</summary>
        internal static string Root
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("SCRIBE_RESOURCES_PATH") ?? "";
                string cwd = Directory.GetCurrentDirectory();
                string marker = env + "|" + cwd;
                // The result is kept per variable value and current folder, null results included.
                // Changing either one makes the next call search again.
                if (s_RootFor == marker) return s_Root;
                string root = null;
                // When the variable is set, its folder is used alone. If that folder is missing,
                // Root is null and there is no fallback to the upward search.
                if (env.Length > 0) root = Directory.Exists(env) ? Path.GetFullPath(env) : null;
                else root = FindUp(AppContext.BaseDirectory) ?? FindUp(cwd);
                s_RootFor = marker;
                s_Root = root;
                return root;
            }
        }

        static string FindUp(string start)
        {
            // The search walks up to the filesystem root. From .../app/bin/Debug, the first of
            // .../app/bin/Debug/Resources, .../app/bin/Resources, .../app/Resources and so on that
            // exists is used.
            for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
            {
                string candidate = Path.Combine(d.FullName, "Resources");
                if (Directory.Exists(candidate)) return candidate;
            }
            return null;
        }

        // The file <root>/<path><suffix>, matched exactly, else ignoring case (Unity's paths ignore case).
        static string FindFile(string path, string suffix)
        {
            string root = Root;
            if (root == null) return null;
            string exact = Path.Combine(root, path + suffix);
            if (File.Exists(exact)) return exact;
            string dir = root;
            string[] parts = (path + suffix).Split('/');
            // Every segment but the last is matched among folders, and the last among files. The
            // first case-insensitive match in enumeration order wins, and any unmatched segment
            // gives null.
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                string next = null;
                if (!Directory.Exists(dir)) return null;
                IEnumerable<string> entries = last ? Directory.EnumerateFiles(dir) : Directory.EnumerateDirectories(dir);
                foreach (string e in entries)
                    if (string.Equals(Path.GetFileName(e), parts[i], StringComparison.OrdinalIgnoreCase)) { next = e; break; }
                if (next == null) return null;
                dir = next;
            }
            return dir;
        }

        static string FindDirectory(string path)
        {
            string root = Root;
            if (root == null) return null;
            if (path.Length == 0) return root;
            string exact = Path.Combine(root, path);
            if (Directory.Exists(exact)) return exact;
            string dir = root;
            foreach (string part in path.Split('/'))
            {
                string next = null;
                foreach (string e in Directory.EnumerateDirectories(dir))
                    if (string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase)) { next = e; break; }
                if (next == null) return null;
                dir = next;
            }
            return dir;
        }

        static string FindTextFile(string path)
        {
            foreach (string ext in TextExtensions)
            {
                string f = FindFile(path, ext);
                if (f != null) return f;
            }
            return null;
        }

        // The asset path of a file (without Unity's extension); null for files that are no asset (.meta).
        static string StripSuffix(string rel)
        {
            // For example, "UI/Panel.prefab.json" and "UI/Panel.png" both give "UI/Panel". A file
            // with no extension keeps its whole name.
            if (rel.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) return null;
            if (rel.EndsWith(PrefabSuffix, StringComparison.OrdinalIgnoreCase)) return rel.Substring(0, rel.Length - PrefabSuffix.Length);
            if (rel.EndsWith(AssetSuffix, StringComparison.OrdinalIgnoreCase)) return rel.Substring(0, rel.Length - AssetSuffix.Length);
            string ext = Path.GetExtension(rel);
            return ext.Length > 0 ? rel.Substring(0, rel.Length - ext.Length) : rel;
        }

        // ---- loading ----

        static bool IsArtType(Type type)
        {
            return !typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type)
                && !typeof(ScriptableObject).IsAssignableFrom(type) && !typeof(TextAsset).IsAssignableFrom(type)
                && type != typeof(Object);
        }

        static Object LoadUncached(string path, Type type)
        {
            bool any = type == typeof(Object);
            // An untyped load tries prefab, then .asset.json, then text, then an art placeholder.
            // A typed load only tries the kinds its type can be; a component type, for instance,
            // is looked up on the prefab root only.
            if (any || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                string prefab = FindFile(path, PrefabSuffix);
                if (prefab != null)
                {
                    GameObject root = ReadPrefab(prefab, LastSegment(path));
                    if (root == null || type == typeof(GameObject) || any) return root;
                    return root.GetComponent(type);
                }
                if (!any) return null;
            }
            string asset = FindFile(path, AssetSuffix);
            if (asset != null && (any || !typeof(TextAsset).IsAssignableFrom(type)))
            {
                Object o = ReadAsset(asset, LastSegment(path), type);
                // For an untyped load, a failed asset read falls through to the text and art
                // steps. A typed load returns the result as it is.
                if (o != null || !any) return o;
            }
            if (any || typeof(TextAsset).IsAssignableFrom(type))
            {
                string text = FindTextFile(path);
                if (text != null)
                {
                    TextAsset ta = new TextAsset(File.ReadAllBytes(text));
                    ta.name = LastSegment(path);
                    return ta;
                }
                if (!any) return null;
            }
            // A ScriptableObject with no .asset.json gives null. Every other art type gets a
            // placeholder below, so a mistyped texture or material path never gives null as it
            // would in Unity.
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            // Art: a placeholder, whether or not a file is there. An untyped load gets a texture
            // (a TextMesh Pro font asset for names ending in " SDF", as TMP names them).
            Type artType = type;
            // Unity's untyped Load returns whatever kind of asset the file is. Here, art becomes a
            // Texture2D unless its name ends in " SDF".
            if (any)
            {
                Type tmpFont = LastSegment(path).EndsWith(" SDF", StringComparison.Ordinal) ? FindType("TMPro.TMP_FontAsset", typeof(Object)) : null;
                artType = tmpFont ?? typeof(Texture2D);
            }
            Object art = MakePlaceholder(artType, LastSegment(path));
            if (art is Texture2D tex) LoadPixels(tex, path);
            return art;
        }

        static Object LoadAllEntry(string assetPath, Type type)
        {
            bool any = type == typeof(Object);
            if (FindFile(assetPath, PrefabSuffix) != null)
                return any || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) ? Load(assetPath, type) : null;
            if (FindFile(assetPath, AssetSuffix) != null)
            {
                Object o = typeof(TextAsset).IsAssignableFrom(type) ? null : Load(assetPath, type);
                return o != null && type.IsInstanceOfType(o) ? o : null;
            }
            if (FindTextFile(assetPath) != null)
                return any || typeof(TextAsset).IsAssignableFrom(type) ? Load(assetPath, typeof(TextAsset)) : null;
            // Any other file is art (an image, a material, a font ...): a placeholder of the asked type.
            if (any || IsArtType(type))
                return Load(assetPath, type);
            return null;
        }

        static void LoadPixels(Texture2D tex, string path)
        {
            // Only a .png beside the path fills the texture. Any other image format leaves the
            // blank 4x4 placeholder.
            string png = FindFile(path, ".png");
            if (png == null) return;
            try
            {
                byte[] data = File.ReadAllBytes(png);
                if (data.Length > 0) tex.LoadImage(data);
            }
            catch (IOException) { }
        }

        /// <summary>A blank asset of the type, named as given: the parameterless constructor (public or not),
        /// Sprite.Create over a blank texture, or the shortest constructor with placeholder arguments.</summary>
        internal static Object MakePlaceholder(Type type, string name)
        {
            Object o;
            if (type == typeof(Texture) || type == typeof(Texture2D))
                o = new Texture2D(4, 4);
            else if (type.FullName == "UnityEngine.Sprite")
            {
                Texture2D tex = new Texture2D(4, 4);
                tex.name = name;
                // The Create overload is found by reflection. With this Sprite, that is
                // Create(Texture2D, Rect, Vector2, float = 100), so the 4x4 blank texture makes a
                // sprite 0.04 units square, pivoted at its centre.
                MethodInfo create = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == "Create" && m.ReturnType == type)
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault(m => m.GetParameters().Length >= 3 && m.GetParameters()[0].ParameterType == typeof(Texture2D)
                        && m.GetParameters()[1].ParameterType == typeof(Rect) && m.GetParameters()[2].ParameterType == typeof(Vector2));
                if (create == null) return null;
                ParameterInfo[] ps = create.GetParameters();
                object[] args = new object[ps.Length];
                args[0] = tex;
                args[1] = new Rect(0f, 0f, tex.width, tex.height);
                args[2] = new Vector2(0.5f, 0.5f);
                for (int i = 3; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : DefaultArg(ps[i].ParameterType, name);
                o = (Object)create.Invoke(null, args);
            }
            else if (type.IsAbstract || !typeof(Object).IsAssignableFrom(type))
                return null;
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
                o = ScriptableObject.CreateInstance(type);
            else
            {
                // The constructor with the fewest parameters is used, private ones included. For
                // example, (string, int) is called with (name, 4), and an Object parameter gets
                // its own placeholder.
                ConstructorInfo ctor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .OrderBy(c => c.GetParameters().Length).FirstOrDefault();
                if (ctor == null) return null;
                ParameterInfo[] ps = ctor.GetParameters();
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) args[i] = DefaultArg(ps[i].ParameterType, name);
                try { o = (Object)ctor.Invoke(args); }
                catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            }
            if (o != null) o.name = name;
            return o;
        }

        static object DefaultArg(Type t, string name)
        {
            if (t == typeof(string)) return name;
            if (t == typeof(int)) return 4;
            if (typeof(Object).IsAssignableFrom(t)) return MakePlaceholder(t, name);
            return t.IsValueType ? Activator.CreateInstance(t) : null;
        }

        // ---- .asset.json ----

        // {"type": "TypeName", "fields": {...}} or a plain object of fields (the type is then the one asked for).
        static Object ReadAsset(string file, string name, Type asked)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), JsonOptions))
                {
                    JsonElement rootEl = doc.RootElement;
                    if (rootEl.ValueKind != JsonValueKind.Object) throw new JsonException("an asset file holds a JSON object");
                    Type type = asked;
                    JsonElement fields = rootEl;
                    JsonElement typeEl, fieldsEl;
                    // With a string "type", the fields are read from "fields", or from the whole
                    // object if that key is absent. A named type that cannot be assigned to the
                    // asked type gives null with no log.
                    if (rootEl.TryGetProperty("type", out typeEl) && typeEl.ValueKind == JsonValueKind.String)
                    {
                        Type named = FindType(typeEl.GetString(), typeof(Object));
                        if (named == null)
                        {
                            Debug.LogError("Resources: " + file + ": no asset type named " + typeEl.GetString());
                            return null;
                        }
                        if (!asked.IsAssignableFrom(named)) return null;
                        type = named;
                        if (rootEl.TryGetProperty("fields", out fieldsEl)) fields = fieldsEl;
                    }
                    if (type == typeof(Object) || type.IsAbstract)
                    {
                        Debug.LogError("Resources: " + file + " names no \"type\"; Load it with its type.");
                        return null;
                    }
                    Object asset;
                    if (typeof(ScriptableObject).IsAssignableFrom(type))
                    {
                        // As in Unity, the fields are in place before Awake and OnEnable.
                        asset = ScriptableObject.Construct(type);
                        asset.name = name;
                        if (fields.ValueKind == JsonValueKind.Object)
                            UnitySerializer.ReadObject(fields, asset, AssetResolver, true);
                        Host.SendAssetMessage(asset, "Awake");
                        Host.SendAssetMessage(asset, "OnEnable");
                    }
                    else
                    {
                        asset = MakePlaceholder(type, name);
                        if (asset != null && fields.ValueKind == JsonValueKind.Object)
                            UnitySerializer.ReadObject(fields, asset, AssetResolver, true);
                    }
                    return asset;
                }
            }
            catch (JsonException e)
            {
                Debug.LogError("Resources: " + file + ": " + e.Message);
                return null;
            }
        }

        // In an asset file, an Object field is given by its Resources path.
        static object AssetResolver(JsonElement value, Type type)
        {
            if (value.ValueKind == JsonValueKind.String) return Load(value.GetString(), type);
            return null;
        }

        // ---- .prefab.json ----

        sealed class PendingFields
        {
            public Component component;
            public JsonElement fields;
        }

        static GameObject ReadPrefab(string file, string name) { return ReadPrefab(File.ReadAllText(file), file, name); }

        // A prefab's node tree given as text (file: where it comes from, for the log).
        internal static GameObject ReadPrefab(string json, string file, string name)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json, JsonOptions))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("a prefab file holds a JSON object");
                    // Fields are collected while the tree is built and read only once it is
                    // complete. This lets a {"ref": ...} name a node that appears later in the
                    // file; active flags are applied after that.
                    List<PendingFields> pending = new List<PendingFields>();
                    List<(GameObject, bool)> activity = new List<(GameObject, bool)>();
                    GameObject root = BuildNode(doc.RootElement, null, name, file, pending, activity);
                    UnitySerializer.ObjectResolver resolver = (value, type) => ResolvePrefabValue(root, file, value, type);
                    foreach (PendingFields p in pending)
                        UnitySerializer.ReadObject(p.fields, p.component, resolver, true);
                    // Children come before their parent in this list, because a node is added only
                    // after its children are built.
                    foreach ((GameObject go, bool active) in activity)
                        go.SetActive(active);
                    return root;
                }
            }
            catch (JsonException e)
            {
                Debug.LogError("Resources: " + file + ": " + e.Message);
                return null;
            }
        }

        static GameObject BuildNode(JsonElement node, Transform parent, string defaultName, string file,
            List<PendingFields> pending, List<(GameObject, bool)> activity)
        {
            JsonElement el;
            string name = node.TryGetProperty("name", out el) && el.ValueKind == JsonValueKind.String ? el.GetString() : defaultName;
            JsonElement components = node.TryGetProperty("components", out el) && el.ValueKind == JsonValueKind.Array ? el : default(JsonElement);
            // The components are scanned first so that a node listing a RectTransform is created
            // with one from the start.
            bool rect = false;
            if (components.ValueKind == JsonValueKind.Array)
                foreach (JsonElement c in components.EnumerateArray())
                    if (c.ValueKind == JsonValueKind.Object && c.TryGetProperty("type", out el) && el.ValueKind == JsonValueKind.String
                        && (el.GetString() == "RectTransform" || el.GetString() == "UnityEngine.RectTransform"))
                        rect = true;
            GameObject go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            // The template is an asset: not in any scene, never awake; its children inherit that.
            if (parent == null) go.m_IsAsset = true;
            else go.transform.SetParent(parent, false);
            if (node.TryGetProperty("layer", out el) && el.ValueKind == JsonValueKind.Number) go.layer = el.GetInt32();
            if (node.TryGetProperty("tag", out el) && el.ValueKind == JsonValueKind.String) go.tag = el.GetString();

            if (components.ValueKind == JsonValueKind.Array)
            {
                HashSet<Component> listed = new HashSet<Component>();
                foreach (JsonElement c in components.EnumerateArray())
                {
                    if (c.ValueKind != JsonValueKind.Object || !c.TryGetProperty("type", out el) || el.ValueKind != JsonValueKind.String) continue;
                    Type type = FindType(el.GetString(), typeof(Component));
                    if (type == null)
                    {
                        Debug.LogError("Resources: " + file + ": no component type named " + el.GetString());
                        continue;
                    }
                    Component component;
                    if (typeof(Transform).IsAssignableFrom(type)) component = go.transform;
                    else
                    {
                        // A component that [RequireComponent] already added is the one the file lists.
                        component = go.GetComponents(type).FirstOrDefault(x => x.GetType() == type && !listed.Contains(x));
                        if (component == null) component = go.AddComponent(type);
                    }
                    if (component == null) continue;
                    listed.Add(component);
                    if (c.TryGetProperty("fields", out el) && el.ValueKind == JsonValueKind.Object)
                        pending.Add(new PendingFields { component = component, fields = el });
                }
            }
            if (node.TryGetProperty("children", out el) && el.ValueKind == JsonValueKind.Array)
                foreach (JsonElement child in el.EnumerateArray())
                    if (child.ValueKind == JsonValueKind.Object)
                        BuildNode(child, go.transform, "GameObject", file, pending, activity);
            if (node.TryGetProperty("active", out el) && (el.ValueKind == JsonValueKind.False || el.ValueKind == JsonValueKind.True))
                activity.Add((go, el.GetBoolean()));
            return go;
        }

        // {"ref": "Child/Path", "component": "TypeName"} inside the prefab, or a string: a Resources path.
        static object ResolvePrefabValue(GameObject root, string file, JsonElement value, Type type)
        {
            if (value.ValueKind == JsonValueKind.String) return Load(value.GetString(), type);
            JsonElement el;
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("ref", out el) || el.ValueKind != JsonValueKind.String)
                return null;
            string path = el.GetString();
            GameObject target = FindChild(root, path);
            if (target == null)
            {
                Debug.LogError("Resources: " + file + ": no node \"" + path + "\" for a reference");
                return null;
            }
            Type wanted = type;
            if (value.TryGetProperty("component", out el) && el.ValueKind == JsonValueKind.String)
            {
                wanted = FindType(el.GetString(), typeof(Component));
                if (wanted == null)
                {
                    Debug.LogError("Resources: " + file + ": no component type named " + el.GetString());
                    return null;
                }
            }
            object result;
            // Without a "component" key, the field's type decides the result: the node itself for
            // GameObject or Object fields, else its component of that type.
            if (wanted == typeof(GameObject) || wanted == typeof(Object)) result = target;
            else if (typeof(Component).IsAssignableFrom(wanted) || wanted.IsInterface) result = target.GetComponent(wanted);
            else return null;
            if (result == null || !type.IsInstanceOfType(result))
            {
                Debug.LogError("Resources: " + file + ": node \"" + path + "\" has no " + wanted.Name + " for a field of type " + type.Name);
                return null;
            }
            return result;
        }

        static GameObject FindChild(GameObject root, string path)
        {
            Transform t = root.transform;
            if (string.IsNullOrEmpty(path)) return root;
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                for (int i = 0; i < t.childCount; i++)
                    if (t.GetChild(i).name == part) { next = t.GetChild(i); break; }
                if (next == null) return null;
                t = next;
            }
            return t.gameObject;
        }

        // ---- types by name ----

        static readonly Dictionary<(string, Type), Type> s_Types = new Dictionary<(string, Type), Type>();

        /// <summary>A type by full name or simple name, among all loaded assemblies (and those the program references).</summary>
        internal static Type FindType(string name, Type baseType)
        {
            Type found;
            lock (s_Types)
            {
                if (s_Types.TryGetValue((name, baseType), out found)) return found;
            }
            List<Type> simple = new List<Type>();
            foreach (Assembly asm in AllAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    if (!baseType.IsAssignableFrom(t) || t.IsGenericTypeDefinition) continue;
                    // Nested types match with either separator, as in "Ns.Outer+Inner" or
                    // "Ns.Outer.Inner".
                    if (t.FullName == name || (t.FullName != null && t.FullName.Replace('+', '.') == name)) { found = t; break; }
                    if (t.Name == name) simple.Add(t);
                }
                if (found != null) break;
            }
            if (found == null && simple.Count > 0)
            {
                // Several with the same simple name: the app's global types first, then the engine's.
                found = simple.OrderBy(t => t.Namespace == null ? 0 : t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) ? 1 : 2).First();
                if (simple.Count > 1)
                    Debug.LogWarning("Resources: several types are named " + name + "; using " + found.FullName + " (write the full name to choose)");
            }
            // A miss is cached as null too. A type from an assembly loaded afterwards is then not
            // found under the same name and base type.
            lock (s_Types) s_Types[(name, baseType)] = found;
            return found;
        }

        static IEnumerable<Assembly> AllAssemblies()
        {
            HashSet<string> seen = new HashSet<string>();
            List<Assembly> result = new List<Assembly>();
            Queue<Assembly> queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null) queue.Enqueue(entry);
            while (queue.Count > 0)
            {
                Assembly asm = queue.Dequeue();
                if (asm.IsDynamic || !seen.Add(asm.FullName)) continue;
                string simpleName = asm.GetName().Name ?? "";
                // Framework and test-runner assemblies are skipped. The references of every other
                // assembly are loaded and searched breadth-first.
                if (simpleName.StartsWith("System", StringComparison.Ordinal) || simpleName.StartsWith("Microsoft", StringComparison.Ordinal)
                    || simpleName == "mscorlib" || simpleName == "netstandard" || simpleName.StartsWith("xunit", StringComparison.Ordinal))
                    continue;
                result.Add(asm);
                foreach (AssemblyName reference in asm.GetReferencedAssemblies())
                {
                    if (seen.Contains(reference.FullName)) continue;
                    string n = reference.Name ?? "";
                    if (n.StartsWith("System", StringComparison.Ordinal) || n.StartsWith("Microsoft", StringComparison.Ordinal) || n == "mscorlib" || n == "netstandard") continue;
                    try { queue.Enqueue(Assembly.Load(reference)); }
                    catch (Exception e) when (e is FileNotFoundException || e is FileLoadException || e is BadImageFormatException) { }
                }
            }
            return result;
        }
    }

    /// <summary>Unity's asset bundles cannot be read here. The only bundles this stand-in reads are its own: text
    /// that starts with the line "SCRIBE-ASSETBUNDLE" followed by one "TypeName&lt;tab&gt;assetName" line per asset; each
    /// asset loads as a placeholder of its type. A GameObject line may end in a third field, the model as a prefab node
    /// in the .prefab.json form (its components and fields, its children), going on over the lines that follow it
    /// and start with a space: it loads as a prefab asset, as a bundle's model does. Any other data gives null.</summary>
    public class AssetBundle : Object
    {
        const string Magic = "SCRIBE-ASSETBUNDLE";

        readonly List<(Type type, string name)> m_Entries = new List<(Type, string)>();
        readonly Dictionary<string, string> m_Prefabs = new Dictionary<string, string>();
        readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        bool m_Unloaded;

        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            return LoadFromMemory(File.ReadAllBytes(path));
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length < Magic.Length) return null;
            string text = Encoding.UTF8.GetString(binary);
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines[0].Trim() != Magic) return null;
            AssetBundle bundle = new AssetBundle();
            for (int i = 1; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split('\t');
                // A line is skipped if it has fewer than two or more than three tab-separated
                // fields, a blank name, or a type that is not found.
                if (parts.Length < 2 || parts.Length > 3 || parts[1].Trim().Length == 0) continue;
                Type type = Resources.FindType(parts[0].Trim(), typeof(Object));
                if (type != null) bundle.m_Entries.Add((type, parts[1].Trim()));
                if (type != null && parts.Length == 3)
                {
                    StringBuilder prefab = new StringBuilder(parts[2]);
                    while (i + 1 < lines.Length && lines[i + 1].StartsWith(" ", StringComparison.Ordinal))
                        prefab.Append('\n').Append(lines[++i]);
                    bundle.m_Prefabs[parts[1].Trim()] = prefab.ToString();
                }
            }
            return bundle;
        }

        public Object mainAsset { get { return m_Entries.Count > 0 ? Get(m_Entries[0]) : null; } }

        public string[] GetAllAssetNames() { return m_Entries.Select(e => e.name.ToLowerInvariant()).ToArray(); }

        public bool Contains(string name) { return FindEntry(name, typeof(Object)) >= 0; }

        public Object LoadAsset(string name) { return LoadAsset(name, typeof(Object)); }

        public T LoadAsset<T>(string name) where T : Object { return (T)LoadAsset(name, typeof(T)); }

        public Object LoadAsset(string name, Type type)
        {
            int i = FindEntry(name, type);
            return i >= 0 ? Get(m_Entries[i]) : null;
        }

        public Object[] LoadAllAssets() { return LoadAllAssets(typeof(Object)); }

        public T[] LoadAllAssets<T>() where T : Object { return LoadAllAssets(typeof(T)).Cast<T>().ToArray(); }

        public Object[] LoadAllAssets(Type type)
        {
            return m_Entries.Where(e => type.IsAssignableFrom(e.type)).Select(Get).Where(o => o != null).ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object o in m_Loaded.Values) Object.DestroyImmediate(o);
            m_Loaded.Clear();
            m_Unloaded = true;
        }

        int FindEntry(string name, Type type)
        {
            if (m_Unloaded || name == null) return -1;
            for (int i = 0; i < m_Entries.Count; i++)
            {
                (Type t, string n) = m_Entries[i];
                if (!type.IsAssignableFrom(t)) continue;
                // An entry matches its stored name, that name without extension, or its file name,
                // all ignoring case. For example, "Textures/logo.png" answers to
                // "textures/LOGO.PNG", "logo" and "logo.png".
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileNameWithoutExtension(n), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(n), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        Object Get((Type type, string name) entry)
        {
            if (m_Unloaded) return null;
            Object o;
            // Loaded objects are kept by name only, ignoring case. Later calls return the same
            // object until it is destroyed or the bundle is unloaded.
            if (m_Loaded.TryGetValue(entry.name, out o) && o != null) return o;
            string prefab;
            if (entry.type == typeof(GameObject) && m_Prefabs.TryGetValue(entry.name, out prefab))
                o = Resources.ReadPrefab(prefab, entry.name, Path.GetFileNameWithoutExtension(entry.name));
            else
                o = Resources.MakePlaceholder(entry.type, Path.GetFileNameWithoutExtension(entry.name));
            if (o != null) m_Loaded[entry.name] = o;
            return o;
        }
    }
}
