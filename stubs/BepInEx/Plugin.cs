// Stand-in for BepInEx's plugin base, attributes, PluginInfo and Paths (not BepInEx's code): written from NorsaVel's calls.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that System.Version cannot parse throws here; BepInEx's attribute
            // does not throw on such a string.
            this.Version = System.Version.Parse(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        [System.Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// There is no overload taking a minimum dependency version, which BepInEx's attribute has.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var type = GetType();
            var meta = type.GetCustomAttribute<BepInPlugin>() ?? throw new System.InvalidOperationException(type + " has no [BepInPlugin]");
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info
                : new PluginInfo { Metadata = meta, Dependencies = type.GetCustomAttributes<BepInDependency>() };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        static Paths() => SetRoot(Directory.GetCurrentDirectory());

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>
        /// A stub-only control; in BepInEx the runtime sets these paths itself at startup.
        /// </summary>
        public static void SetRoot(string gameFolder)
        {
            GameRootPath = Path.GetFullPath(gameFolder);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
