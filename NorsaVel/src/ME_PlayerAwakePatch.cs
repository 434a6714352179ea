using System;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// Attaches the map zoom behaviour to the game's own MapToolController GameObject for each player avatar.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), "Awake")]
static class ME_PlayerAwakePatch
{
    /// <summary>
    /// Runs for every avatar. The guard stops a second copy on one object, and errors are logged so
    /// the game's Awake still completes.
    /// </summary>
    static void Postfix(PlayerAvatar __instance)
    {
        try
        {
            if (__instance == null || __instance.mapToolController == null) return;
            GameObject mapToolGo = __instance.mapToolController.gameObject;
            if (mapToolGo.GetComponent<MapEnhancementsBehaviour>() == null)
                mapToolGo.AddComponent<MapEnhancementsBehaviour>();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[MapEnhancements] Failed to attach map behaviour: " + e);
        }
    }
}
