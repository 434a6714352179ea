/*
 * Registers four compass toggles under the "Compass" config section and, in the same Bind call,
 * builds a hidden object carrying HudCompassDriver. Each call to Bind rebinds the entries and also
 * adds another driver object, so it is meant to run once.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace NorsaVel.Features
{
    internal static class HudCompass
    {
        /// <summary>
        /// These entries stay null until Bind has run.
        /// </summary>
        public static ConfigEntry<bool> ShowCompass;
        public static ConfigEntry<bool> ShowPlayerDots;
        public static ConfigEntry<bool> ShowExtractionDot;
        public static ConfigEntry<bool> ShowTruckDot;

        public static void Bind(ConfigFile cfg)
        {
            ShowCompass = cfg.Bind("Compass", "ShowCompass", true,
                "Show a dynamic compass strip across the top of the screen — N/E/S/W scroll past as you turn, and whatever you're facing sits under the center mark. Always visible during gameplay.");
            ShowPlayerDots = cfg.Bind("Compass", "ShowPlayerDots", true,
                "Show a dot on the compass for each other player marking their direction — WHITE while alive (matching the map), RAINBOW when dead (matching their map death-head). A dot pins to the near edge of the compass when that player is outside the visible arc.");
            ShowExtractionDot = cfg.Bind("Compass", "ShowExtractionDot", true,
                "Show a RED dot pointing at the ACTIVE extraction point. It only shows while a point is active — no dot before one is triggered, between points, or after they're all done. Colored to match the extraction marker on the map. Edge-pinned when it's behind you.");
            ShowTruckDot = cfg.Bind("Compass", "ShowTruckDot", true,
                "Show a BLUE dot pointing back toward the truck. Colored to match the map's return-to-truck path dots. Edge-pinned when it's behind you.");

            // Create the compass driver directly on a hidden object that persists across scenes.
            var go = new GameObject("NorsaVelHudCompass");
            // HideAndDontSave keeps the object out of the hierarchy, out of saved scenes and out
            // of unused-asset unloading.
            go.hideFlags = HideFlags.HideAndDontSave;
            // Without this, the first scene change would destroy the object and its driver.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<HudCompassDriver>();
        }
    }
}
