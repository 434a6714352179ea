using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// Pauses the game (Time.timeScale = 0 — enemies/physics/timers freeze) while the Escape menu is open and the
/// local player is the only one in the game, so the world waits for the player. Never pauses a multiplayer game
/// with other players in it — pausing timeScale there would freeze a shared world.
///
/// Detection: MenuManager.Update Postfix checks the current menu page each frame.
/// </summary>
static class PauseOnMenu
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> MuteAudioWhilePaused;

    /// <summary>
    /// Starts at 1 so an unpause never restores a zero scale.
    /// </summary>
    private static float _preTimeScale = 1f;
    private static bool _paused;
    private static bool _mutedByUs;
    private static bool _loggedAlive;

    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Pause In Menu", "Enabled", true,
            "When you're the ONLY player (true singleplayer OR a host alone in their own lobby): freeze the game (enemies, physics, timers) while the Escape menu is open, " +
            "so the world waits for you. Turns off automatically once another player is in the game — a shared " +
            "game can't be paused by one person.");

        MuteAudioWhilePaused = cfg.Bind("Pause In Menu", "MuteAudioWhilePaused", true,
            "While paused (solo): silence the game's audio (ambient / enemy sounds). Default ON = no sound while you sit in the paused menu; " +
            "audio resumes on unpause.");

        HostGate.RegisterSpOnlyLabel("MuteAudioWhilePaused");
    }

    /// <summary>True while the Escape or Popup page is the active menu page during a running level.</summary>
    private static bool ShouldPause()
    {
        // Never pause a MULTIPLAYER game (even as host) while another player is in it — hence the presence check first.
        // A host ALONE in their own lobby is "one person" too, so that case still pauses.
        if (SemiFunc.IsMultiplayer() && OtherPlayersPresent()) return false;
        // The checks below require a running level in the Main state with no outro started.
        if (!SemiFunc.RunIsLevel()) return false;

        GameDirector gd = GameDirector.instance;
        if (gd == null || gd.currentState != GameDirector.gameState.Main) return false;
        if (gd.outroStart) return false;

        MenuManager mgr = MenuManager.instance;
        if (mgr == null || mgr.currentMenuPage == null) return false;

        MenuPageIndex pageIndex = mgr.currentMenuPage.menuPageIndex;
        // Both the Escape page and a Popup page keep the game paused.
        if (pageIndex != MenuPageIndex.Escape && pageIndex != MenuPageIndex.Popup) return false;

        // Pauses only once the page is Active, not while it is still opening or closing.
        return mgr.currentMenuPage.currentPageState == MenuPage.PageState.Active;
    }

    /// <summary>True if another player is anywhere in this game (from the synced PlayerList).</summary>
    private static bool OtherPlayersPresent()
    {
        GameDirector gd = GameDirector.instance;
        // A count above 1 means someone else is present; a host alone counts as 1.
        return gd != null && gd.PlayerList != null && gd.PlayerList.Count > 1;
    }

    /// <summary>Edge-triggered: only intervene on open/close edges so we never fight the game or other mods.</summary>
    private static void Apply()
    {
        bool shouldPause = Enabled != null && Enabled.Value && ShouldPause();

        if (shouldPause && !_paused)
        {
            // Capture BEFORE we zero it, so the restore is accurate even if something else scaled time.
            _preTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            Time.timeScale = 0f;
            _paused = true;
            // Muting follows the setting at the moment of pausing and is re-checked every frame
            // while paused.
            SetMute(MuteAudioWhilePaused != null && MuteAudioWhilePaused.Value);
            Debug("Paused — timeScale 0 (escape menu open, lone player).");
        }
        else if (!shouldPause && _paused)
        {
            Time.timeScale = _preTimeScale > 0f ? _preTimeScale : 1f;
            _paused = false;
            // Audio is always unmuted on unpause.
            SetMute(false);
            Debug("Unpaused — timeScale restored.");
        }
        else if (shouldPause && _paused)
        {
            // Keep audio in sync while paused — so toggling Mute ON mutes mid-pause (it would never apply otherwise).
            SetMute(MuteAudioWhilePaused != null && MuteAudioWhilePaused.Value);
        }
    }

    /// <summary>Flips AudioListener.pause to match the toggle. No-op if already in that state.</summary>
    private static void SetMute(bool mute)
    {
        // Writes AudioListener.pause only when the wanted state differs from what this class last
        // set.
        if (mute == _mutedByUs) return;
        AudioListener.pause = mute;
        _mutedByUs = mute;
    }

    private static void Debug(string msg)
    {
        if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
            Plugin.Log.LogInfo("[PauseOnMenu] " + msg);
    }

    /// <summary>Harmony Postfix target — runs once per MenuManager.Update, after the game's menu logic.</summary>
    internal static void Tick()
    {
        // Logs once, the first time the patch runs.
        if (!_loggedAlive)
        {
            _loggedAlive = true;
            Debug("MenuManager.Update postfix is live — pause logic is running each frame.");
        }

        try { Apply(); }
        catch
        {
            // Fail safe: never leave the game frozen from an exception — restore time and move on silently.
            if (_paused) { Time.timeScale = _preTimeScale > 0f ? _preTimeScale : 1f; _paused = false; }
            if (_mutedByUs) { AudioListener.pause = false; _mutedByUs = false; }
        }
    }
}

/// <summary>
/// Harmony Postfix on MenuManager.Update. Runs once per frame, after the game's own menu logic, so the
/// timeScale change lands in the same frame the menu opens.
/// </summary>
[HarmonyPatch(typeof(MenuManager), "Update")]
static class PauseOnMenu_MenuUpdatePatch
{
    /// <summary>
    /// Runs after MenuManager.Update every frame, so the pause follows the menu state set that same
    /// frame.
    /// </summary>
    static void Postfix() => PauseOnMenu.Tick();
}
