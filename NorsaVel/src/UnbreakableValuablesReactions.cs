using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// When full invincibility is on (DamageMultiplier 0), a propane tank trap does NOT activate
/// (the prefix skips the original).
/// </summary>
[HarmonyPatch(typeof(PropaneTankTrap), "TrapActivate")]
internal static class UV_PropaneNoIgnitePatch
{
    private static bool Prefix()
    {
        // A null entry means the setting is not bound yet, so the trap runs normally; only an
        // exact 0 blocks it.
        return UnbreakableValuables.DamageMultiplier == null || UnbreakableValuables.DamageMultiplier.Value != 0f;
    }
}

/// <summary>
/// When invincibility is on, a barrel does NOT explode (the prefix skips the original Explode).
/// </summary>
[HarmonyPatch(typeof(BarrelValuable), "Explode")]
internal static class UV_BarrelNoExplodePatch
{
    private static bool Prefix()
    {
        return UnbreakableValuables.DamageMultiplier == null || UnbreakableValuables.DamageMultiplier.Value != 0f;
    }
}

/// <summary>
/// When invincibility is on, a stuck Flamethrower does NOT run its TriggerStuck reaction.
/// </summary>
[HarmonyPatch(typeof(FlamethrowerValuable), "TriggerStuck")]
internal static class UV_FlamethrowerNoImpactFirePatch
{
    private static bool Prefix()
    {
        return UnbreakableValuables.DamageMultiplier == null || UnbreakableValuables.DamageMultiplier.Value != 0f;
    }
}

/// <summary>
/// When invincibility is on, a stuck fire extinguisher does NOT run its TriggerStuck discharge.
/// </summary>
[HarmonyPatch(typeof(FireExtinguisherValuable), "TriggerStuck")]
internal static class UV_ExtinguisherNoImpactSprayPatch
{
    private static bool Prefix()
    {
        return UnbreakableValuables.DamageMultiplier == null || UnbreakableValuables.DamageMultiplier.Value != 0f;
    }
}

/// <summary>
/// Same rule as the other valuables: the burst is skipped only while DamageMultiplier is exactly 0.
/// </summary>
[HarmonyPatch(typeof(MoneyValuable), "MoneyBurst")]
internal static class UV_MoneyNoBurstPatch
{
    /// <summary>
    /// Skip MoneyValuable.MoneyBurst while the invincibility toggle is on.
    /// </summary>
    private static bool Prefix()
    {
        return UnbreakableValuables.DamageMultiplier == null || UnbreakableValuables.DamageMultiplier.Value != 0f;
    }
}

/// <summary>
/// Makes an egg's crack track its valuable's value: the egg only cracks once the valuable's
/// dollarValueCurrent has dropped below its original value far enough for the current crack state.
/// Lose 20% of the value => state 0 may advance; 40% => state 1; 60% => state 2; 80% => state 3.
/// Without a valuable or with an unknown original value the egg cracks normally.
/// </summary>
[HarmonyPatch(typeof(ValuableEgg), "Crack")]
internal static class UV_EggProrateCrackPatch
{
    private static bool Prefix(ValuableEgg __instance)
    {
        try
        {
            var valuable = __instance.GetComponentInParent<ValuableObject>();
            // A zero or negative original would make the ratio undefined, so the egg is left to
            // crack as usual.
            if (valuable == null || valuable.dollarValueOriginal <= 0f)
                return true;   // no valuable / unknown original value: can't gate, let it crack normally

            // Clamped to 0..1 so a current value above the original counts as no loss and the
            // ratio never goes negative.
            float ratio = Mathf.Clamp01(valuable.dollarValueCurrent / valuable.dollarValueOriginal);
            // Example: 45 left of 100 gives ratio 0.45, (1 - 0.45) * 5 = 2.75, floored to 2, so
            // states 0 and 1 may still advance but state 2 may not.
            int allowedCrackState = Mathf.FloorToInt((1f - ratio) * 5f);   // 0.2 -> allow state0; 0.4 -> state1; 0.6 -> state2; 0.8 -> state3
            int currentState = (int)__instance.currentState;

            // Returning false skips the vanilla Crack, so the egg holds its current state until
            // more value is lost.
            return currentState < allowedCrackState;
        }
        catch
        {
            // Any exception while reading the valuable lets the original Crack run instead of
            // leaving the egg stuck.
            return true;   // fail open to vanilla behaviour
        }
    }
}
