/*
 * Draws enemies and teammates on the in-game map by attaching a MapCustom component to each one,
 * with a sprite and a colour. Bind reads the options and builds four small white sprites in code.
 * Harmony postfixes on EnemyParent's spawn and despawn RPCs add and remove enemy markers. Player
 * markers are added and removed through the same kind of calls. Each marker's shape shows
 * difficulty or role, and MapCustom.color tints it. Bind must run before any marker is added,
 * because markers read the static sprite fields as they are at that moment.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace NorsaVel.Features
{
    internal static class BetterMap
    {
        public static ConfigEntry<bool> ShowEnemies;
        public static ConfigEntry<bool> ShowTeammates;
        public static ConfigEntry<bool> ExploreAllRooms;

        public static void Bind(ConfigFile cfg)
        {
            ShowEnemies = cfg.Bind<bool>("Better Map - Display", "ShowEnemies", true,
                "Display enemies on the map (Difficulty 1 = red square, 2 = red circle, 3 = red triangle).");
            ShowTeammates = cfg.Bind<bool>("Better Map - Display", "ShowTeammates", true,
                "Display teammates on the map, colored with each player's color.");
            // The description passes Browsable false and a HideFromREPOConfig tag, so settings UIs
            // that honour them can leave this entry out while it is still stored in the .cfg.
            ExploreAllRooms = cfg.Bind<bool>("Better Map - Gameplay", "ExploreAllRooms", false,
                new ConfigDescription(
                    "Automatically reveal all rooms on the map at the start of each level. Hidden in-game on purpose — edit this .cfg by hand to turn it on.",
                    null, new ConfigurationManagerAttributes { Browsable = false }, "HideFromREPOConfig"));
            // Sprites are built here, during config binding, so they exist before any spawn
            // postfix can run.
            CreateSprites();
        }
        private static Sprite _enemySpriteSquare;
        private static Sprite _enemySpriteCircle;
        private static Sprite _enemySpriteTriangle;
        private static Sprite _teammateSprite;
        private static void CreateSprites()
        {
            // Returns early only when all four sprites exist; if any one is null, all four are
            // built again.
            if (_enemySpriteSquare != null && _enemySpriteCircle != null && _enemySpriteTriangle != null && _teammateSprite != null)
                return;
            // If creation throws partway, the sprites made before the failure stay set and the
            // rest stay null, so markers added later may get a null sprite.
            try
            {
                _enemySpriteSquare = CreateSquareSprite();
                _enemySpriteCircle = CreateCircleSprite();
                _enemySpriteTriangle = CreateTriangleSprite();
                // A separate square instance for teammates; the tint comes from MapCustom.color,
                // not from the texture.
                _teammateSprite = CreateSquareSprite();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[BetterMap] Failed to create marker sprites: " + ex);
            }
        }
        private static Sprite CreateSquareSprite()
        {
            // Fully white pixels let MapCustom.color tint the whole marker, and the 0.5/0.5 pivot
            // centres it on the host object.
            var tex = new Texture2D(5, 5, TextureFormat.RGBA32, false);
            var pixels = new Color[25];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 5, 5), new Vector2(0.5f, 0.5f));
        }
        private static Sprite CreateCircleSprite()
        {
            var tex = new Texture2D(10, 10, TextureFormat.RGBA32, false);
            var pixels = new Color[100];
            float center = 5f;
            float radius = 4f;
            for (int y = 0; y < 10; y++)
            {
                for (int x = 0; x < 10; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    // A pixel is kept when its squared distance from (5,5) is at most 16. For
                    // example (9,5) gives 16 and is kept, while (0,5) gives 25 and is cleared, so
                    // the centre row fills columns 1 to 9.
                    pixels[y * 10 + x] = (dx * dx + dy * dy) <= (radius * radius) ? Color.white : Color.clear;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 10, 10), new Vector2(0.5f, 0.5f));
        }
        private static Sprite CreateTriangleSprite()
        {
            var tex = new Texture2D(10, 10, TextureFormat.RGBA32, false);
            var pixels = new Color[100];
            // The apex is at (5,9) and the base runs from (1,1) to (8,1); pixels outside the
            // triangle are left transparent.
            Vector2 a = new Vector2(5, 9);
            Vector2 b = new Vector2(1, 1);
            Vector2 c = new Vector2(8, 1);
            for (int y = 0; y < 10; y++)
            {
                for (int x = 0; x < 10; x++)
                {
                    Vector2 p = new Vector2(x, y);
                    pixels[y * 10 + x] = IsPointInTriangle(p, a, b, c) ? Color.white : Color.clear;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 10, 10), new Vector2(0.5f, 0.5f));
        }
        /// <summary>
        /// Each d is a cross product that tells which side of one edge p lies on. The point is
        /// inside when no two signs differ, and a zero (on an edge) counts as inside. For example
        /// p=(5,5) gives 16, 28 and 12, all positive, so it is inside; p=(0,0) gives -4, -7 and 67,
        /// which are mixed, so it is outside.
        /// </summary>
        private static bool IsPointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool hasNeg = (d1 < 0) || (d2 < 0) || (d3 < 0);
            bool hasPos = (d1 > 0) || (d2 > 0) || (d3 > 0);
            return !(hasNeg && hasPos);
        }

        // Resolve the GameObject that owns the enemy's main Rigidbody.
        private static GameObject GetEnemyMarkerHost(Enemy enemy)
        {
            if (enemy == null) return null;
            // Add and remove both resolve the host through this method, so removal finds the same
            // MapCustom component that adding attached.
            if (enemy.HasRigidbody && enemy.Rigidbody != null)
                return enemy.Rigidbody.gameObject;
            return enemy.gameObject;
        }

        // Called from the EnemyParent.SpawnRPC postfix.
        internal static void AddEnemyMarker(EnemyParent parent)
        {
            if (parent == null || !ShowEnemies.Value) return;
            Enemy enemy = parent.Enemy;
            if (enemy == null) return;
            GameObject host = GetEnemyMarkerHost(enemy);
            if (host == null) return;
            // A repeated spawn RPC for the same enemy leaves the existing marker alone instead of
            // stacking a second one.
            if (host.GetComponent<MapCustom>() != null) return;
            MapCustom mapCustom = host.AddComponent<MapCustom>();
            switch (parent.difficulty)
            {
                case EnemyParent.Difficulty.Difficulty1:
                    mapCustom.sprite = _enemySpriteSquare;
                    break;
                case EnemyParent.Difficulty.Difficulty2:
                    mapCustom.sprite = _enemySpriteCircle;
                    break;
                case EnemyParent.Difficulty.Difficulty3:
                    mapCustom.sprite = _enemySpriteTriangle;
                    break;
                default:
                    // Any difficulty value outside the three listed falls back to the square.
                    mapCustom.sprite = _enemySpriteSquare;
                    break;
            }
            // Every enemy marker is red; only the shape tells the difficulty apart.
            mapCustom.color = Color.red;
        }
        // Called from the EnemyParent.DespawnRPC postfix.
        internal static void RemoveEnemyMarker(EnemyParent parent)
        {
            // Not gated on ShowEnemies, so a marker added before it was turned off still goes.
            if (parent == null) return;
            Enemy enemy = parent.Enemy;
            if (enemy == null) return;
            GameObject host = GetEnemyMarkerHost(enemy);
            if (host == null) return;
            MapCustom mapCustom = host.GetComponent<MapCustom>();
            if (mapCustom == null) return;
            // The map entity's GameObject is destroyed as well as the component, so the drawn icon
            // does not outlive the marker.
            if (mapCustom.mapCustomEntity != null)
                UnityEngine.Object.Destroy(mapCustom.mapCustomEntity.gameObject);
            UnityEngine.Object.Destroy(mapCustom);
        }

        internal static void AddPlayerToMap(PlayerAvatar playerAvatar)
        {
            if (!ShowTeammates.Value || playerAvatar == null) return;
            if (playerAvatar.GetComponent<MapCustom>() != null) return;
            MapCustom mapCustom = playerAvatar.gameObject.AddComponent<MapCustom>();
            mapCustom.sprite = _teammateSprite;
            // The colour is read once, when the marker is added; this code does not update it
            // later.
            mapCustom.color = SemiFunc.PlayerGetColorMain(playerAvatar);
        }
        internal static void RemovePlayerFromMap(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null) return;
            MapCustom mapCustom = playerAvatar.GetComponent<MapCustom>();
            if (mapCustom == null) return;
            if (mapCustom.mapCustomEntity != null)
                UnityEngine.Object.Destroy(mapCustom.mapCustomEntity.gameObject);
            UnityEngine.Object.Destroy(mapCustom);
        }
        // Adds a marker for every player in the game's player list.
        internal static void AddAllPlayersToMap()
        {
            // GameDirector.instance is null until the game has created it, so calling this earlier
            // adds nothing.
            if (!ShowTeammates.Value || GameDirector.instance == null) return;
            List<PlayerAvatar> playerList = GameDirector.instance.PlayerList;
            if (playerList == null) return;
            foreach (PlayerAvatar p in playerList)
                AddPlayerToMap(p);
        }
    }
    /// <summary>
    /// The try/catch inside the postfix logs any marker failure, so an exception here does not
    /// propagate into the game's RPC handling.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), "SpawnRPC")]
    internal static class BM_EnemySpawnPatch
    {
        private static void Postfix(EnemyParent __instance)
        {
            try { BetterMap.AddEnemyMarker(__instance); }
            catch (Exception ex) { Plugin.Log.LogError("[BetterMap] AddEnemyMarker failed: " + ex); }
        }
    }
    [HarmonyPatch(typeof(EnemyParent), "DespawnRPC")]
    internal static class BM_EnemyDespawnPatch
    {
        /// <summary>
        /// Runs after DespawnRPC, using the same host lookup so the marker from the spawn postfix
        /// is the one removed.
        /// </summary>
        private static void Postfix(EnemyParent __instance)
        {
            try { BetterMap.RemoveEnemyMarker(__instance); }
            catch (Exception ex) { Plugin.Log.LogError("[BetterMap] RemoveEnemyMarker failed: " + ex); }
        }
    }
}
