using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using NorsaVel;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NorsaVel.Features;

internal static class UpgradeCap
{
    internal static Dictionary<string, ConfigEntry<string>> Caps;
    internal static ConfigEntry<string> MonsterStrengthCap;

    private static readonly Dictionary<string, int> AppliedExcess = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> LastEffective = new Dictionary<string, int>();

    private static int _auditCount = int.MinValue;
    private static float _auditEnergyStart = float.MinValue;
    private static string _auditCtx;

    private static readonly HashSet<string> ClampableKeys = new HashSet<string>
    {
        "playerUpgradeSpeed",
        "playerUpgradeStamina",
        "playerUpgradeExtraJump",
        "playerUpgradeStrength",
        "playerUpgradeThrow",
        "playerUpgradeRange",
        "playerUpgradeHealth",
        "playerUpgradeMapPlayerCount",
        "playerUpgradeTumbleWings",
        "playerUpgradeCrouchRest",
        "playerUpgradeTumbleClimb",
        "playerUpgradeDeathHeadBattery",
        "playerUpgradeLaunch"
    };

    /// <summary>Binds the separate strength cap used while grabbing a monster.</summary>
    public static void Bind(ConfigFile cfg)
    {
        MonsterStrengthCap = cfg.Bind("Upgrade Cap - Monster Grab", "playerUpgradeStrength (monsters)", "-1",
            "Separate STRENGTH cap used only while grabbing a MONSTER; the regular strength cap under 'Upgrade Cap - Caps' then governs everything else. " +
            "Type a number. -1 (or blank) = monsters use the SAME strength as everything else (no separate limit); " +
            "0 = base grab strength on monsters (as if you had no strength upgrades); " +
            "N = act as if you had min(your level, N) strength upgrades while grabbing monsters. " +
            "Set it high to keep monsters at full strength while items stay capped.");
    }

    /// <summary>
    /// Drop the delta bookkeeping so the next ApplyCaps re-applies from a clean baseline.
    /// </summary>
    internal static void ResetApplied()
    {
        AppliedExcess.Clear();
        LastEffective.Clear();
    }

    internal static void Debug(string msg)
    {
        if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
            Plugin.Log.LogDebug($"[UpgradeCap] {msg}");
    }

    /// <summary>
    /// Build the per-upgrade cap entries once StatsManager.instance is live. The keys
    /// are the clampable dictionaryOfDictionaries keys (the playerUpgrade* names).
    /// </summary>
    internal static void BuildCaps()
    {
        if (Caps != null) return;
        Caps = new Dictionary<string, ConfigEntry<string>>();
        if (StatsManager.instance == null) return;

        foreach (string key in StatsManager.instance.dictionaryOfDictionaries.Keys)
        {
            if (!ClampableKeys.Contains(key)) continue;
            string desc = $"Effective cap for '{GetDisplayName(key)}' — type a number. " +
                      "-1 (or blank) = no cap (use your real level); " +
                      "0 = disable this upgrade's effect entirely; " +
                      "N = cap the effect at N. " +
                      "The upgrade can still be bought past the cap, but its effect stops there.";
            if (key == "playerUpgradeStrength") desc += " NOTE: this governs your grab strength on EVERYTHING EXCEPT monsters — monsters have their own cap under 'Upgrade Cap - Monster Grab'.";
            ConfigEntry<string> e = Plugin.Instance.Config.Bind("Upgrade Cap - Caps", key, "-1", desc);
            Caps[key] = e;
        }

        Plugin.Log.LogInfo($"[UpgradeCap] Generated {Caps.Count} per-upgrade cap entries.");
        MigrateZeroCapSemantics();
    }

    /// <summary>
    /// One-time fixup after "0 = no cap" was changed to "0 = disable": blanks and 0 are
    /// rewritten to -1. Gated on a hidden marker entry so already-migrated saves are left untouched.
    /// </summary>
    private static void MigrateZeroCapSemantics()
    {
        var marker = Plugin.Instance.Config.Bind("Upgrade Cap", "_CapZeroSemanticsMigrated", false,
            new ConfigDescription("Internal: set once the 'cap 0 now means disable' migration has run. Do not edit.",
                null, new ConfigurationManagerAttributes { Browsable = false }, "HideFromREPOConfig"));
        if (marker.Value) return;

        int changed = 0;
        foreach (ConfigEntry<string> e in Caps.Values)
        {
            string trimmed = (e.Value != null ? e.Value.Trim() : string.Empty);
            if (trimmed.Length == 0 || trimmed == "0") { e.Value = "-1"; changed++; }
        }
        marker.Value = true;
        Plugin.Log.LogInfo($"[UpgradeCap] Cap-semantics migration: rewrote {changed} old '0'/blank (uncapped) " +
                   "cap(s) to '-1'. From now on a cap of 0 means 'disable this upgrade'.");
    }

