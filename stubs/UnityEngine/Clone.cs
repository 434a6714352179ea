// Stand-in for UnityEngine's Object.Instantiate (deep copy of a hierarchy, references remapped) (not Unity's code): written from NorsaVel's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Copies a GameObject hierarchy in two passes. Build creates matching objects and maps each
    /// original to its copy. CopyFields then writes serialized fields, turning references into the
    /// copied tree into references to the copies.
    /// </summary>
    internal static class Cloner
    {
        static readonly HashSet<Type> bookkeeping = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject), typeof(ScriptableObject) };

        internal static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src is null)
            {
                var copy = original is Material mat ? new Material(mat) : (Object)Activator.CreateInstance(original.GetType(), true);
                if (copy is not Material) CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            bool asset = parent is not null && parent.gameObject.isAsset;
            EngineLoop.buildingAsset = true;
            GameObject root;
            try { root = Build(src, map); } finally { EngineLoop.buildingAsset = false; }
            foreach (var pair in map)
            {
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
                if (pair.Key is Behaviour b) ((Behaviour)pair.Value)._enabled = b._enabled;
            }
            root.name = src.name + "(Clone)";
            Transform rt = root.transform;
            rt.localPosition = src.transform.localPosition; rt.localRotation = src.transform.localRotation; rt.localScale = src.transform.localScale;
            if (worldStays) { rt.localPosition = src.transform.position; rt.localRotation = src.transform.rotation; }
            if (parent is not null)
            {
                bool active = root.activeSelf;
                root.SetActiveSilently(false);
                rt.SetParent(parent, worldStays);
                root.SetActiveSilently(active);
            }
            if (pos.HasValue) rt.position = pos.Value;
            if (rot.HasValue) rt.rotation = rot.Value;
            if (!asset) { EngineLoop.SetAsset(root, false); EngineLoop.Activate(root); }
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            g.SetActiveSilently(src.activeSelf);
            map[src] = g;
            map[src.transform] = g.transform;
            Transform t = g.transform, st = src.transform;
            if (st is RectTransform) t = t.ReplaceWith((Transform)Activator.CreateInstance(st.GetType(), true));
            map[st] = t;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            foreach (var c in src.components.Skip(1).Where(c => c.Alive))
                map[c] = g.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in st.children)
            {
                var cg = Build(child.gameObject, map);
                cg.transform._parent = t;
                t.children.Add(cg.transform);
            }
            return g;
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                if (bookkeeping.Contains(type)) continue;
                bool engine = type.Assembly == typeof(Object).Assembly;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !engine) continue;
                    bool serialized = (engine && !f.IsDefined(typeof(NonSerializedAttribute), false)) || (f.IsPublic && !f.IsDefined(typeof(NonSerializedAttribute), false)) || f.IsDefined(typeof(SerializeField), true);
                    if (!serialized || !Copyable(f.FieldType, engine)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static bool Copyable(Type t, bool engine)
        {
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (engine || t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Copyable(t.GetElementType(), false);
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Copyable(t.GetGenericArguments()[0], false);
            return t.IsDefined(typeof(SerializableAttribute), false) || t == typeof(AnimationCurve) || t == typeof(GUIStyle);
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(Remap(e, map));
                    return nl;
                // A [Serializable] class instance is passed on as the same reference, so original
                // and clone share it, whereas Unity's Instantiate gives the clone its own copy.
                default: return v;
            }
        }
    }
}
