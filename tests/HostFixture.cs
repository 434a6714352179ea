using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorsaVel.Tests
{
    // Starts the host once, through the same loader path as the start, so the plug-in patches once.
    public sealed class HostFixture
    {
        public string GameFolder { get; }
        public System.Collections.Generic.List<string> LoadLog { get; }

        public HostFixture()
        {
            GameFolder = Path.Combine(Path.GetTempPath(), "norsavel-tests-" + Environment.ProcessId);
            if (Directory.Exists(GameFolder)) Directory.Delete(GameFolder, true);
            GameHost.Layout(GameFolder);
            GameHost.Load(GameFolder);
            EngineLoop.Step();
            LoadLog = BepInEx.Logging.Logger.History.ToList();
        }

        // Lays out another game folder, then puts the tests' own game folder back as the root.
        public void Layout(string gameFolder)
        {
            GameHost.Layout(gameFolder);
            BepInEx.Paths.SetRoot(GameFolder);
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }

    // Each test class starts from an empty level, offline, with the settings it touches at their defaults.
    [Collection("host")]
    public abstract class HostTest : IDisposable
    {
        protected readonly HostFixture Host;
        private readonly System.Collections.Generic.List<ConfigEntryBase> _touched = new();

        protected HostTest(HostFixture host)
        {
            Host = host;
            EngineLoop.ResetWorld(keepDontDestroyOnLoad: true);
            PhotonStandIn.Reset();
            GameStandIn.StartEmptyLevel();
            BepInEx.Logging.Logger.History.Clear();
        }

        protected static ConfigFile Config => Chainloader.PluginInfos[NorsaVel.Plugin.Guid].Instance.Config;

        // Sets a plug-in setting through its ConfigEntry, as the menu or the .cfg would; restored after the test.
        protected void Set<T>(string section, string key, T value)
        {
            Assert.True(Config.TryGetEntry(section, key, out ConfigEntry<T> entry), $"{section}/{key} is not bound");
            _touched.Add(entry);
            entry.Value = value;
        }

        protected static bool Logged(string text) => BepInEx.Logging.Logger.History.Any(l => l.Contains(text));

        public void Dispose()
        {
            foreach (var e in _touched) e.BoxedValue = e.DefaultValue;
            PhotonStandIn.Reset();
            Time.timeScale = 1f;
        }
    }
}
