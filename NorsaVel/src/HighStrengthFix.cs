using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features
{
    internal static class HighStrengthFix
    {
        public static ConfigEntry<bool> EnableMod;
        public static ConfigEntry<float> CapMultiplier;
        public static ConfigEntry<float> CapOffset;
        public static ConfigEntry<bool> LowerCapForHeavyMelee;
        public static ConfigEntry<float> HeavyMeleeCap;
        // opt-in damping for monsters (off by default so they behave exactly as vanilla)
        public static ConfigEntry<bool> EnableForEnemies;
        public static ConfigEntry<float> EnemyCapMultiplier;
        public static ConfigEntry<float> EnemyCapOffset;

        public static void Bind(ConfigFile cfg)
        {
            EnableMod = cfg.Bind("High Strength Fix", "EnableMod", true, "Enable the high-strength grab fix (applies to items).");
            CapMultiplier = cfg.Bind("High Strength Fix", "CapMultiplier", 1.95f, new ConfigDescription("ITEMS: per-mass cap multiplier: cap = ceil(mass) * mult + offset.", new AcceptableValueRange<float>(1f, 2.5f)));
            CapOffset = cfg.Bind("High Strength Fix", "CapOffset", 0.1f, new ConfigDescription("ITEMS: per-mass cap offset.", new AcceptableValueRange<float>(0f, 1.99f)));
            LowerCapForHeavyMelee = cfg.Bind("High Strength Fix", "LowerCapForHeavyMelee", true, "ITEMS: use a lower fixed cap for heavy melee weapons (sledgehammer).");
            HeavyMeleeCap = cfg.Bind("High Strength Fix", "HeavyMeleeCap", 2.1f, new ConfigDescription("ITEMS: the cap to use for heavy melee.", new AcceptableValueRange<float>(1f, 3f)));
            EnableForEnemies = cfg.Bind("High Strength Fix", "EnableForEnemies", false, "MONSTERS: also damp grab strength on monsters, using the monster multiplier/offset below. Off by default, so monsters behave as before (undamped). NOTE: damping a monster can reduce the wall-damage you get from throwing it.");
            EnemyCapMultiplier = cfg.Bind("High Strength Fix", "EnemyCapMultiplier", 1.95f, new ConfigDescription("MONSTERS: per-mass cap multiplier (only used when EnableForEnemies is on): cap = ceil(mass) * mult + offset.", new AcceptableValueRange<float>(1f, 2.5f)));
            EnemyCapOffset = cfg.Bind("High Strength Fix", "EnemyCapOffset", 0.1f, new ConfigDescription("MONSTERS: per-mass cap offset (only used when EnableForEnemies is on).", new AcceptableValueRange<float>(0f, 1.99f)));
        }
    }

    /// Caps effective grab strength so heavy (high-mass) items don't take effectively
    /// unlimited force to move. At GrabStarted, if the item's mass-derived cap is lower
    /// than the player's actual strength, we temporarily set its overrideGrabStrength so
    /// the per-frame checks use our cap; we restore it on GrabEnded.
    [HarmonyPatch]
    internal static class HSF_Patches
    {
        /// <summary>
        /// Only one capped grab is tracked at a time; while it is active, grabs of any other object
        /// are left uncapped.
        /// </summary>
        static bool _grabCapActive;
        static float _initialGrabStrength;
        static PhysGrabObject _cappedObject;

        [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStarted))]
        [HarmonyPostfix]
        public static void GrabStarted(PhysGrabber player, PhysGrabObject __instance)
        {
            // Skipping here keeps _initialGrabStrength from being overwritten with an
            // already-capped value before it is restored.
            if (_grabCapActive) return;
            if (__instance == null || player == null || __instance.rb == null) return;
            float actual = player.grabStrength;
            float target = actual;

            if (__instance.isEnemy)
            {
                // Monsters: use the rebalanced strength target when one is available, and
                // optionally also damp the grab cap for heavier monsters.
                if (UpgradeCap.TryGetMonsterStrengthTarget(out float rebalanced)) target = rebalanced;
                if (HighStrengthFix.EnableMod.Value && HighStrengthFix.EnableForEnemies.Value)
                {
                    // Example: mass 3.2 with the defaults gives ceil 4 * 1.95 + 0.1 = 7.9.
                    float monsterCap = Mathf.Ceil(__instance.rb.mass) * HighStrengthFix.EnemyCapMultiplier.Value + HighStrengthFix.EnemyCapOffset.Value;
                    if (monsterCap < target) target = monsterCap;
                }
            }
            else if (HighStrengthFix.EnableMod.Value)
            {
                // Items: leave the player's strength as-is; just damp overly-heavy items by capping
                // their effective grab strength at a mass-derived value.
                float itemCap = Mathf.Ceil(__instance.rb.mass) * HighStrengthFix.CapMultiplier.Value + HighStrengthFix.CapOffset.Value;
                // The heavy-melee cap replaces the mass formula rather than adding to it, and is
                // still only applied when lower than the player's strength.
                if (__instance.rb.mass > 2f && __instance.isMelee && HighStrengthFix.LowerCapForHeavyMelee.Value)
                    itemCap = HighStrengthFix.HeavyMeleeCap.Value;
                if (itemCap < target) target = itemCap;
            }

            // Zero or negative strength would make the ratio divide by zero or flip sign; an equal
            // target needs no override.
            if (actual <= 0f || Mathf.Approximately(target, actual)) return;
            _grabCapActive = true;
            _cappedObject = __instance;
            // Saved so GrabEnded puts back whatever override the object already had, rather than a
            // fixed default.
            _initialGrabStrength = __instance.overrideGrabStrength;
            // Stored as a ratio of the player's strength. Example: strength 10, cap 7.9 gives
            // 0.79.
            __instance.overrideGrabStrength = target / actual;
        }

        [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabEnded))]
        [HarmonyPostfix]
        public static void GrabEnded(PhysGrabber player, PhysGrabObject __instance)
        {
            if (!_grabCapActive) return;
            if (__instance == null) return;
            // Ends from other objects are ignored so they cannot restore the saved value onto the
            // wrong object.
            if (__instance != _cappedObject) return;
            // Clears the flag before restoring so the next GrabStarted can cap again.
            _grabCapActive = false;
            _cappedObject = null;
            __instance.overrideGrabStrength = _initialGrabStrength;
        }
    }
}
