/*
 * Keeps BetterMap's player markers in step with the game by hooking three points with Harmony
 * postfixes. A revive adds the revived avatar's marker, and a death removes it. When level
 * generation finishes on a level run, every player gets a marker, and with ExploreAllRooms on,
 * each room volume is marked explored. The two avatar hooks catch and log their exceptions, so a
 * map failure does not leave the patched RPC with an exception.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features
{
    [HarmonyPatch(typeof(PlayerAvatar))]
    internal static class BM_PlayerAvatarPatch
    {
        [HarmonyPatch("ReviveRPC")]
        [HarmonyPostfix]
        private static void ReviveRPCPostfix(PlayerAvatar __instance)
        {
            try { BetterMap.AddPlayerToMap(__instance); }
            catch (Exception e) { Plugin.Log.LogError("[BetterMap] AddPlayerToMap (revive) failed: " + e); }
        }

        [HarmonyPatch("PlayerDeathRPC")]
        [HarmonyPostfix]
        private static void PlayerDeathRPCPostfix(PlayerAvatar __instance)
        {
            try { BetterMap.RemovePlayerFromMap(__instance); }
            catch (Exception e) { Plugin.Log.LogError("[BetterMap] RemovePlayerFromMap (death) failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
    internal static class BM_LevelGeneratePatch
    {
        private static void Postfix()
        {
            // When SemiFunc.RunIsLevel() is false, neither the markers nor room exploration
            // change.
            if (!SemiFunc.RunIsLevel()) return;

            // Every player gets a map marker at level start.
            BetterMap.AddAllPlayersToMap();

            // Explore All Rooms: reveal everything up front.
            if (BetterMap.ExploreAllRooms.Value)
            {
                // FindObjectsOfType returns only active, loaded RoomVolume objects, so an inactive
                // room is not marked explored here.
                foreach (RoomVolume volume in UnityEngine.Object.FindObjectsOfType<RoomVolume>())
                    volume.SetExplored();
            }
        }
    }
}
