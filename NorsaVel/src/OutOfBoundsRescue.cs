using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// Pulls any ITEM / valuable that came to rest OUTSIDE the playable area (above a ceiling, clipped into
/// geometry, out of bounds) back to the nearest alive player.
///
/// The signal is the game's "RoomVolume" physics layer: an item at rest whose position overlaps no room volume
/// counts as out of bounds. Host-only, reversible (toggle off), no game code changed. Update-only, no Harmony.
/// </summary>
static class OutOfBoundsRescue
{
    public static ConfigEntry<bool> Enabled;

    /// <summary>How often the host scans for stuck-out items.</summary>
    internal const float ScanInterval = 3f;
    /// <summary>Below this speed an item counts as at rest.</summary>
    internal const float RestSpeed = 0.6f;
    /// <summary>How long an item must look stuck (sampled at each scan) before it's rescued — never yanks a mid-throw item.</summary>
    internal const float DwellSeconds = 4f;
    /// <summary>Lift on the item above the rescue point so it doesn't spawn embedded in the player.</summary>
    internal const float DropOffset = 1.2f;

    public static void Bind(ConfigFile cfg)
    {
        Enabled = HostGate.BindHostOnly(cfg, "Out Of Bounds Rescue", "RescueStuckItems", true,
            "Host: periodically pull any item/valuable that has come to rest OUTSIDE the playable area (above a " +
            "ceiling / clipped into geometry / out of bounds) back to the nearest alive player, so nothing stays " +
            "permanently stuck and unreachable.");

        // The driver lives on a hidden object that persists across scene loads, so each Bind call
        // adds one driver for the whole session.
        var go = new GameObject("NorsaVelOOBRescue");
        go.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<OOB_Driver>();
    }

    internal static void Debug(string msg)
    {
        if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
            Plugin.Log.LogInfo("[OOBRescue] " + msg);
    }
}

sealed class OOB_Driver : MonoBehaviour
{
    /// <summary>
    /// Starts at 0, so the first eligible frame scans at once.
    /// </summary>
    float _timer;

    // Items currently detected as stuck → seconds they've stayed stuck (rescued once this exceeds DwellSeconds).
    Dictionary<PhysGrabObject, float> _stuck = new Dictionary<PhysGrabObject, float>();

    void Update()
    {
        if (OutOfBoundsRescue.Enabled == null || !OutOfBoundsRescue.Enabled.Value) return;
        // Only the host or a singleplayer game moves items, and only during a level.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

        _timer -= Time.deltaTime;
        if (_timer > 0f) return;
        _timer = OutOfBoundsRescue.ScanInterval;

        try { Scan(); }
        catch (Exception e) { Plugin.Log.LogWarning("[OOBRescue] scan failed: " + e.Message); }
    }

    void Scan()
    {
        // The list is rebuilt on every scan. An item that moves, is carried, is inside a room
        // volume or is destroyed drops out and starts counting again from zero.
        var survivors = new Dictionary<PhysGrabObject, float>();
        bool dbg = EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value;
        // The players' height is only looked up when debug output is on.
        float highestPlayer = dbg ? HighestPlayerY() : 0f;

        PhysGrabObject[] all = UnityEngine.Object.FindObjectsOfType<PhysGrabObject>();
        foreach (PhysGrabObject po in all)
        {
            if (po == null || !IsRescuableItem(po)) continue;
            // Parked off-world by the game's despawn, not actually stuck.
            if (IsParkedOffscreen(po)) continue;
            if (po.playerGrabbing != null && po.playerGrabbing.Count > 0) continue;          // being carried
            // An item without a rigidbody is never treated as stuck.
            if (po.rb == null || po.rb.velocity.magnitude > OutOfBoundsRescue.RestSpeed) continue; // still moving

            bool inside = InsideRoomVolume(po.transform.position);

            // DEBUG: list every item well above the highest alive player, with its room-volume verdict.
            if (dbg && po.transform.position.y > highestPlayer + 5f)
                OutOfBoundsRescue.Debug($"HIGH item '{po.name}' y={po.transform.position.y:F1} " +
                    $"(highestPlayerY={highestPlayer:F1}) inRoomVolume={inside} vel={po.rb.velocity.magnitude:F2} " +
                    "— " + (inside ? "NOT rescued (engine says in-bounds → tall RoomVolume)" : "rescue candidate"));

            if (inside) continue; // genuinely in a playable space — never rescue

            // Persisted-stuck watchlist: only rescue once it's sat stuck out here for the full dwell window.
            // A moving item drops off the watchlist, so a thrown item is never yanked back.
            float elapsed = _stuck.TryGetValue(po, out float prev) ? prev + OutOfBoundsRescue.ScanInterval : OutOfBoundsRescue.ScanInterval;
            // A rescued item isn't carried over. If no player was found or the teleport failed, it
            // starts counting again on the next scan.
            if (elapsed >= OutOfBoundsRescue.DwellSeconds) Rescue(po);
            else survivors[po] = elapsed;
        }

        _stuck = survivors;
    }

