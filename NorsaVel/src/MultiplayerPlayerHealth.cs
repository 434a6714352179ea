using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// Show a teammate's health under their name tag.
///
/// Flow: Update postfix → append a smaller colored "current/max" line instead of replacing the stock name.
/// When name-in-range is on it can also Show the tag within the enemy label distance.
/// </summary>
static class MultiplayerPlayerHealth
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<string> Color;
    public static ConfigEntry<bool> AlwaysShowInRange;

    /// <summary>Font size AT OR BELOW which the stock tag counts as "hidden".</summary>
    internal const float HideAtFontSize = 1f;

    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Multiplayer Player Health", "Enabled", true,
            "Show teammates' health under their name tag in multiplayer.");

        Color = cfg.Bind("Multiplayer Player Health", "HealthColor", "lime",
            "Color for the health text — an HTML color name (lime, green, cyan, yellow, red, white, …) or a #RRGGBB hex.");

        AlwaysShowInRange = cfg.Bind("Multiplayer Player Health", "AlwaysShowNameInRange", true,
            "Keep a teammate's name + health tag visible whenever they're within range — no need to look at them or press " +
            "scan. Uses the SAME range as the monster proximity labels (Scanner - Enemies / EnemyProximityAutoShowDistance) " +
            "and shows through walls, like monsters.");
    }

    /// <summary>Metres — same EnemyProximityAutoShowDistance setting as the monster proximity labels.</summary>
    internal static float ShowRangeMeters()
    {
        // Same EnemyProximityAutoShowDistance as the monster proximity labels.
        int meters = SuperScanner.EnemyProximityAutoShowDistance != null
            ? SuperScanner.EnemyProximityAutoShowDistance.Value
            : 30;
        // The distance is kept to 1–100 m. It is 30 m when the scanner setting isn't bound.
        return Mathf.Clamp(meters, 1, 100);
    }

    /// <summary>XZ distance from the local player (same wall-through distance as monster labels).</summary>
    internal static bool WithinShowRange(PlayerAvatar other)
    {
        PlayerAvatar me = PlayerAvatar.instance;
        if (me == null || other == null) return false;
        Vector3 a = me.transform.position;
        Vector3 b = other.transform.position;
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        float range = ShowRangeMeters();
        // Compares squared values, for example range 30 against 900. Height is ignored, so
        // teammates on other floors inside the radius count.
        return dx * dx + dz * dz <= range * range;
    }

    /// <summary>Resolves the Health color setting to a #RRGGBB hex (accepts an HTML name or a hex value).</summary>
    internal static string HealthColorHex()
    {
        string raw = Color != null ? Color.Value : null;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            string trimmed = raw.Trim();
            // The second try adds "#", so a bare hex such as 00FF00 is also accepted.
            if (ColorUtility.TryParseHtmlString(trimmed, out UnityEngine.Color parsed) ||
                ColorUtility.TryParseHtmlString("#" + trimmed, out parsed))
                return "#" + ColorUtility.ToHtmlStringRGB(parsed);
        }
        // Used for a blank setting or one neither parse accepts.
        return "#00FF00"; // fallback lime
    }
}

/// <summary>
/// Stock WorldSpaceUIPlayerName.Update: keeps the name line of the tag's text and APPENDS a health line,
/// so teammates show name + health.
/// </summary>
[HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Update")]
static class MPH_PlayerNamePatch
{
    static void Postfix(WorldSpaceUIPlayerName __instance)
    {
        // Runs for every name tag each frame, only in multiplayer, and never for the local player.
        if (!SemiFunc.IsMultiplayer()) return;

        PlayerAvatar player = __instance.playerAvatar;
        if (player == null || player.isLocal || __instance.text == null) return;

        bool alwaysInRange = MultiplayerPlayerHealth.AlwaysShowInRange != null && MultiplayerPlayerHealth.AlwaysShowInRange.Value;
        bool showHealth = MultiplayerPlayerHealth.Enabled != null && MultiplayerPlayerHealth.Enabled.Value;
        // A font size at or below 1 is the only sign used that the tag is hidden.
        bool tagSuppressed = __instance.text.fontSize <= MultiplayerPlayerHealth.HideAtFontSize;

        // Show is only forced for a tag that isn't suppressed.
        if (alwaysInRange && !tagSuppressed && MultiplayerPlayerHealth.WithinShowRange(player))
        {
            // Keep the tag visible while the teammate is in range.
            __instance.Show();
        }

        // A suppressed tag stays invisible and gets no health line.
        if ((alwaysInRange || showHealth) && tagSuppressed)
        {
            // Keep the suppressed name tag fully transparent.
            Color hidden = __instance.text.color;
            // Writes the colour only when the alpha isn't already zero.
            if (hidden.a != 0f)
            {
                hidden.a = 0f;
                __instance.text.color = hidden;
            }
            return;
        }

        if (!showHealth) return;

        PlayerHealth health = player.playerHealth;
        if (health == null) return;

        // Negative health is shown as 0.
        int current = Mathf.Max(0, health.health);
        int max = health.maxHealth;

        // Keep the game's name line, drop anything after it, append a small colored health line.
        string name = __instance.text.text ?? string.Empty;
        // This rewrite happens every frame on the same text. Cutting at the first newline drops
        // the previous health line, so lines never stack up.
        int newline = name.IndexOf('\n');
        if (newline >= 0) name = name.Substring(0, newline);

        // Turn rich text on so <size>/<color> render.
        __instance.text.richText = true;
        string colorHex = MultiplayerPlayerHealth.HealthColorHex();
        // 75% scales relative to the name line's size, so font size adjustments carry through.
        __instance.text.text =
            name + $"\n<size=75%><color={colorHex}>{current}/{max}</color></size>";
    }
}
