/*
 * Adjusts enemy orb drops on the host and registers each dropped orb for protection. Bind
 * registers the settings, mostly through HostGate.BindHostOnly. An EnemyHealth.Awake postfix sets
 * the per-enemy drop cap. A prefix and postfix pair on EnemyParent.Despawn flips spawnValuable
 * around the game's own despawn, either to suppress a drop by per-difficulty chance or to let a
 * capped number of gnome drops through; __state tells the postfix which case applied. An
 * EnemyValuable.Start postfix tracks each orb and hands it to HealthPackProtection, and a
 * ChangeLevel postfix resets the gnome counter and the tracked list. In this file the timer and
 * cancel-check entries are only bound, not read.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace NorsaVel.Features
{
    // Enemy drops ("orbs" / valuables) tweaks:
    //  - Spawning: more/less orbs per enemy death, and a flat drop probability per difficulty.
    //  - Cancel checks: settings for when a dropped orb's indestructibility ends.
    internal static class EnemyValuableTweaks
    {
        // --- Cancel checks -----------------------------------------------------------
        public static ConfigEntry<bool> EnableTimer;
        /// <summary>
        /// The range limits it to 1–60 seconds.
        /// </summary>
        public static ConfigEntry<float> TimerLength;
        public static ConfigEntry<float> AdditionalChecksDelay;
        public static ConfigEntry<bool> EnableVelocityCheck;
        public static ConfigEntry<float> VelocityThreshold;
        public static ConfigEntry<float> VelocityRestTime;
        public static ConfigEntry<bool> EnablePlayerHold;
        public static ConfigEntry<float> PlayerHoldTime;
        public static ConfigEntry<bool> EnableSafeAreaCheck;
        public static ConfigEntry<float> SafeAreaTime;

        // --- Spawning ----------------------------------------------------------------
        public static ConfigEntry<int> MaxSpawnAmount;
        /// <summary>
        /// The three probabilities are chosen by enemy difficulty in the Despawn prefix; a value of
        /// 1 leaves that difficulty untouched.
        /// </summary>
        public static ConfigEntry<float> SmallSpawnProbability;
        public static ConfigEntry<float> MediumSpawnProbability;
        public static ConfigEntry<float> LargeSpawnProbability;

        // --- Gnome-specific ----------------------------------------------------------
        // Gnomes have spawnValuable = false, so they drop nothing. A capped number of gnome
        // kills each level is let through the valuable-spawn gate by turning the flag on just
        // before vanilla's drop runs.
        public static ConfigEntry<int> GnomeOrbLimitPerLevel;

        /// <summary>
        /// Read only in the EnemyValuable.Start postfix: when true, new orbs are neither tracked
        /// nor protected, while the spawning patches ignore it.
        /// </summary>
        public static ConfigEntry<bool> HostOnlyMode;
        /// <summary>
        /// Bound with plain cfg.Bind rather than HostGate.BindHostOnly.
        /// </summary>
        public static ConfigEntry<bool> EnableDebug;

        /// <summary>
        /// Counts gnome orbs that actually spawned this level across all gnomes; the Despawn
        /// postfix increments it and the ChangeLevel postfix zeroes it.
        /// </summary>
        public static int GnomeOrbsThisLevel;

        /// <summary>
        /// Must run before any patch here, since the patches read .Value without null checks,
        /// except GnomeOrbLimitPerLevel and EnableDebug.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            EnableTimer = HostGate.BindHostOnly(cfg, "Orb - Timer", "EnableTimer", false,
                "Auto-disable indestructibility after TimerLength seconds. OFF by default: protection lasts UNTIL SOMEONE PICKS THE ORB/PACK UP (see EnablePlayerHold), not on a timer.");
            TimerLength = HostGate.BindHostOnly(cfg, "Orb - Timer", "TimerLength", 30f,
                "If EnableTimer is ON, seconds the orb AND protected health packs stay indestructible (vanilla orb is 5). Ignored when EnableTimer is OFF.",
                new AcceptableValueRange<float>(1f, 60f));

            AdditionalChecksDelay = HostGate.BindHostOnly(cfg, "Orb - Cancel Checks", "AdditionalChecksDelay", 0f,
                "Seconds before the cancel checks below activate. 0 so a pickup releases protection immediately, even right after the orb/pack spawns.",
                new AcceptableValueRange<float>(0f, 60f));
            EnableVelocityCheck = HostGate.BindHostOnly(cfg, "Orb - Cancel Checks", "EnableVelocityCheck", false,
                "Disable indestructibility once the orb/pack comes to rest. OFF by default: we release on PICKUP, not on settling, so an orb sitting in a pit stays protected until someone grabs it.");
            VelocityThreshold = HostGate.BindHostOnly(cfg, "Orb - Cancel Checks", "VelocityThreshold", 0.5f,
                "Velocity threshold for the stop check.",
                new AcceptableValueRange<float>(0f, 2f));
            VelocityRestTime = HostGate.BindHostOnly(cfg, "Orb - Cancel Checks", "VelocityRestTime", 1f,
                "How long the orb/pack must stay below the velocity threshold before it counts as 'settled' (prevents a brief bounce apex in a pit from cancelling protection).",
                new AcceptableValueRange<float>(0f, 5f));
            EnablePlayerHold = HostGate.BindHostOnly(cfg, "Orb - Cancel Checks", "EnablePlayerHold", true,
                "Disable indestructibility once a player picks up / holds the orb/pack. This is the main 'until picked up' release.");
            PlayerHoldTime = HostGate.BindHostOnly(cfg, "Orb - Cancel Checks", "PlayerHoldTime", 0f,
                "Seconds a player must hold before it becomes destructible (0 = release the instant it's picked up).",
                new AcceptableValueRange<float>(0f, 3f));
            EnableSafeAreaCheck = HostGate.BindHostOnly(cfg, "Orb - Cancel Checks", "EnableSafeAreaCheck", true,
                "Disable indestructibility once the orb is in a safe area (cart / extraction).");
            SafeAreaTime = HostGate.BindHostOnly(cfg, "Orb - Cancel Checks", "SafeAreaTime", 1f,
                "Seconds in a safe area before it becomes destructible.",
                new AcceptableValueRange<float>(0f, 3f));

            MaxSpawnAmount = HostGate.BindHostOnly(cfg, "Orb - Spawning", "MaxSpawnAmount", 3,
                "Max orbs that can spawn per enemy (vanilla 3; 0 = no limit). Applies on level reload.",
                new AcceptableValueRange<int>(0, 100));
            SmallSpawnProbability = HostGate.BindHostOnly(cfg, "Orb - Spawning", "SmallSpawnProbability", 1f,
                "Drop chance for orbs from Difficulty 1 monsters.",
                new AcceptableValueRange<float>(0f, 1f));
            MediumSpawnProbability = HostGate.BindHostOnly(cfg, "Orb - Spawning", "MediumSpawnProbability", 1f,
                "Drop chance for orbs from Difficulty 2 monsters.",
                new AcceptableValueRange<float>(0f, 1f));
            LargeSpawnProbability = HostGate.BindHostOnly(cfg, "Orb - Spawning", "LargeSpawnProbability", 1f,
                "Drop chance for orbs from Difficulty 3 monsters.",
                new AcceptableValueRange<float>(0f, 1f));

            GnomeOrbLimitPerLevel = HostGate.BindHostOnly(cfg, "Orb - Spawning", "GnomeOrbLimitPerLevel", 3,
                "Gnomes are hard-coded by the game to NEVER drop orbs (their prefab has spawnValuable=false). Set N>0 to let the FIRST N gnome kills each level drop a small orb like other enemies do (host-authoritative; a player must be nearby, same as vanilla). 0 = keep vanilla (no gnome orbs). Kept low because gnomes swarm — each orb is also a protected/indestructible orb.",
                new AcceptableValueRange<int>(0, 50));

            HostOnlyMode = HostGate.BindHostOnly(cfg, "Orb - Hosting", "HostOnlyMode", false,
                "Disable features that require clients to also have NorsaVel (keeps only Spawning).");

            EnableDebug = cfg.Bind("Debug", "EnableDebugLogging", true,
                "Verbose NorsaVel debug logging. Local to each machine. (Temporarily ON by default while testing the health-pack value fix — revert to false when done.)");
        }

        /// <summary>
        /// The null check lets this be called safely before Bind.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (EnableDebug != null && EnableDebug.Value)
                Plugin.Log.LogDebug("[Orb] " + msg);
        }
    }

    // Spawning: set spawnValuableMax in Awake (0 = no limit).
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    internal static class EVT_EnemyHealthPatch
    {
        /// <summary>
        /// Runs once per enemy as it wakes, so a changed MaxSpawnAmount only affects enemies
        /// created afterwards; 0 maps to int.MaxValue so the current-versus-max checks in the
        /// Despawn prefix always pass.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            __instance.spawnValuableMax = EnemyValuableTweaks.MaxSpawnAmount.Value == 0
                ? int.MaxValue
                : EnemyValuableTweaks.MaxSpawnAmount.Value;
        }
    }

    // Spawning (probability): roll the per-difficulty chance before vanilla's despawn and clear
    // spawnValuable to suppress the drop; Postfix restores the flag.
    // The GnomeOrbLimitPerLevel block uses the same prefix/postfix + state to allow a
    // per-level cap of gnome drops.
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    internal static class EVT_EnemyParentDespawnPatch
    {
        /// <summary>
        /// __state sentinels are negative; any other value is the gnome's spawnValuableCurrent
        /// captured in Prefix.
        /// </summary>
        private const int STATE_NONE = -1;
        private const int STATE_SUPPRESSED = -2;

        static void Prefix(EnemyParent __instance, out int __state)
        {
            __state = STATE_NONE;
            // Clients and enemies without health keep __state at STATE_NONE, so Postfix does
            // nothing for them.
            if (SemiFunc.IsNotMasterClient() || !__instance.Enemy.HasHealth) return;
            var h = __instance.Enemy.Health;
            if (h.healthCurrent > 0) return; // only on death

            // --- GnomeOrbLimitPerLevel ---
            // Turn the gate on for a capped number of gnome drops per level (global counter,
            // reset in RunManager.ChangeLevel). __state holds the spawn count so Postfix can
            // tell whether a drop actually happened.
            if (!h.spawnValuable && IsGnome(__instance))
            {
                int limit = EnemyValuableTweaks.GnomeOrbLimitPerLevel != null
                    ? EnemyValuableTweaks.GnomeOrbLimitPerLevel.Value : 0;
                // All three must hold: with a limit of 3 and GnomeOrbsThisLevel already at 3 the
                // gate stays shut, and a gnome already at its own cap is not opened.
                if (limit > 0 && EnemyValuableTweaks.GnomeOrbsThisLevel < limit && h.spawnValuableCurrent < h.spawnValuableMax)
                {
                    h.spawnValuable = true;
                    __state = h.spawnValuableCurrent; // lets POSTFIX tell a real spawn from no spawn
                }
                // Gnomes return here whether or not the gate opened, so they never reach the
                // probability roll.
                return;
            }

            if (!h.spawnValuable || !(h.spawnValuableCurrent < h.spawnValuableMax)) return;
            float p;
            // Difficulty 0 uses the small chance, 1 the medium chance, and any other value the
            // large chance.
            switch ((int)__instance.difficulty)
            {
                case 0: p = EnemyValuableTweaks.SmallSpawnProbability.Value; break;
                case 1: p = EnemyValuableTweaks.MediumSpawnProbability.Value; break;
                default: p = EnemyValuableTweaks.LargeSpawnProbability.Value; break;
            }
            if (p >= 1f) return;                         // 100% = vanilla: let the game's own roll run untouched
            // Example with p 0.25: Random.value 0.7 is at or above 0.25, so the drop is
            // suppressed; 0.1 lets vanilla proceed. At p 0 every drop is suppressed.
            if (p <= 0f || UnityEngine.Random.value >= p)
            {
                h.spawnValuable = false;                 // suppress before vanilla spawns the orb
                __state = STATE_SUPPRESSED;
            }
        }

        static void Postfix(EnemyParent __instance, int __state)
        {
            // STATE_NONE covers every case where Prefix changed nothing.
            if (SemiFunc.IsNotMasterClient() || __state == STATE_NONE) return;
            if (!__instance.Enemy.HasHealth) return;
            var h = __instance.Enemy.Health;
            // The flag is turned back on so later despawns of the same enemy roll again.
            if (__state == STATE_SUPPRESSED) { h.spawnValuable = true; return; }

            // Example: __state 0 and a count of 1 after vanilla means an orb spawned; if vanilla
            // spawned nothing, the count stays 0 and the level's limit is not used up.
            bool realGnomeSpawn = h.spawnValuableCurrent > __state; // __state = count at prefix
            // The gate is shut again either way, returning the gnome to its spawnValuable false
            // state.
            h.spawnValuable = false;
            if (realGnomeSpawn)
            {
                EnemyValuableTweaks.GnomeOrbsThisLevel++;
                EnemyValuableTweaks.Debug($"Gnome orb {EnemyValuableTweaks.GnomeOrbsThisLevel}/{EnemyValuableTweaks.GnomeOrbLimitPerLevel.Value} this level.");
            }
        }

        /// <summary>
        /// Searches children, inactive ones included, for an EnemyGnome component; any exception
        /// counts as not a gnome.
        /// </summary>
        private static bool IsGnome(EnemyParent parent)
        {
            try { return parent.GetComponentInChildren<EnemyGnome>(true) != null; }
            catch { return false; }
        }
    }

    // Protection: a dropped orb is held indestructible by the shared HealthPackProtector until the
    // "Orb - Timer" / "Orb - Cancel Checks" settings release it. HostOnlyMode leaves orbs to the game.
    [HarmonyPatch(typeof(EnemyValuable), "Start")]
    internal static class EVT_EnemyValuablePatch
    {
        /// <summary>
        /// Filled only on the host or in singleplayer with HostOnlyMode off; cleared when a level
        /// changes without failing and kept when it failed.
        /// </summary>
        internal static readonly List<EnemyValuable> Tracked = new List<EnemyValuable>();

        static void Postfix(EnemyValuable __instance)
        {
            if (EnemyValuableTweaks.HostOnlyMode.Value || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            Tracked.Add(__instance);
            // Protection itself, and when it is released, is handled by
            // HealthPackProtection.ProtectObject.
            HealthPackProtection.ProtectObject(__instance.gameObject);
        }

        internal static void ClearTracked() => Tracked.Clear();
    }

    // Resets the per-level gnome counter; clears tracked orbs unless the level failed.
    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class EVT_RunManagerPatch
    {
        /// <summary>
        /// Harmony injects the original method's argument by matching the parameter name
        /// _levelFailed, so renaming it breaks the injection.
        /// </summary>
        static void Postfix(bool _levelFailed)
        {
            // There is no host check, so every machine zeroes the counter on each level change,
            // failed or not.
            EnemyValuableTweaks.GnomeOrbsThisLevel = 0;
            if (!_levelFailed)
                EVT_EnemyValuablePatch.ClearTracked();
        }
    }
}
