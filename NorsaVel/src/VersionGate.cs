using System;
using BepInEx.Configuration;
using HarmonyLib;
using NorsaVel;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace NorsaVel.Features;

internal static class VersionGate
{
    /// <summary>Photon custom-PLAYER-property key carrying each NorsaVel user's version.</summary>
    internal const string PropKey = "JPVer";

    /// <summary>Private event code carrying the "host is incompatible" message to gated clients.</summary>
    internal const byte KickNoticeEvent = 187;

    public static ConfigEntry<bool> EnforceVersionMatch;

    private static VersionGateRunner _runner;

    /// <summary>Bind the version-gate settings and create the runner unless the gate is disabled.</summary>
    public static void Bind(ConfigFile cfg)
    {
        // Read by the runner; defaults to on, so mismatched or unmodded joiners are kicked unless
        // the player turns it off.
        EnforceVersionMatch = cfg.Bind("Version Gate", "EnforceVersionMatch", true,
            "MULTIPLAYER: require everyone in the lobby to run the SAME NorsaVel version. As host, a joining client whose NorsaVel version doesn't match yours — or who has no NorsaVel — is kicked. As a client, you leave a lobby whose host runs a different version. Turn OFF to allow mismatches (not recommended: different builds can desync spawns / values / inventory).");
        var dbg = cfg.Bind("Debug", "DisableVersionGate", false,
            "DIAGNOSTIC ONLY: skip the multiplayer version-gate entirely (no version enforcement this " +
            "session). For isolating a multiplayer connection issue — leave false normally.");
        // When the diagnostic switch is on, no runner is created, so nothing enforces versions for
        // the whole session.
        if (dbg.Value)
        {
            Plugin.Log.LogWarning("[VersionGate] DISABLED via Debug/DisableVersionGate this session.");
            return;
        }
        EnsureRunner();
    }

    private static void EnsureRunner()
    {
        // Guards against creating a second runner if Bind runs again.
        if (_runner != null) return;
        GameObject go = new GameObject("NorsaVel.VersionGate");
        // Hidden and not saved, so the runner object does not show in the scene or get written out
        // with it.
        go.hideFlags = HideFlags.HideAndDontSave;
        // Kept across scene loads so the gate keeps working through level changes.
        UnityEngine.Object.DontDestroyOnLoad(go);
        _runner = go.AddComponent<VersionGateRunner>();
    }
}