    /// <summary>
    /// The configured cap for an upgrade key, or -1 when uncapped (no entry yet,
    /// parse failure, or the standard "-1 = no cap / use the real level").
    /// </summary>
    internal static int GetCap(string key)
    {
        if (Caps == null) return -1;
        if (Caps.TryGetValue(key, out ConfigEntry<string> e) &&
            int.TryParse(e.Value, out int cap) && cap >= 0)
            return cap;
        return -1;
    }

    /// <summary>
    /// The separate strength cap used while GRABBING A MONSTER, or -1 when there is none (use the plain
    /// 'Upgrade Cap - Caps' strength cap). Blank/negative/unparseable => -1.
    /// </summary>
    internal static int GetMonsterStrengthCap()
    {
        if (MonsterStrengthCap != null && int.TryParse(MonsterStrengthCap.Value, out int cap) && cap >= 0)
            return cap;
        return -1;
    }

    /// <summary>The LOCAL player's actual (uncapped) strength-upgrade level, or -1 if not readable yet.</summary>
    private static int LocalStrengthLevel()
    {
        PlayerAvatar pa = PlayerAvatar.instance;
        StatsManager sm = StatsManager.instance;
        if (pa == null || sm == null) return -1;
        string sid = SemiFunc.PlayerGetSteamID(pa);
        if (string.IsNullOrEmpty(sid)) return -1;
        return sm.playerUpgradeStrength.GetValueOrDefault(sid, 0);
    }

    /// <summary>
    /// The grab-strength multiplier the local player would have under the monster-grab cap,
    /// 1 + 0.2 * min(realLevel, monsterCap), or false when that cap is unset or the level unreadable.
    /// </summary>
    internal static bool TryGetMonsterStrengthTarget(out float target)
    {
        target = 0f;
        int cap = GetMonsterStrengthCap();
        if (cap < 0) return false;                       // no separate monster strength cap
        int real = LocalStrengthLevel();
        if (real < 0) return false;
        target = 1f + 0.2f * Mathf.Min(real, cap);       // monsterCap 0 => target 1.0 (monsters at base strength)
        return true;
    }

    /// <summary>How many levels of <paramref name="key"/> exceed its cap (0 when within the cap or uncapped).</summary>
    private static int Excess(string key, int actualLevel)
    {
        int cap = GetCap(key);
        if (cap < 0 || actualLevel <= cap) return 0;
        return actualLevel - cap;
    }

    /// <summary>
    /// Excess(key, actual) minus the excess already applied to the game's values.
    /// Updates the bookkeeping. Negative when the excess shrank.
    /// </summary>
    private static int Delta(string key, int actualLevel)
    {
        int target = Excess(key, actualLevel);
        int applied = AppliedExcess.TryGetValue(key, out int a) ? a : 0;
        AppliedExcess[key] = target;
        return target - applied;
    }

    /// <summary>
    /// The EFFECTIVE upgrade level: the actual level clamped to the configured cap
    /// (no clamp when uncapped, or when the actual level hasn't reached the cap yet).
    /// </summary>
    private static int EffectiveLevel(string key, int realLevel)
    {
        int cap = GetCap(key);
        return (cap >= 0 && cap < realLevel) ? cap : realLevel;
    }

    /// <summary>
    /// The effective level, logging a debug line whenever it changes for a key.
    /// </summary>
    private static int Eff(string key, int realLevel)
    {
        int eff = EffectiveLevel(key, realLevel);
        if (!LastEffective.TryGetValue(key, out int last) || last != eff)
        {
            LastEffective[key] = eff;
            int cap = GetCap(key);
            Debug((cap >= 0 && cap < realLevel)
                ? $"{GetDisplayName(key)} effect capped {realLevel} -> {eff} (cap {cap})"
                : $"{GetDisplayName(key)} effect uncapped at {eff}");
        }
        return eff;
    }

