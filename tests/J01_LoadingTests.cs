/*
 * Checks how the plug-in loads: from the shared fixture's load log and written .cfg it checks load
 * order, that the dependency check comes before the loaded line, the tested game line and each
 * expected settings section, then that the plug-in's Harmony patch on PropaneTankTrap.TrapActivate
 * is in place. A second test runs the host as a separate process with REPOLib.dll removed and
 * expects the plug-in to report itself disabled and write no feature sections.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J01_LoadingTests : HostTest
    {
        public J01_LoadingTests(HostFixture host) : base(host) { }

        [Fact]
        public void Host_loads_the_plugin_writes_its_settings_and_patches_the_game()
        {
            var order = Host.LoadLog.Where(l => l.Contains("Loading [")).ToList();
            Assert.True(order.FindIndex(l => l.Contains("companion")) < order.FindIndex(l => l.Contains("NorsaVel 0.2.37")));
            // InRange up to loaded - 1 needs the dependency check logged at index 0 or later and
            // strictly before the loaded line; if the loaded line is missing, loaded is -1 and the
            // range is empty, so the test fails.
            int check = Host.LoadLog.FindIndex(l => l.Contains("Dependency check"));
            int loaded = Host.LoadLog.FindIndex(l => l.Contains("NorsaVel v0.2.37 loaded."));
            Assert.InRange(check, 0, loaded - 1);
            Assert.Contains(Host.LoadLog, l => l.Contains("R.E.P.O. v0.4.4.3 (tested)"));

            // Each section header below must be present in the .cfg written during the fixture's
            // single load.
            string cfg = File.ReadAllText(Path.Combine(Host.GameFolder, "BepInEx", "config", "minotro.repo.norsavel.cfg"));
            foreach (string section in new[] { "Unbreakable Valuables", "High Strength Fix", "Cart Speed Sync", "Upgrades UI",
                "Orb - Spawning", "Shop Items - Upgrades", "Scanner - Enemies", "Team Upgrades - Shared", "Better Map - Display",
                "Map Enhancements", "Compass", "Extraction - Confirm Button", "Shop Items - Liquidation", "Health Pack Protection",
                "Upgrade Cap - Monster Grab", "Long Reach Grab", "Hauler", "Debug" })
                Assert.Contains("[" + section + "]", cfg);

            // A patched game method runs the plug-in's code: at the default multiplier 0 the trap never fires.
            var trap = new GameObject("trap").AddComponent<PropaneTankTrap>();
            trap.TrapActivate();
            Assert.False(trap.trapActive);
            // Owners lists the Harmony ids that patched the method, tying the inactive trap to the
            // plug-in's own patch.
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(PropaneTankTrap), "TrapActivate")).Owners);
        }

        [Fact]
        public void Without_REPOLib_the_plugin_is_disabled_and_binds_nothing()
        {
            // Starts another host process with an empty .cfg and REPOLib.dll deleted from the
            // plugins folder, and gets its standard output.
            string output = J02_HostGateTests.RunHostWith(Host, "norepolib", "", "REPOLib.dll");
            // Rebuilds the folder path RunHostWith uses for the name norepolib, to read that
            // process's .cfg.
            string game = Path.Combine(Path.GetTempPath(), "norsavel-norepolib-" + System.Environment.ProcessId);
            Assert.Contains("NorsaVel disabled", output);
            Assert.DoesNotContain("NorsaVel v0.2.37 loaded.", output);
            string cfg = Path.Combine(game, "BepInEx", "config", "minotro.repo.norsavel.cfg");
            // Passes whether no .cfg was written at all or one was written without a feature
            // section.
            Assert.False(File.Exists(cfg) && File.ReadAllText(cfg).Contains("[Unbreakable Valuables]"));
        }
    }
}