    /// <summary>
    /// PHYSICS indoor test through the game's OWN "RoomVolume" layer. True while a room volume intersects the
    /// point. Fail-soft on a lookup error (treat as inside → never yank a valid item).
    /// </summary>
    static bool InsideRoomVolume(Vector3 pos)
    {
        try
        {
            int mask = LayerMask.GetMask("RoomVolume");
            // A 1 m cube around the item's pivot. Trigger colliders count as hits.
            Collider[] hits = Physics.OverlapBox(pos, Vector3.one * 0.5f, Quaternion.identity, mask, QueryTriggerInteraction.Collide);
            return hits != null && hits.Length > 0;
        }
        catch { return true; } // lookup error → can't tell: treat as inside (never rescue on a failed lookup)
    }

    void Rescue(PhysGrabObject po)
    {
        Vector3 where;
        if (!TryNearestPlayer(po.transform.position, out where))
        {
            OutOfBoundsRescue.Debug($"No alive player to rescue '{po.name}' to; leaving it.");
            return;
        }
        where += Vector3.up * OutOfBoundsRescue.DropOffset;
        try
        {
            po.Teleport(where, po.transform.rotation);
            OutOfBoundsRescue.Debug($"Rescued out-of-bounds '{po.name}' to a player at {where}.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[OOBRescue] teleport failed: " + e.Message); }
    }

    /// <summary>True when the item sits near the game's despawned world-bottom (AssetManager.physDisabledPosition.y,
    /// 3000 when no AssetManager exists): parked items are not stuck, so compare y > bottom−100.</summary>
    static bool IsParkedOffscreen(PhysGrabObject po)
    {
        const float WorldBottom = 3000f;
        AssetManager am = AssetManager.instance;
        float bottom = am != null ? am.physDisabledPosition.y : WorldBottom;
        // For example, with the bottom at 3000, any item above 2900 is skipped.
        return po.transform.position.y > bottom - 100f;
    }

    /// <summary>True for a carriable gear/valuable, false for a PhysGrabCart or any other non-item.
    /// Only items are rescued, so carts/objects aren't yanked back from out-of-bounds.</summary>
    static bool IsRescuableItem(PhysGrabObject po)
    {
        // Checked first, so a cart is excluded even if it also carries item components.
        if (po.GetComponent<PhysGrabCart>() != null) return false;
        return po.GetComponent<ItemAttributes>() != null || po.GetComponent<ValuableObject>() != null;
    }

    /// <summary>World position of the nearest alive player (local player from PlayerController, others from
    /// clientPositionCurrent). Disabled and dead players are skipped. Returns false when no alive player
    /// exists — caller leaves the item.</summary>
    static bool TryNearestPlayer(Vector3 from, out Vector3 pos)
    {
        pos = default(Vector3);
        GameDirector gd = GameDirector.instance;
        if (gd == null || gd.PlayerList == null) return false;

        float best = float.MaxValue;
        bool found = false;
        foreach (PlayerAvatar p in gd.PlayerList)
        {
            if (p == null || p.isDisabled || p.deadSet) continue;
            Vector3 ppos = PlayerPos(p);
            // Squared distances give the same ordering without a square root.
            float d = (ppos - from).sqrMagnitude;
            if (d < best) { best = d; pos = ppos; found = true; }
        }
        return found;
    }

    static float HighestPlayerY()
    {
        GameDirector gd = GameDirector.instance;
        if (gd == null || gd.PlayerList == null) return 0f;
        float max = float.NegativeInfinity;
        foreach (PlayerAvatar p in gd.PlayerList)
        {
            if (p == null || p.isDisabled || p.deadSet) continue;
            float y = PlayerPos(p).y;
            if (y > max) max = y;
        }
        // Returns 0 when no alive player exists.
        return max == float.NegativeInfinity ? 0f : max;
    }

    static Vector3 PlayerPos(PlayerAvatar p)
    {
        // Host's own avatar has the freshest position in its PlayerController; teammates use the synced value.
        if (p == PlayerAvatar.instance && PlayerController.instance != null)
            return PlayerController.instance.transform.position;
        return p.clientPositionCurrent;
    }
}