    /// <summary>
    /// Friendly upgrade name for log lines and the stats screen. Uses StatsManager's
    /// upgradesInfo when it has the key, and falls back to a readable conversion of the key:
    /// playerUpgradeStrength -> Strength, playerUpgradeExtraJump -> Extra Jump.
    /// </summary>
    internal static string GetDisplayName(string key)
    {
        if (StatsManager.instance != null &&
            StatsManager.instance.upgradesInfo.TryGetValue(key, out StatsManager.UpgradeInfo info))
        {
            string loc = info.displayNameLocalized != null ? info.displayNameLocalized.GetLocalizedString() : null;
            return string.IsNullOrEmpty(loc) ? info.displayName : loc;
        }
        string baseName = key.StartsWith("playerUpgrade") ? key.Substring("playerUpgrade".Length) : key;
        return Regex.Replace(baseName, "(?<!^)([A-Z])", " $1").Trim();
    }

    /// <summary>
    /// Push capped effective values into the live game values while in a level:
    /// sprint speed and grab/throw/range strength by delta, and stamina max energy,
    /// extra jumps, max health and the remaining upgrade counters from the effective level.
    /// </summary>
    internal static void ApplyCaps()
    {
        try
        {
            if (!SemiFunc.RunIsLevel()) return;
            PlayerAvatar pa = PlayerAvatar.instance;
            PlayerController pc = PlayerController.instance;
            StatsManager sm = StatsManager.instance;
            if (pa == null || pc == null || sm == null) return;
            string sid = SemiFunc.PlayerGetSteamID(pa);
            if (string.IsNullOrEmpty(sid)) return;

            int d;

            d = Delta("playerUpgradeSpeed", sm.playerUpgradeSpeed.GetValueOrDefault(sid, 0));
            if (d != 0)
            {
                pc.SprintSpeed -= d;
                pc.SprintSpeedUpgrades -= d;
                pc.playerOriginalSprintSpeed -= d;
            }

            // Strength / throw / range live on the PhysGrabber.
            PhysGrabber pg = pa.physGrabber;
            if (pg != null)
            {
                d = Delta("playerUpgradeStrength", sm.playerUpgradeStrength.GetValueOrDefault(sid, 0));
                if (d != 0) pg.grabStrength -= d * 0.2f;

                d = Delta("playerUpgradeThrow", sm.playerUpgradeThrow.GetValueOrDefault(sid, 0));
                if (d != 0) pg.throwStrength -= d * 0.3f;

                d = Delta("playerUpgradeRange", sm.playerUpgradeRange.GetValueOrDefault(sid, 0));
                if (d != 0) pg.grabRange -= d;
            }

            pc.EnergyStart = 40f + Eff("playerUpgradeStamina", sm.playerUpgradeStamina.GetValueOrDefault(sid, 0)) * 10f;
            if (pc.EnergyCurrent > pc.EnergyStart)
                pc.EnergyCurrent = pc.EnergyStart;

            pc.JumpExtra = Eff("playerUpgradeExtraJump", sm.playerUpgradeExtraJump.GetValueOrDefault(sid, 0));

            PlayerHealth ph = pa.playerHealth;
            if (ph != null)
            {
                ph.maxHealth = 100 + Eff("playerUpgradeHealth", sm.playerUpgradeHealth.GetValueOrDefault(sid, 0)) * 20;
                if (ph.health > ph.maxHealth)
                    ph.health = ph.maxHealth;
            }

            pa.upgradeMapPlayerCount = Eff("playerUpgradeMapPlayerCount", sm.playerUpgradeMapPlayerCount.GetValueOrDefault(sid, 0));
            pa.upgradeTumbleWings = Eff("playerUpgradeTumbleWings", sm.playerUpgradeTumbleWings.GetValueOrDefault(sid, 0));
            pa.upgradeCrouchRest = Eff("playerUpgradeCrouchRest", sm.playerUpgradeCrouchRest.GetValueOrDefault(sid, 0));
            pa.upgradeTumbleClimb = Eff("playerUpgradeTumbleClimb", sm.playerUpgradeTumbleClimb.GetValueOrDefault(sid, 0));
            pa.upgradeDeathHeadBattery = Eff("playerUpgradeDeathHeadBattery", sm.playerUpgradeDeathHeadBattery.GetValueOrDefault(sid, 0));

            if (pa.tumble != null)
                pa.tumble.tumbleLaunch = Eff("playerUpgradeLaunch", sm.playerUpgradeLaunch.GetValueOrDefault(sid, 0));
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[UpgradeCap] ApplyCaps failed: {ex.Message}");
        }
    }

