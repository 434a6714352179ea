using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features;

// ===== Surplus bag into the cart (over-extraction redirect) =====
// Over-extraction spawns the surplus money at the extraction point's surplusSpawnTransform.
// This patches SpawnTaxReturn with a Harmony prefix/postfix: if a PhysGrabCart is in the point,
// the spawn transform is moved above the cart (over physGrabInCart when present) for the duration
// of the call and restored afterwards, so the surplus money lands in the cart.
internal static class SurplusIntoCart
{
    public static ConfigEntry<bool> Enabled;

    // Detection tuning. PreFilterRadius bounds which carts can be picked (closest within it wins).
    // A cart qualifies if it is inside a room volume flagged Extraction, or within NearRadius
    // horizontally with its base within VerticalTolerance of the floor below the spawn point.
    private const float PreFilterRadius = 6f;
    private const float NearRadius = 2.5f;
    private const float VerticalTolerance = 3f;
    private const float FloorRaycastMax = 40f;
    // Overlap probe around the cart's body, used to find the room volumes it touches.
    private const float CartProbeHalfXZ = 0.5f, CartProbeHalfY = 1.5f, CartProbeUp = 1f;
    // How far above the cart the surplus bag is spawned.
    private const float DropHeight = 1.2f;

    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind(
            "Extraction - Surplus Bag", "DropSurplusIntoCart", true,
            "When you over-extract and a cart is parked in the extraction point, drop the surplus " +
            "money bag straight into the cart instead of the point's center — so it lands in the " +
            "cart every time. Host-decided in multiplayer (the surplus bag is spawned by the host).");
    }

    // Returns the closest cart within PreFilterRadius (XZ) of the surplus spawn point that is either
    // inside a room volume flagged Extraction or within NearRadius with its base near the point's
    // floor. Returns null when none qualifies.
    internal static PhysGrabCart FindCartInPoint(ExtractionPoint ep)
    {
        if (ep == null || ep.surplusSpawnTransform == null) return null;
        Vector3 spawn = ep.surplusSpawnTransform.position;

        bool hasFloor = Physics.Raycast(spawn, Vector3.down, out RaycastHit floorHit,
            FloorRaycastMax, ~0, QueryTriggerInteraction.Ignore);
        // Without a floor hit the spawn height is used, but dy below is then 0, so height never
        // rules a cart out.
        float floorY = hasFloor ? floorHit.point.y : spawn.y;

        bool logDetail = EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value;
        PhysGrabCart best = null;
        // Starting at PreFilterRadius squared (36) means a cart must be within 6 m horizontally to
        // be picked, even if it sits in an Extraction volume.
        float bestSq = PreFilterRadius * PreFilterRadius;
        foreach (var c in Object.FindObjectsOfType<PhysGrabCart>())
        {
            if (c == null) continue;
            Vector3 p = c.transform.position;
            float dx = p.x - spawn.x, dz = p.z - spawn.z;
            float distSq = dx * dx + dz * dz;
            float dy = hasFloor ? Mathf.Abs(p.y - floorY) : 0f;

            // Horizontal test on squared distances: 2.5 m becomes 6.25, which avoids a square root
            // per cart.
            bool near = distSq <= NearRadius * NearRadius && !(hasFloor && dy > VerticalTolerance);
            bool volume = CartInExtractionVolume(c);
            bool qualifies = near || volume;

            if (logDetail)
                Plugin.Log.LogInfo($"[SurplusIntoCart] cart '{c.name}': horiz={Mathf.Sqrt(distSq):0.0}m, " +
                    $"dFromFloor={dy:0.0}m, near={near}, inExtractionVolume={volume} -> {qualifies} " +
                    $"(nearR={NearRadius}, preFilter={PreFilterRadius}m).");

            // The distance check runs after logging, so every cart is logged, even ones too far to
            // be chosen.
            if (distSq > bestSq) continue;   // only closer than the best so far (initial: must be within the pre-filter)
            if (!qualifies) continue;
            bestSq = distSq;
            best = c;
        }
        return best;
    }

    // Is the cart overlapping a room volume flagged Extraction? The probe box sits around the
    // cart's body and includes trigger colliders.
    internal static bool CartInExtractionVolume(PhysGrabCart cart)
    {
        if (cart == null) return false;
        // Centre 1 m above the cart origin with half height 1.5, so the box spans 0.5 m below to
        // 2.5 m above the origin and 1 m square.
        Vector3 probeCenter = cart.transform.position + Vector3.up * CartProbeUp;
        Vector3 probeHalfExtents = new Vector3(CartProbeHalfXZ, CartProbeHalfY, CartProbeHalfXZ);

        Collider[] hits = Physics.OverlapBox(
            probeCenter, probeHalfExtents, cart.transform.rotation,
            LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);
        foreach (var hit in hits)
        {
            if (hit == null) continue;
            // The collider can sit on a child of the object that holds the RoomVolume.
            var rv = hit.GetComponent<RoomVolume>() ?? hit.GetComponentInParent<RoomVolume>();
            if (rv != null && rv.Extraction) return true;
        }
        return false;
    }

    // Just above the cart's body (over physGrabInCart when present).
    internal static Vector3 CartDropPosition(PhysGrabCart cart)
    {
        // Falls back to the cart root when it has no physGrabInCart.
        Transform t = cart.physGrabInCart != null ? cart.physGrabInCart.transform : cart.transform;
        return t.position + Vector3.up * DropHeight;
    }
}

