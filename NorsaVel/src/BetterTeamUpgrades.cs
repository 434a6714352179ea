/*
 * Mirrors a player's upgrade purchase to every other teammate, acting only when HostGate reports
 * host or solo. When StatsManager starts, the private dictionaryOfDictionaries is read by
 * reflection. Each key starting with "playerUpgrade" is sorted as vanilla if a StatsManager field
 * has the same name, or as modded if none does. A postfix on PunManager.UpgradePlayer then calls
 * UpgradePlayer again for each other player, with the same key and amount. Nothing is shared until
 * StatsManager.Start has filled the key sets. A static flag stops those repeated calls from being
 * shared again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;

namespace NorsaVel.Features
{
    /// <summary>
    /// All-or-nothing team upgrades. When a player buys an upgrade, every other
    /// connected teammate receives the same upgrade. No partial chance, no randomness.
    /// </summary>
    internal static class BetterTeamUpgrades
    {
        /// <summary>
        /// Master switch; when false, the UpgradePlayer postfix returns before doing anything.
        /// </summary>
        public static ConfigEntry<bool> EnableSharedUpgrades;
        /// <summary>
        /// Only gates keys in ModdedKeys; vanilla keys are shared regardless of this value.
        /// </summary>
        public static ConfigEntry<bool> EnableCustomUpgradeSyncing;

        private static ConfigFile _cfg;
        public static void Bind(ConfigFile cfg)
        {
            _cfg = cfg;
            EnableSharedUpgrades = cfg.Bind("Team Upgrades - Shared", "EnableSharedUpgrades", true,
                "Share every supported upgrade a player buys with the rest of the team. " +
                "All-or-nothing: when on, purchases are always mirrored to the whole team (no partial chance).");
            EnableCustomUpgradeSyncing = cfg.Bind("Team Upgrades - Shared", "EnableCustomUpgradeSyncing", true,
                "Also sync modded (non-vanilla) playerUpgrade stats (may conflict with some mods).");
        }

        internal static ConfigFile Cfg => _cfg;

        /// <summary>
        /// Returns an empty sequence in three cases: a null instance, a field that cannot be found
        /// (this case is also logged), or a field holding null. Otherwise it returns the field's
        /// own object cast to the pair sequence, not a copy.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Dictionary<string, int>>> GetDictionaryOfDictionaries(
            StatsManager instance)
        {
            if (instance == null) return Enumerable.Empty<KeyValuePair<string, Dictionary<string, int>>>();
            // AccessTools.Field also finds non-public fields, which is why a private game field
            // can be read here.
            var field = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
            if (field == null)
            {
                Plugin.Log.LogError("[TeamUpgrades] StatsManager.dictionaryOfDictionaries field not found via reflection!");
                return Enumerable.Empty<KeyValuePair<string, Dictionary<string, int>>>();
            }
            var raw = field.GetValue(instance);
            if (raw == null) return Enumerable.Empty<KeyValuePair<string, Dictionary<string, int>>>();
            return (IEnumerable<KeyValuePair<string, Dictionary<string, int>>>)raw;
        }

        /// <summary>
        /// Both sets are cleared and refilled on every StatsManager.Start, and the share postfix
        /// reads them.
        /// </summary>
        public static readonly HashSet<string> VanillaKeys = new HashSet<string>();
        public static readonly HashSet<string> ModdedKeys = new HashSet<string>();
    }
}

namespace NorsaVel.Features
{
    [HarmonyPatch(typeof(StatsManager), "Start")]
    internal static class BTU_StatsManagerInit
    {
        [HarmonyPostfix]
        private static void Postfix(StatsManager __instance)
        {
            // Clearing first stops keys found by an earlier StatsManager instance from lingering.
            BetterTeamUpgrades.VanillaKeys.Clear();
            BetterTeamUpgrades.ModdedKeys.Clear();

            // Every public and non-public instance field name becomes a lookup set. For example, a
            // key "playerUpgradeX" counts as vanilla only if StatsManager declares a field named
            // exactly "playerUpgradeX".
            var vanillaFields = typeof(StatsManager).GetFields(
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public)
                .Select(f => f.Name).ToHashSet();

            foreach (var kvp in BetterTeamUpgrades.GetDictionaryOfDictionaries(__instance))
            {
                string key = kvp.Key;
                // Keys without the "playerUpgrade" prefix are never shared.
                if (!key.StartsWith("playerUpgrade")) continue;
                if (vanillaFields.Contains(key))
                    BetterTeamUpgrades.VanillaKeys.Add(key);
                else
                    BetterTeamUpgrades.ModdedKeys.Add(key);
            }

            Plugin.Log.LogInfo(
                $"[TeamUpgrades] Auto-discovered {BetterTeamUpgrades.VanillaKeys.Count} vanilla and " +
                $"{BetterTeamUpgrades.ModdedKeys.Count} modded upgrade keys.");
        }
    }
}

namespace NorsaVel.Features
{
    /// <summary>
    /// Runs after each UpgradePlayer call, including the calls this postfix makes itself.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), "UpgradePlayer")]
    internal static class BTU_ShareUpgrade
    {
        // Set while the share runs, so the teammates' upgrades are never shared again.
        private static bool _sharing;

        [HarmonyPostfix]
        private static void Postfix(PunManager __instance, string _steamID, string _upgradeKey, int _amount)
        {
            // Clients return here, so only the host or a solo game repeats upgrades.
            if (_sharing || !HostGate.IsHostOrSolo()) return;
            if (!BetterTeamUpgrades.EnableSharedUpgrades.Value) return;
            // Only upgrade keys sorted at StatsManager.Start are supported; modded ones need their own switch.
            bool vanilla = BetterTeamUpgrades.VanillaKeys.Contains(_upgradeKey);
            // A vanilla key always passes. A modded key passes only while
            // EnableCustomUpgradeSyncing is on. A key in neither set is never shared.
            if (!vanilla && !(BetterTeamUpgrades.ModdedKeys.Contains(_upgradeKey)
                && BetterTeamUpgrades.EnableCustomUpgradeSyncing.Value)) return;
            if (GameDirector.instance == null) return;

            // The flag is set before the loop because each UpgradePlayer call below re-enters this
            // postfix; finally clears it even if a call throws.
            _sharing = true;
            try
            {
                // ToList takes a snapshot, so a change to PlayerList during the calls cannot break
                // the enumeration.
                foreach (PlayerAvatar player in GameDirector.instance.PlayerList.ToList())
                {
                    string steamID = SemiFunc.PlayerGetSteamID(player);
                    // The buyer and any player without a Steam ID are skipped, so the buyer is not
                    // upgraded twice.
                    if (string.IsNullOrEmpty(steamID) || steamID == _steamID) continue;
                    __instance.UpgradePlayer(steamID, _upgradeKey, _amount);
                }
            }
            finally { _sharing = false; }
        }
    }
}
