using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features
{
    /// <summary>
    /// Dead-player head markers on the map get a configurable color: rainbow, a flat
    /// bright ORANGE (not mistaken for a red enemy marker), the player's own color, or a
    /// custom hex color. In rainbow mode each head gets its own phase so several heads
    /// read as distinct.
    ///
    /// The color is re-applied every frame by a tiny MonoBehaviour that keeps the list
    /// of tracked death-head map icons.
    /// Cosmetic / per-client: it only changes what YOU see on the map, so it's safe
    /// to enable regardless of who has the mod in multiplayer.
    /// </summary>
    internal static class DeathHeadMapColor
    {
        public enum HeadColorMode
        {
            Rainbow,
            Orange,
            Player,
            Custom,
        }

        public static ConfigEntry<HeadColorMode> Mode;
        public static ConfigEntry<string> CustomColorHex;
        public static ConfigEntry<int> RainbowSecondsPerLoop;

        private static DHMC_Runner _runner;

        public static void Bind(ConfigFile cfg)
        {
            Mode = cfg.Bind("Death Head Map Color", "ColorMode", HeadColorMode.Rainbow,
                "Color of a dead player's head marker on the map. Rainbow = slowly cycles through the " +
                "spectrum (multiple heads are spread across the rainbow); Orange = a solid bright orange " +
                "(won't be mistaken for a red enemy marker); Player = each head shows in that player's own " +
                "color; Custom = the fixed color set below. Per-client cosmetic — it only changes YOUR map " +
                "and is safe in multiplayer.");
            CustomColorHex = cfg.Bind("Death Head Map Color", "CustomColor", "#FFFFFF",
                "Hex color (e.g. #FF8000) used when ColorMode = Custom. Ignored in the other modes.");
            RainbowSecondsPerLoop = cfg.Bind("Death Head Map Color", "RainbowSecondsPerLoop", 9,
                new ConfigDescription(
                    "Seconds for one full rainbow loop when ColorMode = Rainbow. Higher = slower shimmer.",
                    new AcceptableValueRange<int>(2, 30)));

            EnsureRunner();
        }

        /// <summary>Called from the MapCustom.Add postfix for map icons hosted under a
        /// PlayerDeathHead.</summary>
        internal static void Register(MapCustom mc, PlayerDeathHead head)
        {
            // Icons without an entity are never tracked, since Tick could not color them.
            if (mc == null || mc.mapCustomEntity == null) return;
            // Avoid duplicate entries if Add gets re-invoked for the same icon.
            for (int i = 0; i < Active.Count; i++)
                if (ReferenceEquals(Active[i].Custom, mc)) return;
            Active.Add(new Tracked { Custom = mc, Head = head });
        }

        internal static void Tick()
        {
            // The catch keeps exceptions out of Update; a failure that persists is logged once per
            // frame.
            try
            {
                if (Active.Count == 0) return;

                // Falls back to Rainbow when Bind has not run yet.
                HeadColorMode mode = Mode != null ? Mode.Value : HeadColorMode.Rainbow;
                float hueBase = RainbowHueBase();

                // Iterates backward so that RemoveAt doesn't skip the next entry.
                for (int i = Active.Count - 1; i >= 0; i--)
                {
                    Tracked t = Active[i];
                    MapCustom mc = t.Custom;
                    // Death icon destroyed/despawned -> drop, don't resurrect.
                    if (mc == null || mc.mapCustomEntity == null || mc.mapCustomEntity.spriteRenderer == null)
                    {
                        Active.RemoveAt(i);
                        continue;
                    }

                    SpriteRenderer sr = mc.mapCustomEntity.spriteRenderer;
                    Color c = ColorFor(mode, t, hueBase);
                    // Keep the sprite's native alpha.
                    c.a = sr.color.a;
                    // Rewritten every frame, so any color set in between is overridden on the next
                    // Update.
                    sr.color = c;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[DeathHeadMapColor] Tick failed: " + e);
            }
        }

        // ------------------------------------------------------------------
        // Current opaque color for the given head.
        // ------------------------------------------------------------------
        internal static Color GetHeadColor(PlayerDeathHead head)
        {
            HeadColorMode mode = Mode != null ? Mode.Value : HeadColorMode.Rainbow;
            float hueBase = RainbowHueBase();
            // Reuses the tracked entry so the returned color matches the icon's rainbow phase. An
            // untracked head gets phase 0.
            for (int i = 0; i < Active.Count; i++)
            {
                if (ReferenceEquals(Active[i].Head, head))
                {
                    Color cc = ColorFor(mode, Active[i], hueBase);
                    // Callers always get an opaque color, unlike Tick, which keeps the sprite's
                    // alpha.
                    cc.a = 1f;
                    return cc;
                }
            }
            Color c = ColorFor(mode, new Tracked { Custom = null, Head = head }, hueBase);
            c.a = 1f;
            return c;
        }

        // ------------------------------------------------------------------
        // Internals
        // ------------------------------------------------------------------
        private static readonly Color BrightOrange = new Color(1.0f, 0.502f, 0.0f, 1f);

        private static readonly List<Tracked> Active = new List<Tracked>();

        private sealed class Tracked
        {
            public MapCustom Custom;
            public PlayerDeathHead Head;
        }

        // One full rainbow loop every N seconds (tunable config). The per-head phase is
        // offset by the icon's instance id.
        private static float RainbowHueBase()
        {
            // Same 2..30 range as the config, and 9 before binding. Unscaled time keeps the hue
            // moving while timeScale is 0. With 9 s, t = 13.5 gives hue 0.5.
            int secs = RainbowSecondsPerLoop != null ? Mathf.Clamp(RainbowSecondsPerLoop.Value, 2, 30) : 9;
            return Mathf.Repeat(Time.unscaledTime / secs, 1f);
        }

        private static Color ColorFor(HeadColorMode mode, Tracked t, float hueBase)
        {
            switch (mode)
            {
                case HeadColorMode.Orange:
                    return BrightOrange;
                case HeadColorMode.Player:
                    return PlayerColor(t.Head);
                case HeadColorMode.Custom:
                    return CustomColor();
                case HeadColorMode.Rainbow:
                default:
                {
                    float hue = Mathf.Repeat(hueBase + PhaseOffset(t.Custom), 1f);
                    return Color.HSVToRGB(hue, 1f, 1f);
                }
            }
        }

        private static float PhaseOffset(MapCustom mc)
        {
            if (mc == null) return 0f;
            // Multiple simultaneous deaths -> golden-ratio spread around the wheel so
            // heads are unlikely to share a hue, without random jumps.
            return Mathf.Repeat(mc.GetInstanceID() * 0.618034f, 1f);
        }

        private static Color PlayerColor(PlayerDeathHead head)
        {
            // A missing avatar or a throwing lookup falls back to orange.
            try
            {
                if (head != null && head.playerAvatar != null)
                    return SemiFunc.PlayerGetColorMain(head.playerAvatar);
            }
            catch { }
            return BrightOrange;
        }

        private static Color CustomColor()
        {
            string hex = CustomColorHex != null ? CustomColorHex.Value : null;
            if (!string.IsNullOrWhiteSpace(hex))
            {
                hex = hex.Trim();
                // Accepts hex with or without the leading #. Empty or unparsable text yields
                // white.
                if (!hex.StartsWith("#")) hex = "#" + hex;
                if (ColorUtility.TryParseHtmlString(hex, out Color c)) return c;
            }
            return Color.white;
        }

        private static void EnsureRunner()
        {
            // Repeated Bind calls create only one runner.
            if (_runner != null) return;
            GameObject go = new GameObject("NorsaVel.DeathHeadMapColor");
            // Hidden, never saved, and kept across scene loads, so Tick runs for the whole
            // session.
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<DHMC_Runner>();
        }
    }

    // ---------------- Runner (keeps re-asserting the color each frame) ----------------
    internal sealed class DHMC_Runner : MonoBehaviour
    {
        private void Update()
        {
            DeathHeadMapColor.Tick();
        }
    }

    // Track every map icon that is added under a PlayerDeathHead.
    [HarmonyPatch(typeof(MapCustom), "Add")]
    internal static class DHMC_MapCustomAddPatch
    {
        /// <summary>
        /// Errors are logged instead of propagating into the game's MapCustom.Add.
        /// </summary>
        private static void Postfix(MapCustom __instance)
        {
            try
            {
                // Searches the icon itself and its ancestors. Icons not under a PlayerDeathHead
                // are ignored.
                PlayerDeathHead head = __instance != null
                    ? __instance.GetComponentInParent<PlayerDeathHead>()
                    : null;
                if (head != null)
                    DeathHeadMapColor.Register(__instance, head);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[DeathHeadMapColor] register failed: " + e);
            }
        }
    }
}
