// Stand-in for BepInEx's chainloader (not BepInEx's code): written from NorsaVel's calls; LoadPlugins is a stand-in control.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void LoadPlugins(string pluginFolder)
        {
            var found = new Dictionary<string, (PluginInfo info, Type type)>();
            foreach (var path in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly asm;
                try
                {
                    string name = AssemblyName.GetAssemblyName(path).Name;
                    asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
                }
                catch (Exception e) { Log.LogWarning($"Skipping {path}: {e.Message}"); continue; }
                foreach (var type in TypesOf(asm))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    // The first plugin found for a GUID, in ordinal path order, wins and the rest
                    // are skipped; BepInEx instead keeps the highest version among duplicates.
                    if (found.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: a plugin with GUID {meta.GUID} is already loaded");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = meta, Dependencies = type.GetCustomAttributes<BepInDependency>().ToList() };
                    found[meta.GUID] = (info, type);
                }
            }

            bool dropped = true;
            while (dropped)
            {
                dropped = false;
                foreach (var (guid, p) in found.ToList())
                {
                    // Only the presence of hard dependencies is checked and no minimum version is
                    // compared, unlike BepInEx.
                    var missing = p.info.Dependencies
                        .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !found.ContainsKey(d.DependencyGUID) && !PluginInfos.ContainsKey(d.DependencyGUID))
                        .Select(d => d.DependencyGUID).ToList();
                    if (missing.Count == 0) continue;
                    Log.LogError($"Could not load [{p.info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    found.Remove(guid);
                    dropped = true;
                }
            }

            var order = new List<string>();
            var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!found.ContainsKey(guid) || !seen.Add(guid)) return;
                foreach (var d in found[guid].info.Dependencies) Visit(d.DependencyGUID);
                order.Add(guid);
            }
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal).ToList()) Visit(guid);

            foreach (var guid in order) PluginInfos[guid] = found[guid].info;
            foreach (var guid in order)
            {
                var (info, type) = found[guid];
                Log.LogInfo($"Loading [{info}]");
                try
                {
                    // Each plugin gets its own GameObject named by its GUID; BepInEx adds every
                    // plugin as a component of one shared manager object.
                    var go = new GameObject(guid);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e) { Log.LogError($"Error loading [{info}]: {(e as TargetInvocationException)?.InnerException ?? e}"); }
            }
            Log.LogMessage($"Chainloader startup complete: {order.Count} plugins loaded");
        }

        private static IEnumerable<Type> TypesOf(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
