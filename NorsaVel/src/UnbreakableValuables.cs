using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features;

// ===== Unbreakable Valuables (host/solo gated globals) =====
// Scales durability/value loss by DamageMultiplier at several points. Melee drain and physics
// impact loss are only scaled on the host or in single-player.
internal static class UnbreakableValuables
{
    public static ConfigEntry<float> DamageMultiplier;

    public static void Bind(ConfigFile cfg)
    {
        // Defaults to 0, so valuables are unbreakable unless the host raises it, up to 5.
        DamageMultiplier = HostGate.BindHostOnly(cfg,
            "Unbreakable Valuables", "DamageMultiplier", 0f,
            "Multiplier for durability/value loss. 0 = unbreakable, 1 = normal, 5 = 5x damage.",
            new AcceptableValueRange<float>(0f, 5f));
    }
}

// ----- Source 1: melee weapons -----
[HarmonyPatch(typeof(ItemMelee), "SwingHitRPC")]
internal static class UV_WeaponSwingPatch
{
    private static float _originalDrain;
    /// <summary>
    /// Tells the Postfix whether this call's Prefix scaled the drain, so a non-host call restores
    /// nothing.
    /// </summary>
    private static bool _scaled;
    private static void Prefix(ItemMelee __instance)
    {
        _scaled = HostGate.IsHostOrSolo();
        if (!_scaled) return;
        // The exact value is kept because at multiplier 0 it could not be recovered by dividing.
        _originalDrain = __instance.durabilityDrain;
        // Example: drain 2 with multiplier 0.5 gives 1; with 0 the swing drains nothing.
        __instance.durabilityDrain *= UnbreakableValuables.DamageMultiplier.Value;
    }
    private static void Postfix(ItemMelee __instance)
    {
        if (!_scaled) return;
        __instance.durabilityDrain = _originalDrain;
    }
}

// ----- Source 2: physics impact -----
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break", new System.Type[] { typeof(float), typeof(Vector3), typeof(int), typeof(bool) })]
internal static class UV_PhysicsImpactPatch
{
    private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
    {
        if (!HostGate.IsHostOrSolo()) return;
        if (__instance == null) return;
        // Tracked spawned items are left to the BreakRPC patches below.
        if (__instance.GetComponent<SISL_SpawnedItemTracker>() != null) return;
        // Example: a 100 loss becomes 0 at multiplier 0, 250 at 2.5.
        valueLost = valueLost * UnbreakableValuables.DamageMultiplier.Value;
    }
}

// ----- Source 3 (Part 1): break of tracked spawned items without health -----
// For objects carrying SISL_SpawnedItemTracker, unless their NotValuableObject has health,
// zero the loss and clear _loseValue so the break takes no value.
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
internal static class UV_LiquidationImmunityPatch
{
    private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost, ref bool _loseValue)
    {
        if (__instance == null) return;
        // Only objects with the spawned-item tracker are affected.
        if (__instance.GetComponent<SISL_SpawnedItemTracker>() == null) return;
        var nvo = __instance.GetComponent<NotValuableObject>();
        if (nvo != null && nvo.hasHealth) return;   // has health — leave the game's break logic alone

        // Clearing _loseValue as well keeps the break from taking value by that path.
        valueLost = 0f;
        _loseValue = false;
    }
}

// ----- Source 3 (Part 2): no value loss on zero-loss breaks of coin carriers -----
// When DamageMultiplier == 0 and a break reports no loss, clear _loseValue for surplus bags,
// cauldron boxes, wizard brooms and cocktails so they lose nothing.
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
internal static class UV_NoCoinSpillPatch
{
    private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost, ref bool _loseValue)
    {
        if (__instance == null || !_loseValue) return;
        if (UnbreakableValuables.DamageMultiplier == null || UnbreakableValuables.DamageMultiplier.Value != 0f) return;
        if (valueLost > 0f) return;                               // loss event → let it through
        if (!IsNoSpillTarget(__instance)) return;
        valueLost = 0f;
        _loseValue = false;
    }

    // Surplus bags, cauldron boxes, wizard brooms and cocktails.
    private static bool IsNoSpillTarget(PhysGrabObjectImpactDetector det)
    {
        // Parent lookup so detectors on child objects of these valuables still match.
        return det.GetComponentInParent<SurplusValuable>() != null ||
               det.GetComponentInParent<ValuableCauldronBox>() != null ||
               det.GetComponentInParent<WizardBroomValuable>() != null ||
               det.GetComponentInParent<ValuableCocktail>() != null;
    }
}

// ----- Source 4: cocktail liquid spill -----
[HarmonyPatch(typeof(ValuableCocktail), "SpillCocktail")]
internal static class UV_CocktailNoSpillPatch
{
    /// <summary>
    /// Returning false skips the game's spill; only an exact 0 suppresses it, and a missing config
    /// lets it run.
    /// </summary>
    private static bool Prefix() { return UnbreakableValuables.DamageMultiplier == null || UnbreakableValuables.DamageMultiplier.Value != 0f; }
}

// ----- Source 5: Blender Valuable prorated blending -----
// Sets the money and bill-soup lerp times in proportion to the value already lost.
[HarmonyPatch(typeof(BlenderValuable), "StateActive")]
internal static class UV_BlenderProrateBlendPatch
{
    private static void Prefix(BlenderValuable __instance)
    {
        try
        {
            var vo = __instance.GetComponent<ValuableObject>();
            // Guards the division below against a zero or negative original value.
            if (vo == null || vo.dollarValueOriginal <= 0f) return;

            // Example: 300 left of 1000 gives 0.3, so the blend resumes at 0.7.
            float livingRatio = Mathf.Clamp01(vo.dollarValueCurrent / vo.dollarValueOriginal);
            if (livingRatio <= 0.001f) return;   // nothing left to blend, let game path run

            // Capped just below 1 so the blend never starts already complete.
            float targetBlend = Mathf.Min(1f - livingRatio, 0.999f);

            __instance.moneyLerpTime = targetBlend * __instance.moneyLerpDuration;
            // The bill soup lerp covers the start phase plus its own duration, so both are scaled
            // together.
            __instance.billSoupLerpTime = targetBlend * (__instance.startLerpDuration + __instance.billSoupLerpDuration);
        }
        catch
        {
            // fail open; leave whatever the game had already started instead of breaking the blender
        }
    }
}
