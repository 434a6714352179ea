/*
 * After level generation finishes, attaches a single TruckLine object under the scene's
 * MapBacktrack so the truck path reuses the backtrack's point settings. It does nothing outside
 * levels, and any exception is logged instead of being thrown back into the generator.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// Spawns the blue path-to-truck after level generation.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
static class ME_TruckLinePatch
{
    static void Postfix()
    {
        try
        {
            if (!SemiFunc.RunIsLevel()) return;

            MapBacktrack backtrack = UnityEngine.Object.FindObjectOfType<MapBacktrack>();
            if (backtrack == null) return;
            Transform backtrackTransform = backtrack.transform;

            // Avoid duplicates across re-generations.
            if (backtrackTransform.GetComponentInChildren<TruckLine>() != null) return;

            GameObject lineHolder = new("NorsaVelTruckLine");
            lineHolder.transform.SetParent(backtrackTransform, false);
            TruckLine line = lineHolder.AddComponent<TruckLine>();
            // Init runs before TruckLine.Start, so Start sees the copied prefab, count, spacing
            // and delay. Without them, Start destroys the component.
            line.Init(backtrack);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[MapEnhancements] Failed to create truck line: " + e);
        }
    }
}