    internal static void StaminaAudit()
    {
        try
        {
            PlayerAvatar pa = PlayerAvatar.instance;
            PlayerController pc = PlayerController.instance;
            StatsManager sm = StatsManager.instance;
            if (pa == null || pc == null || sm == null) return;
            string sid = SemiFunc.PlayerGetSteamID(pa);
            if (string.IsNullOrEmpty(sid)) return;

            int count = sm.playerUpgradeStamina.GetValueOrDefault(sid, 0);
            float start = pc.EnergyStart;
            string ctx = SemiFunc.RunIsShop() ? "SHOP" : SemiFunc.RunIsLevel() ? "LEVEL" : SemiFunc.RunIsLobby() ? "LOBBY" : "OTHER";
            if (count == _auditCount && Mathf.Approximately(start, _auditEnergyStart) && ctx == _auditCtx)
                return;
            _auditCount = count; _auditEnergyStart = start; _auditCtx = ctx;

            int cap = GetCap("playerUpgradeStamina");
            float uncapped = 40f + count * 10f;
            float capped = 40f + EffectiveLevel("playerUpgradeStamina", count) * 10f;
            string capNote = cap >= 0 ? $", cap={cap} -> capped-expected={capped}" : "";
            float expected = cap >= 0 ? capped : uncapped;
            string mark = Mathf.Approximately(start, expected) ? "" : "  <-- EnergyStart != expected (stale / recompute pending)";
            Plugin.Log.LogInfo($"[StaminaAudit] {ctx}: stamina count={count}, EnergyStart(max)={start:F0}, " +
                       $"EnergyCurrent={pc.EnergyCurrent:F0}, uncapped-expected={uncapped:F0}{capNote}{mark}");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[StaminaAudit] failed: {ex.Message}");
        }
    }

    /// <summary>
    /// StatsUI postfix: after the vanilla Fetch, rebuild the lists sorted by display name and show
    /// CAPPED upgrades' amount as "actual(cap)" (bold). Uncapped keys show their plain value.
    /// </summary>
    internal static void RewriteStatsUI(StatsUI ui)
    {
        if (ui == null || PlayerController.instance == null || StatsManager.instance == null) return;
        var ordered = StatsManager.instance.FetchPlayerUpgrades(PlayerController.instance.playerSteamID)
            .OrderBy(e => GetDisplayName(e.Key));
        string names = "";
        string nums = "";
        foreach (KeyValuePair<string, int> e in ordered)
        {
            if (e.Value <= 0) continue;
            names += GetDisplayName(e.Key) + "\n";
            int cap = GetCap(e.Key);
            if (cap >= 0 && cap < e.Value)
                nums += "<b>" + e.Value + "(" + cap + ")</b>\n";
            else
                nums += "<b>" + e.Value + "</b>\n";
        }
        ui.Text.text = names;
        ui.textNumbers.text = nums;
    }
}

/// <summary>
/// Build the cap entries when the main menu opens.
/// </summary>
[HarmonyPatch(typeof(MainMenuOpen), "Awake")]
internal static class UC_MainMenuOpenPatch
{
    private static void Postfix() => UpgradeCap.BuildCaps();
}

/// <summary>
/// Attach the cap driver to the local player's avatar once.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), "Start")]
internal static class UC_PlayerAvatarStartPatch
{
    private static void Postfix(PlayerAvatar __instance)
    {
        if (__instance == null || __instance != PlayerAvatar.instance) return;
        if (__instance.GetComponent<UC_CapDriver>() == null)
            __instance.gameObject.AddComponent<UC_CapDriver>();
    }
}

/// <summary>
/// Per-frame stamina audit and cap re-assert.
/// </summary>
internal sealed class UC_CapDriver : MonoBehaviour
{
    private void LateUpdate()
    {
        UpgradeCap.StaminaAudit();
        UpgradeCap.ApplyCaps();
    }
}

/// <summary>
/// RunManager.ChangeLevel postfix: reset the delta bookkeeping on every level change.
/// </summary>
[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
internal static class UC_LevelResetPatch
{
    private static void Postfix() => UpgradeCap.ResetApplied();
}

/// <summary>
/// StatsUI.Fetch Postfix: capped upgrades show "actual(cap)" in bold.
/// </summary>
[HarmonyPatch(typeof(StatsUI), "Fetch")]
internal static class UC_StatsUIFetchPatch
{
    private static void Postfix(StatsUI __instance) => UpgradeCap.RewriteStatsUI(__instance);
}
