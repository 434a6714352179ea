using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// The Hauler's cargo box normally takes only small valuables and caps the total stored
/// value. For the host this lifts the value cap, lets valuables of any size be detected
/// and accepted without size/fullness rejections, and makes the box screen show the
/// stored $ instead of "% full".
/// </summary>
[HarmonyPatch]
internal static class HaulerUnlimitedCargo
{
    private const float Uncapped = 1_000_000_000f;
    public static ConfigEntry<bool> UnlimitedCargo;

    public static void Bind(ConfigFile cfg)
    {
        UnlimitedCargo = HostGate.BindHostOnly(cfg, "Hauler",
            "UnlimitedCargo", true,
            "Let the Hauler's cargo box take valuables of ANY size (vanilla: Tiny/Small only) and ANY total value (vanilla: capped). Big items just need to touch the open hatch. The box screen shows the stored $ instead of % full.");
    }

    /// <summary>
    /// Requires both the config toggle and host/solo. Clients always run vanilla logic.
    /// </summary>
    private static bool Active => UnlimitedCargo.Value && HostGate.IsHostOrSolo();

    /// <summary>Raise the box's hidden value cap each frame while active (restore when off).</summary>
    [HarmonyPatch(typeof(ItemValuableBox), "Update")]
    [HarmonyPrefix]
    private static void ApplyValueLimit(ItemValuableBox __instance)
    {
        if (!HostGate.IsHostOrSolo()) return;
        // The vanilla limit is stored on first sight, before it is overwritten. Otherwise the
        // uncapped value would be remembered as vanilla and could never be restored.
        if (!OriginalLimit.TryGetValue(__instance, out float vanilla)) { vanilla = __instance.valueLimit; OriginalLimit[__instance] = vanilla; }
        __instance.valueLimit = UnlimitedCargo.Value ? Uncapped : vanilla;
    }

    [HarmonyPatch(typeof(ItemValuableBox), "OnDestroy")]
    [HarmonyPostfix]
    private static void Forget(ItemValuableBox __instance) => OriginalLimit.Remove(__instance);

    /// <summary>
    /// Vanilla rejects valuables by size and fullness. While active, accept every found
    /// valuable with no offenders; when off, run the original untouched.
    /// </summary>
    [HarmonyPatch(typeof(ItemValuableBox), "OnObjectsFound")]
    [HarmonyPrefix]
    private static bool AcceptAnySize(ItemValuableBox __instance, List<PhysGrabObject> foundObjects)
    {
        if (!Active) return true;
        // The list is rebuilt from scratch on every find, so objects that left are dropped.
        __instance.validObjectsInBox.Clear();
        foreach (PhysGrabObject physGrabObject in foundObjects)
            if (physGrabObject && physGrabObject.GetComponent<ValuableObject>())
                __instance.validObjectsInBox.Add(physGrabObject);
        // Empty offender sets mean nothing is flagged as too big or too full.
        __instance.tooBigOffenders = new HashSet<PhysGrabObject>();
        __instance.tooFullOffenders = new HashSet<PhysGrabObject>();
        __instance.UpdateStickyMessage();
        // The screen is refreshed on every find, so an emptied box shows $0.
        __instance.UpdateTextScreen();
        // Skips the vanilla size and fullness checks.
        return false;
    }

    /// <summary>
    /// Any ValuableObject counts as matching the type filter of a checker that belongs to
    /// a cargo box, so valuables of every size are detected.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectComponentInsideBoxChecker), "MatchesValuableTypeFilter")]
    [HarmonyPostfix]
    private static void PassAnyValuable(PhysGrabObjectComponentInsideBoxChecker __instance, PhysGrabObject _physGrabObject, ref bool __result)
    {
        // A match is never revoked, and nothing is added while inactive.
        if (__result || !Active) return;
        // Only checkers under a cargo box are widened; other box checkers keep their filter.
        if (_physGrabObject.GetComponent<ValuableObject>() && __instance.GetComponentInParent<ItemValuableBox>())
            __result = true;
    }

    /// <summary>Show the box's stored $ total instead of "X% FULL".</summary>
    [HarmonyPatch(typeof(ItemValuableBox), "UpdateTextScreen")]
    [HarmonyPrefix]
    private static bool ShowDollars(ItemValuableBox __instance)
    {
        if (!HostGate.Effective(UnlimitedCargo)) return true;
        // The value is truncated to whole dollars, so 1234.9 shows as 1234.
        if (__instance.textScreen) __instance.textScreen.SetValue((int)__instance.CurrentValue);
        return false;
    }

    private static readonly Dictionary<ItemValuableBox, float> OriginalLimit = new();
}