[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.SpawnTaxReturn))]
internal static class SIC_SpawnTaxReturnPatch
{
    // Moves surplusSpawnTransform above the cart for the duration of SpawnTaxReturn; the Postfix
    // restores the original position. Single-player / host only.
    private static void Prefix(ExtractionPoint __instance, out Vector3 __state)
    {
        // NaN marks "not modified": a real position always has a finite x, so the Postfix only
        // needs to test x.
        __state = new Vector3(float.NaN, 0, 0);   // sentinel = "not modified"
        try
        {
            if (SurplusIntoCart.Enabled == null || !SurplusIntoCart.Enabled.Value) return;
            // Only the host or a solo game moves the transform; elsewhere the spawn point stays
            // where the game put it.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Only when there is a surplus to pay out.
            var rd = RoundDirector.instance;
            // A zero or negative surplus leaves the spawn point untouched.
            if (rd == null || !(rd.extractionPointSurplus > 0)) return;
            var spawn = __instance.surplusSpawnTransform;
            if (spawn == null) return;

            PhysGrabCart cart = SurplusIntoCart.FindCartInPoint(__instance);
            if (cart == null) return;

            if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
            {
                Vector3 oldPos = spawn.position;
                Vector3 cartPos = cart.transform.position;
                float dist = new Vector2(cartPos.x - oldPos.x, cartPos.z - oldPos.z).magnitude;
                Plugin.Log.LogInfo($"[SurplusIntoCart] Redirecting surplus bag into cart '{cart.name}' " +
                    $"(horiz={dist:0.0}m, drop={oldPos.y - cartPos.y:0.0}m).");
            }

            // The original position is saved only after every check has passed, so the Postfix
            // restores exactly when the transform was moved.
            __state = spawn.position;
            spawn.position = SurplusIntoCart.CartDropPosition(cart);
        }
        catch
        {
            // Never let the redirect throw into the game.
            __state = new Vector3(float.NaN, 0, 0);
        }
    }

    private static void Postfix(ExtractionPoint __instance, Vector3 __state)
    {
        try
        {
            // Reached when the Prefix returned early or its catch reset the sentinel.
            if (float.IsNaN(__state.x)) return;   // Prefix didn't modify; nothing to restore
            var spawn = __instance.surplusSpawnTransform;
            // If the transform is gone by now there is nothing to put back.
            if (spawn != null) spawn.position = __state;
        }
        catch { }
    }
}
