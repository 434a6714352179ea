// Stand-in for UnityEngine's AssetBundle, reading a plain JSON placeholder instead of Unity's bundle format (not Unity's code): written from NorsaVel's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Reads a JSON file whose assets array describes GameObject trees, in place of Unity's bundle
    /// format. LoadAsset builds the prefab of a matching entry on first request and caches it. It
    /// fills component fields only after the whole tree exists, so '#path' references can reach any
    /// node.
    /// </summary>
    public class AssetBundle : Object
    {
        JsonElement[] defs;
        readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var b = new AssetBundle { name = Path.GetFileName(path) };
                b.defs = doc.RootElement.GetProperty("assets").EnumerateArray().Select(e => e.Clone()).ToArray();
                return b;
            }
            catch (Exception e)
            {
                Debug.LogError($"Unable to open archive file: {path} ({e.Message})");
                return null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (destroyed || name == null) return null;
            if (!loaded.TryGetValue(name, out var go))
            {
                var def = defs.FirstOrDefault(d => string.Equals(d.GetProperty("name").GetString(), name, StringComparison.OrdinalIgnoreCase));
                if (def.ValueKind != JsonValueKind.Object) return null;
                loaded[name] = go = BuildPrefab(def);
            }
            return go as T ?? (typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent(typeof(T)) as T : null);
        }

        static GameObject BuildPrefab(JsonElement def)
        {
            var fills = new List<(Component, JsonElement)>();
            GameObject root;
            EngineLoop.buildingAsset = true;
            try { root = Node(def, null, fills); } finally { EngineLoop.buildingAsset = false; }
            foreach (var (c, fields) in fills)
                foreach (var p in fields.EnumerateObject()) Assign(c, p.Name, p.Value, root);
            return root;
        }

        static GameObject Node(JsonElement e, Transform parent, List<(Component, JsonElement)> fills)
        {
            var g = new GameObject(e.GetProperty("name").GetString());
            if (parent is not null) g.transform.SetParent(parent, false);
            if (e.TryGetProperty("active", out var a)) g.SetActiveSilently(a.GetBoolean());
            if (e.TryGetProperty("layer", out var l)) g.layer = l.ValueKind == JsonValueKind.String ? LayerMask.NameToLayer(l.GetString()) : l.GetInt32();
            if (e.TryGetProperty("tag", out var tg)) g.tag = tg.GetString();
            if (e.TryGetProperty("localPosition", out var p)) g.transform.localPosition = (Vector3)Convert(p, typeof(Vector3), null);
            if (e.TryGetProperty("localEulerAngles", out var r)) g.transform.localEulerAngles = (Vector3)Convert(r, typeof(Vector3), null);
            if (e.TryGetProperty("localScale", out var s)) g.transform.localScale = (Vector3)Convert(s, typeof(Vector3), null);
            if (e.TryGetProperty("components", out var comps))
                foreach (var c in comps.EnumerateArray())
                {
                    string tn = c.GetProperty("type").GetString();
                    Type t = AppDomain.CurrentDomain.GetAssemblies().Select(asm => asm.GetType(tn)).FirstOrDefault(x => x != null);
                    if (t == null || !typeof(Component).IsAssignableFrom(t)) { Debug.LogWarning($"The referenced script ({tn}) on this Behaviour is missing!"); continue; }
                    var comp = g.AddComponent(t);
                    if (c.TryGetProperty("fields", out var f)) fills.Add((comp, f));
                }
            if (e.TryGetProperty("children", out var kids))
                foreach (var k in kids.EnumerateArray()) Node(k, g.transform, fills);
            return g;
        }

        static void Assign(Component c, string member, JsonElement v, GameObject root)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var f = t.GetField(member, bf);
                // Fills any field or writable property, private and non-serialized ones included,
                // which Unity's serializer would not set.
                if (f != null) { f.SetValue(c, Convert(v, f.FieldType, root)); return; }
                var p = t.GetProperty(member, bf);
                if (p != null && p.CanWrite) { p.SetValue(c, Convert(v, p.PropertyType, root)); return; }
            }
            Debug.LogWarning($"{c.GetType().FullName} has no field '{member}'.");
        }

        static object Convert(JsonElement v, Type t, GameObject root)
        {
            if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            float[] n = v.ValueKind == JsonValueKind.Array && v.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Number) ? v.EnumerateArray().Select(x => x.GetSingle()).ToArray() : null;
            float N(int i, float d = 0f) => n != null && i < n.Length ? n[i] : d;
            if (t == typeof(Vector3)) return new Vector3(N(0), N(1), N(2));
            if (t == typeof(Vector2)) return new Vector2(N(0), N(1));
            if (t == typeof(Quaternion)) return Quaternion.Euler(N(0), N(1), N(2));
            if (t == typeof(Color))
            {
                if (v.ValueKind == JsonValueKind.String && ColorUtility.TryParseHtmlString(v.GetString(), out var hc)) return hc;
                return new Color(N(0), N(1), N(2), N(3, 1f));
            }
            if (t.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString()) : Enum.ToObject(t, v.GetInt32());
            if (t == typeof(string)) return v.GetString();
            if (t == typeof(bool)) return v.GetBoolean();
            if (t.IsPrimitive) return System.Convert.ChangeType(v.GetDouble(), t);
            if (t == typeof(Material))
            {
                var m = new Material(Shader.Find(v.TryGetProperty("shader", out var sh) ? sh.GetString() : "Standard"));
                if (v.TryGetProperty("name", out var mn)) m.name = mn.GetString();
                if (v.TryGetProperty("colors", out var cols)) foreach (var p in cols.EnumerateObject()) m.SetColor(p.Name, (Color)Convert(p.Value, typeof(Color), root));
                if (v.TryGetProperty("keywords", out var kw)) foreach (var k in kw.EnumerateArray()) m.EnableKeyword(k.GetString());
                return m;
            }
            if (t == typeof(AnimationCurve)) return new AnimationCurve(v.EnumerateArray().Select(k => new Keyframe(k[0].GetSingle(), k[1].GetSingle())).ToArray());
            if (typeof(Object).IsAssignableFrom(t) && v.ValueKind == JsonValueKind.String)
            {
                string path = v.GetString();
                // Only '#path' strings resolve, relative to the prefab root ('#' alone is the
                // root); a reference to any asset outside the prefab comes back null.
                if (!path.StartsWith("#")) return null;
                path = path.Substring(1);
                Transform tr = path.Length == 0 ? root.transform : root.transform.Find(path);
                if (tr is null) { Debug.LogWarning($"Prefab reference '{v.GetString()}' not found."); return null; }
                if (t == typeof(GameObject) || t == typeof(Object)) return tr.gameObject;
                return tr.gameObject.GetComponent(t);
            }
            if (t.IsArray)
            {
                var items = v.EnumerateArray().ToArray();
                var arr = Array.CreateInstance(t.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(Convert(items[i], t.GetElementType(), root), i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in v.EnumerateArray()) list.Add(Convert(x, t.GetGenericArguments()[0], root));
                return list;
            }
            return JsonSerializer.Deserialize(v.GetRawText(), t);
        }
    }
}
