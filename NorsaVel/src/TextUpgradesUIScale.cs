using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features;

// ===== Upgrades text UI scale (local) =====
// Sizes the upgrades list that StatsUI shows as text (names and numbers).
internal static class TextUpgradesUIScale
{
    public static ConfigEntry<float> Scale;

    public static void Bind(ConfigFile cfg)
    {
        Scale = cfg.Bind("Upgrades UI", "TextUpgradesUIScale", 1f,
            new ConfigDescription("Size of the upgrades list text on the stats screen. 1 = as the game draws it, 0.8 = 80 %.",
                new AcceptableValueRange<float>(0.5f, 2f)));
    }

    // The scale is set, never multiplied, so fetching the list again does not compound it.
    internal static void Apply(StatsUI ui)
    {
        if (ui == null || Scale == null) return;
        Vector3 s = Vector3.one * Scale.Value;
        if (ui.Text != null) ui.Text.transform.localScale = s;
        if (ui.textNumbers != null) ui.textNumbers.transform.localScale = s;
    }
}

/// <summary>
/// StatsUI.Fetch Postfix: apply the text scale each time the list is shown.
/// </summary>
[HarmonyPatch(typeof(StatsUI), "Fetch")]
internal static class TUS_StatsUIFetchPatch
{
    private static void Postfix(StatsUI __instance) => TextUpgradesUIScale.Apply(__instance);
}
