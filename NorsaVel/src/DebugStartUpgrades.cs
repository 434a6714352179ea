/*
 * Raises the local player's upgrade counts for testing and can push the run forward to a chosen
 * level. Bind registers hidden config entries, which must exist before either patch runs, since
 * the fields stay null until then. A postfix on PlayerAvatar.Start checks AnyEnabled and a
 * per-level flag, then starts a coroutine on that avatar. The coroutine waits for the stats
 * singletons and a SteamID, calls Grant, then heals and refills energy for a short window. Grant
 * calls SetCount once per upgrade dictionary. A postfix on RunManager.ChangeLevel clears the flag
 * so the next avatar start grants again, and applies StartAtLevel.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;

namespace NorsaVel.Features
{
    // Debug tool: force-grants upgrades at level start so specific upgrades (e.g. Grab Range)
    // can be tested without farming. Set counts in the config (hidden from config UIs).
    //
    // Only this player's own SteamID entries are raised, and only when the current count
    // is lower than the configured one. Runs on host/singleplayer only.
    internal static class DebugStartUpgrades
    {
        /// <summary>
        /// Each upgrade entry holds a minimum count for the local player; SetCount skips any value
        /// of 0 or below, so the default of 0 leaves that upgrade alone.
        /// </summary>
        public static ConfigEntry<int> StartSprintSpeed;
        public static ConfigEntry<int> StartGrabStrength;
        public static ConfigEntry<int> StartGrabRange;
        public static ConfigEntry<int> StartHealth;
        public static ConfigEntry<int> StartStamina;        // Vitality upgrades (→ starting stamina), "energy"
        public static ConfigEntry<int> StartExtraJump;
        public static ConfigEntry<int> StartThrowStrength;
        public static ConfigEntry<int> StartCrouchRest;     // "stamina" upgrades (→ regen)
        public static ConfigEntry<int> StartTumbleLaunch;
        public static ConfigEntry<int> StartTumbleClimb;
        public static ConfigEntry<int> StartTumbleWings;
        public static ConfigEntry<int> StartMapPlayerCount;
        public static ConfigEntry<int> StartDeathHeadBattery;

        /// <summary>
        /// Read as a 1-based level: OnChangeLevel stores one less into levelsCompleted, so
        /// StartAtLevel 5 sets levelsCompleted to 4.
        /// </summary>
        public static ConfigEntry<int> StartAtLevel;

        /// <summary>
        /// Every entry goes into the "Debug" section with default def; Browsable false plus the
        /// extra tag string keep it out of config UIs that honour them, while the value is still
        /// read from the config file.
        /// </summary>
        private static ConfigEntry<int> BindHidden(ConfigFile cfg, string key, int def, string desc)
        {
            return cfg.Bind("Debug", key, def, new ConfigDescription(desc, null,
                new ConfigurationManagerAttributes { Browsable = false }, "HideFromREPOConfig"));
        }

        /// <summary>
        /// All defaults are 0, so nothing is granted or forced until the config file is edited.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            StartAtLevel = BindHidden(cfg, "StartAtLevel", 0,
                "DEBUG: force the run to at least this level (more/tougher enemies for testing). 0 = off.");
            StartSprintSpeed = BindHidden(cfg, "StartSprintSpeed", 0,
                "DEBUG: ensure at least this many sprint-speed upgrades each level. 0 = off.");
            StartGrabStrength = BindHidden(cfg, "StartGrabStrength", 0,
                "DEBUG: ensure at least this many grab-strength upgrades each level. 0 = off.");
            StartGrabRange = BindHidden(cfg, "StartGrabRange", 0,
                "DEBUG: ensure at least this many grab-range upgrades each level. 0 = off.");
            StartHealth = BindHidden(cfg, "StartHealth", 0,
                "DEBUG: ensure at least this many health upgrades each level. 0 = off.");
            StartStamina = BindHidden(cfg, "StartStamina", 0,
                "DEBUG: ensure at least this many stamina (energy) upgrades each level. 0 = off.");
            StartExtraJump = BindHidden(cfg, "StartExtraJump", 0,
                "DEBUG: ensure at least this many extra-jump upgrades each level. 0 = off.");
            StartThrowStrength = BindHidden(cfg, "StartThrowStrength", 0,
                "DEBUG: ensure at least this many throw-strength upgrades each level. 0 = off.");
            StartCrouchRest = BindHidden(cfg, "StartCrouchRest", 0,
                "DEBUG: ensure at least this many crouch-rest (stamina recovery) upgrades each level. 0 = off.");
            StartTumbleLaunch = BindHidden(cfg, "StartTumbleLaunch", 0,
                "DEBUG: ensure at least this many tumble-launch upgrades each level. 0 = off.");
            StartTumbleClimb = BindHidden(cfg, "StartTumbleClimb", 0,
                "DEBUG: ensure at least this many tumble-climb upgrades each level. 0 = off.");
            StartTumbleWings = BindHidden(cfg, "StartTumbleWings", 0,
                "DEBUG: ensure at least this many tumble-wings upgrades each level. 0 = off.");
            StartMapPlayerCount = BindHidden(cfg, "StartMapPlayerCount", 0,
                "DEBUG: ensure at least this many map-player-count upgrades each level. 0 = off.");
            StartDeathHeadBattery = BindHidden(cfg, "StartDeathHeadBattery", 0,
                "DEBUG: ensure at least this many death-head-battery upgrades each level. 0 = off.");
        }

        /// <summary>
        /// StartAtLevel is not part of this check, so forcing the level alone never starts the
        /// grant coroutine; OnChangeLevel reads it on its own.
        /// </summary>
        internal static bool AnyEnabled()
        {
            return StartSprintSpeed.Value > 0 || StartGrabStrength.Value > 0 || StartGrabRange.Value > 0 ||
                   StartHealth.Value > 0 || StartStamina.Value > 0 || StartExtraJump.Value > 0 ||
                   StartThrowStrength.Value > 0 || StartCrouchRest.Value > 0 ||
                   StartTumbleLaunch.Value > 0 || StartTumbleClimb.Value > 0 || StartTumbleWings.Value > 0 ||
                   StartMapPlayerCount.Value > 0 || StartDeathHeadBattery.Value > 0;
        }
    }

    // Once per level, once the local player avatar is ready; coroutine self-waits for
    // the stats singletons before granting.
    [HarmonyPatch]
    internal static class DSU_Patch
    {
        /// <summary>
        /// Shared by every avatar: the first qualifying PlayerAvatar.Start after a level change
        /// sets it, and OnChangeLevel clears it, so only one grant coroutine starts per level.
        /// </summary>
        private static bool _grantedThisLevel;

        [HarmonyPatch(typeof(PlayerAvatar), "Start")]
        [HarmonyPostfix]
        public static void OnAvatarStart(PlayerAvatar __instance)
        {
            if (!DebugStartUpgrades.AnyEnabled() || _grantedThisLevel) return;
            // Clients return here without setting the flag.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (__instance == null) return;
            // The flag is set before the coroutine starts so another avatar starting later in the
            // same level does nothing. The coroutine reads PlayerAvatar.instance rather than
            // __instance, so which avatar triggers it does not matter, but it runs on __instance
            // and stops if that object is destroyed or deactivated.
            _grantedThisLevel = true;
            __instance.StartCoroutine(GrantWhenReady());
        }

        // Resets the per-level grant and, when StartAtLevel is set, raises the run's
        // completed-level count so the run is at least at that level.
        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        [HarmonyPostfix]
        public static void OnChangeLevel()
        {
            // The reset happens before the host and level checks, so it runs on every machine and
            // on every level change.
            _grantedThisLevel = false;
            try
            {
                int want = DebugStartUpgrades.StartAtLevel.Value;
                // Off at 0 or below; clients and a missing RunManager also skip the forcing.
                if (want <= 0 || !SemiFunc.IsMasterClientOrSingleplayer() || RunManager.instance == null) return;
                if (!SemiFunc.RunIsLevel()) return;
                // Only raised, never lowered: with StartAtLevel 3 the target is 2, so a run
                // already at levelsCompleted 4 is left as is.
                int target = want - 1;
                if (RunManager.instance.levelsCompleted < target)
                {
                    RunManager.instance.levelsCompleted = target;
                    // The run-level stat is set to the same target as the field.
                    SemiFunc.StatSetRunLevel(target);
                    Plugin.Log.LogInfo($"[Debug] Forced run to level {want} (layout + enemies).");
                }
            }
            catch (System.Exception ex)
            {
                // Only the message is logged; the flag has already been reset above.
                Plugin.Log.LogWarning($"[Debug] ForceLevel failed: {ex.Message}");
            }
        }

        // Phase 1: wait up to ~10s for the stats singletons + a resolvable SteamID.
        private static IEnumerator GrantWhenReady()
        {
            // t accumulates frame deltaTime, so the 10-second cap is in scaled game time.
            float t = 0f;
            while (t < 10f)
            {
                if (PunManager.instance != null && StatsManager.instance != null
                    && PlayerController.instance != null
                    && PlayerAvatar.instance != null
                    && !string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(PlayerAvatar.instance)))
                {
                    break;
                }
                t += UnityEngine.Time.deltaTime;
                yield return null;
            }
            // Called both on success and after the timeout; Grant's own null and SteamID checks
            // make it return early if things never became ready.
            Grant();

            // Then heal to full, so upgrades that raise max HP don't leave the player wounded.
            yield return HealToFullWhenReady();
        }

        // Phase 2: once the local PlayerHealth is set, heal to full and top up energy
        // repeatedly for ~1.5s.
        private static IEnumerator HealToFullWhenReady()
        {
            // Declared outside the loop, so after a timeout it keeps the last lookup; if an avatar
            // with a PlayerHealth exists but healthSet never became true, healing still goes
            // ahead.
            PlayerHealth ph = null;
            float t = 0f;
            while (t < 12f)
            {
                var avatar = PlayerAvatar.instance;
                ph = avatar != null ? avatar.playerHealth : null;
                if (ph != null && ph.healthSet)
                {
                    break;
                }
                t += UnityEngine.Time.deltaTime;
                yield return null;
            }
            // Only a missing avatar or PlayerHealth ends the coroutine here.
            if (ph == null)
            {
                Plugin.Log.LogWarning("[Debug] heal-to-full: no player health found.");
                yield break;
            }

            // hold rises by 0.15 per tick, giving about ten ticks 0.15 s apart; repeating the
            // top-up also fills a maxHealth or EnergyStart that rises during the window.
            float hold = 0f;
            while (hold < 1.5f)
            {
                try
                {
                    // Heals by the full maxHealth amount, which is at least the missing amount,
                    // and only when below max.
                    if (ph.health < ph.maxHealth) ph.Heal(ph.maxHealth, false);
                    var pc = PlayerController.instance;
                    // Energy is written directly and only raised, never lowered.
                    if (pc != null && pc.EnergyCurrent < pc.EnergyStart) pc.EnergyCurrent = pc.EnergyStart;
                }
                catch (System.Exception ex)
                {
                    // The catch is inside the loop, so one failing tick does not end the remaining
                    // ticks.
                    Plugin.Log.LogWarning($"[Debug] heal-to-full tick failed: {ex.Message}");
                }
                hold += 0.15f;
                yield return new UnityEngine.WaitForSeconds(0.15f);
            }
            Plugin.Log.LogInfo($"[Debug] Heal-to-full done: {ph.health}/{ph.maxHealth}.");
        }

        /// <summary>
        /// Each SetCount has its own try, so one failing upgrade does not stop the rest; the outer
        /// try covers the lookups above.
        /// </summary>
        private static void Grant()
        {
            try
            {
                var avatar = PlayerAvatar.instance;
                if (avatar == null || StatsManager.instance == null) return;
                string steamID = SemiFunc.PlayerGetSteamID(avatar);
                if (string.IsNullOrEmpty(steamID)) return;

                // Each string names a dictionary in StatsManager.dictionaryOfDictionaries keyed by
                // SteamID; the calls are independent, so their order does not matter.
                SetCount(steamID, "playerUpgradeSpeed", DebugStartUpgrades.StartSprintSpeed.Value, "sprint speed");
                SetCount(steamID, "playerUpgradeStrength", DebugStartUpgrades.StartGrabStrength.Value, "grab strength");
                SetCount(steamID, "playerUpgradeRange", DebugStartUpgrades.StartGrabRange.Value, "grab range");
                SetCount(steamID, "playerUpgradeHealth", DebugStartUpgrades.StartHealth.Value, "health");
                SetCount(steamID, "playerUpgradeStamina", DebugStartUpgrades.StartStamina.Value, "stamina");
                SetCount(steamID, "playerUpgradeExtraJump", DebugStartUpgrades.StartExtraJump.Value, "extra jump");
                SetCount(steamID, "playerUpgradeThrow", DebugStartUpgrades.StartThrowStrength.Value, "throw strength");
                SetCount(steamID, "playerUpgradeCrouchRest", DebugStartUpgrades.StartCrouchRest.Value, "crouch rest");
                SetCount(steamID, "playerUpgradeMapPlayerCount", DebugStartUpgrades.StartMapPlayerCount.Value, "map player count");
                SetCount(steamID, "playerUpgradeDeathHeadBattery", DebugStartUpgrades.StartDeathHeadBattery.Value, "death head battery");
                SetCount(steamID, "playerUpgradeLaunch", DebugStartUpgrades.StartTumbleLaunch.Value, "tumble launch");
                SetCount(steamID, "playerUpgradeTumbleClimb", DebugStartUpgrades.StartTumbleClimb.Value, "tumble climb");
                SetCount(steamID, "playerUpgradeTumbleWings", DebugStartUpgrades.StartTumbleWings.Value, "tumble wings");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Debug] grant upgrades failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Only raises: a SteamID missing from the dictionary counts as 0, so current 1 with target
        /// 3 becomes 3, while current 5 with target 3 is left alone. An unknown dictName returns
        /// silently without logging.
        /// </summary>
        private static void SetCount(string steamID, string dictName, int target, string label)
        {
            if (target <= 0) return;
            try
            {
                var sm = StatsManager.instance;
                Dictionary<string, int> dict;
                if (!sm.dictionaryOfDictionaries.TryGetValue(dictName, out dict)) return;

                int cur = dict.TryGetValue(steamID, out var c) ? c : 0;
                if (cur < target)
                {
                    dict[steamID] = target;
                    Plugin.Log.LogInfo($"[Debug] {label} -> {target}");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Debug] set '{label}' failed: {ex.Message}");
            }
        }
    }
}
