using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// HOST-ONLY "return to truck" instead of destroy, for:
///   • shop ITEMS that fall into a death pit / lava / acid / the void
///   • HAULER / SCOUT vehicles that get wrecked. A fresh vehicle then appears at the truck,
///     repaired to its battery level from just BEFORE the final hit.
/// </summary>
[HarmonyPatch]
internal static class HazardItemRescue
{
    public static ConfigEntry<bool> Enabled, VehicleWrecks;

    /// <summary>Below this Y (with nothing in the cause chain) = considered lost to the void.</summary>
    internal const float VoidY = -50f;
    /// <summary>
    /// Height above the truck spawn point that a rescued object is dropped from, so it doesn't clip
    /// into the floor.
    /// </summary>
    internal const float DropHeight = 0.5f;
    /// <summary>
    /// Radius of the random horizontal offset around the truck point, so several rescued objects
    /// don't land in the same place.
    /// </summary>
    internal const float Scatter = 0.6f;

    // Last observed LIVE battery charge of each vehicle, recorded while it is still alive.
    private static readonly Dictionary<ItemVehicle, float> LastLiveBattery = new();

    /// <summary>Which hurt collider is currently running ColliderCheck (null = none).</summary>
    internal static HurtCollider CurrentHurtCollider;

    /// <summary>Cart rescue once per entity per 1s.</summary>
    private static readonly Dictionary<PhysGrabObject, float> RecentCartRescue = new();

    public static void Bind(ConfigFile cfg)
    {
        Enabled = HostGate.BindHostOnly(cfg, "Hazard Item Rescue", "ReturnLostItemsToTruck", true,
            "Host: a shop item that falls into a pit, lava, acid or out of the world is instantly sent back to the truck " +
            "instead of being destroyed. It keeps its battery charge. Valuables are not affected.");
        VehicleWrecks = HostGate.BindHostOnly(cfg, "Hazard Item Rescue", "ReturnWreckedVehiclesToTruck", true,
            "Host: when a Hauler/Scout is wrecked, it still explodes where it died, but then it respawns at the " +
            "truck, repaired to the battery it had just before the final hit, with its cargo value intact.");
    }

    // ---------------------------------------------------------------------
    // (1) shop ITEM destroyed by an environmental hazard → send it to the truck
    // ---------------------------------------------------------------------

    /// <summary>
    /// Fires when a prop is about to be destroyed.
    /// CurrentHurtCollider identifies which zone caused it (pit / lava / acid, not an enemy).
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.DestroyObject))]
    [HarmonyPrefix]
    private static bool DestroyObjectPrefix(PhysGrabObjectImpactDetector __instance)
    {
        try
        {
            // Null check first, because DestroyObject can run before Bind has created the config
            // entries.
            if (Enabled == null || !Enabled.Value) return true;

            // The rescue only runs on the host and only during a level. Clients and non-level
            // scenes always fall through to the original destroy.
            if (__instance.destroyDisable || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
                return true;                                   // vanilla handles it / host's already gone

            PhysGrabObject po = __instance.physGrabObject;
            if (po == null || po.dead) return true;            // vanilla handles it / host's already gone

            // Only objects carrying ItemAttributes count as shop items. Anything else is destroyed
            // normally.
            if (po.GetComponent<ItemAttributes>() == null)        return true;   // not a shop item
            if (po.GetComponent<ValuableObject>() != null)        return true;   // valuables are their own thing

            string why;
            // Non-null only while a HurtCollider's ColliderCheck step is running. That lets this
            // destroy be tied to the zone that caused it.
            HurtCollider hc = CurrentHurtCollider;
            // Damage from enemies, players, held objects or explosions is rejected here, so only
            // level hazards, or a fall below VoidY, lead to a rescue.
            if (hc != null && IsEnvironmentalHazard(hc))
                why = "hazard '" + PathOf(hc.transform) + "'" + (hc.deathPit ? " (deathPit)" : "");
            else if (po.transform.position.y < VoidY)
                why = "fell out of the world";
            else
                return true;

            TruckSafetySpawnPoint truck = TruckSafetySpawnPoint.instance;
            if (truck == null) return true;                           // nowhere to send it → fall back to vanilla

            // Returning false skips the original DestroyObject, so the item survives and keeps its
            // state, battery charge included.
            ReturnToTruck(po, truck.transform);
            Plugin.Log.LogInfo($"[HazardRescue] '{po.name}' {why} at {po.transform.position} → returned to truck.");
            return false;
        }
        catch (Exception e)
        {
            // Any exception falls back to the original destroy, so a failed rescue never leaves an
            // object half-handled.
            Plugin.Log.LogWarning($"[HazardRescue] failed, letting vanilla destroy: {e.Message}");
            return true;
        }
    }

    /// <summary>Drop any held/seated players, teleport to a random spot just above the truck, zero the velocity.</summary>
    private static void ReturnToTruck(PhysGrabObject po, Transform truck)
    {
        // ToList copies the grabber list first, because sending the release can change
        // playerGrabbing while the loop runs.
        foreach (PhysGrabber pg in po.playerGrabbing.ToList())
        {
            if (pg == null) continue;
            // Singleplayer releases directly. Multiplayer sends the release RPC to every client so
            // each copy drops the object.
            if (!SemiFunc.IsMultiplayer()) pg.ReleaseObjectRPC(true, 1f);
            else pg.photonView.RPC("ReleaseObjectRPC", RpcTarget.All, false, 1f, -1);
        }

        // Seats are cleared before the teleport so seated players aren't carried along with the
        // vehicle.
        ItemVehicle v = po.GetComponent<ItemVehicle>();
        if (v != null && v.seats != null)
            for (int i = 0; i < v.seats.Length; i++)
                if (v.seats[i].seatedPlayer != null) v.ClearSeat(i);

        // Example: insideUnitCircle gives a point in a radius of 1, times 0.6, so the drop lands
        // up to 0.6 units from the truck point on X and Z, 0.5 units above it.
        Vector2 scatter = UnityEngine.Random.insideUnitCircle * Scatter;
        Vector3 target = truck.position + new Vector3(scatter.x, DropHeight, scatter.y);

        po.Teleport(target, truck.rotation);
        // Velocity is only written on a non-kinematic body. Without zeroing it, the object would
        // keep the speed it had while falling into the hazard.
        if (po.rb != null && !po.rb.isKinematic)
        {
            po.rb.velocity = Vector3.zero;
            po.rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// A collider counts as environmental only when none of its parents is an enemy, player,
    /// physics object or explosion.
    /// </summary>
    private static bool IsEnvironmentalHazard(HurtCollider hc) =>
        hc.GetComponentInParent<Enemy>()            == null &&
        hc.GetComponentInParent<EnemyParent>()      == null &&
        hc.GetComponentInParent<PlayerAvatar>()     == null &&
        hc.GetComponentInParent<PhysGrabObject>()   == null &&
        hc.GetComponentInParent<ParticlePrefabExplosion>() == null;

    // ---------------------------------------------------------------------
    // (1b) carts caught in a death pit
    // ---------------------------------------------------------------------

    /// <summary>
    /// Called after a death pit's ColliderCheck step: every cart overlapping that hazard is
    /// returned to the truck.
    /// </summary>
    internal static void RescueCartsInPit(HurtCollider hc)
    {
        try
        {
            if (Enabled == null || !Enabled.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
            // This runs after every ColliderCheck step, so it repeats the host, level and hazard
            // checks that the destroy path makes.
            if (!IsEnvironmentalHazard(hc)) return;

            TruckSafetySpawnPoint truck = TruckSafetySpawnPoint.instance;
            if (truck == null) return;

            Collider[] hits;
            // The overlap query copies the collider's own shape. Half-extents are the box size
            // scaled by the world scale, halved. Example: size (2,1,4) at scale 3 gives
            // half-extents (3,1.5,6).
            if (hc.ColliderIsBox && hc.BoxCollider != null)
            {
                Transform t = hc.transform;
                Vector3 halfExtents = Vector3.Scale(t.lossyScale, hc.BoxCollider.size) * 0.5f;
                hits = Physics.OverlapBox(t.TransformPoint(hc.BoxCollider.center), halfExtents,
                                          t.rotation, (int)hc.LayerMask, QueryTriggerInteraction.Collide);
            }
            else if (hc.SphereCollider != null && hc.Collider != null)
            {
                // The sphere radius is scaled by lossyScale.x only, so the sphere is assumed to be
                // uniformly scaled.
                hits = Physics.OverlapSphere(hc.Collider.bounds.center,
                                             hc.transform.lossyScale.x * hc.SphereCollider.radius,
                                             (int)hc.LayerMask, QueryTriggerInteraction.Collide);
            }
            else return;

            foreach (Collider c in hits)
            {
                // The Phys Grab Object tag filters out level geometry and other colliders before
                // the parent lookup.
                if (c == null || !c.CompareTag("Phys Grab Object")) continue;

                PhysGrabObject po = c.GetComponentInParent<PhysGrabObject>();
                if (po == null || po.dead || po.impactDetector == null || !po.impactDetector.isCart)
                    continue;                                        // not a cart
                if (po.GetComponent<ItemAttributes>() == null)       // not a shop item
                    continue;

                // One rescue per cart per second.
                if (RecentCartRescue.TryGetValue(po, out float seen) && Time.time - seen < 1f)
                    continue;
                // Destroyed carts compare equal to null under Unity's == operator, so their
                // entries are dropped here and the dictionary doesn't grow without limit.
                RecentCartRescue.Where(kv => kv.Key == null).ToList().ForEach(kv => RecentCartRescue.Remove(kv.Key));
                RecentCartRescue[po] = Time.time;

                // Recorded here because the teleport below changes the position before it is
                // logged.
                Vector3 from = po.transform.position;                // capture before it's teleported
                ReturnToTruck(po, truck.transform);
                Plugin.Log.LogInfo($"[HazardRescue] cart '{po.name}' in death pit '{PathOf(hc.transform)}' at {from} " +
                                   $"→ returned to truck.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[HazardRescue] cart pit check failed: {e.Message}");
        }
    }

    // ---------------------------------------------------------------------
    // (2) hauler/scout wrecked → respawn at the truck repaired to pre-hit battery
    // ---------------------------------------------------------------------

    /// <summary>
    /// Remember the vehicle's last LIVE battery charge while it's still alive (at least one bar left).
    /// By the time a final hit has taken it to 0, batteryLife no longer holds that charge.
    /// Master client only.
    /// </summary>
    [HarmonyPatch(typeof(ItemVehicle), nameof(ItemVehicle.UpdateDestructionState))]
    [HarmonyPrefix]
    private static void RecordLiveBattery(ItemVehicle __instance)
    {
        ItemBattery b = __instance.itemBattery;
        if (b == null || b.batteryBars <= 0) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;        // only the host's copy drives the wreck

        // Example: 4 bars gives barSize 25, so a batteryLife of 60 rounds to bar 2. Anything under
        // 12.5 rounds to 0 and is skipped.
        float barSize = 100f / b.batteryBars;
        int   bar     = (int)Math.Round(b.batteryLife / barSize);
        if (bar < 1) return;                                          // already mid-wreck — not a live reading

        // Prune vehicles that were despawned, so the dictionary doesn't keep growing.
        if (LastLiveBattery.Count > 16 && !LastLiveBattery.ContainsKey(__instance))
            foreach (ItemVehicle dead in LastLiveBattery.Keys.Where(v => v == null).ToList())
                LastLiveBattery.Remove(dead);

        // Keeps overwriting with the newest live reading. The last value written before the fatal
        // hit is the one restored later.
        LastLiveBattery[__instance] = b.batteryLife;
    }

    [HarmonyPatch(typeof(ItemVehicle), nameof(ItemVehicle.ChangeDestructionState))]
    [HarmonyPostfix]
    private static void RescueWreck(ItemVehicle __instance, int _stateIndex)
    {
        try
        {
            if (VehicleWrecks == null || !VehicleWrecks.Value) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

            // Only the transition INTO the final state counts. `_stateIndex` is the raw array index;
            // the top state's index is (length - 1).
            if (__instance.destructionStates == null || _stateIndex != __instance.destructionStates.Length - 1) return;
            // Both the final-state index and isFullyDestroyed must hold, so intermediate damage
            // states never trigger a respawn.
            if (!__instance.isFullyDestroyed) return;

            TruckSafetySpawnPoint truck = TruckSafetySpawnPoint.instance;
            ItemBattery           battery = __instance.itemBattery;
            if (truck == null || battery == null) return;

            // The pending box explosion is cancelled so the cargo box survives the wreck and keeps
            // its value.
            __instance.valuableBoxExplosionPending = false;

            // Restore the charge it had just before the final hit (at least one bar), NOT a full tank.
            float barSize = 100f / Mathf.Max(1, battery.batteryBars);
            // If no live reading was ever recorded, the vehicle comes back with exactly one bar.
            // The clamp keeps any restored value between one bar and 100.
            float wantLife = LastLiveBattery.TryGetValue(__instance, out float lived) ? lived : barSize;
            battery.batteryLife = Mathf.Clamp(wantLife, barSize, 100f);

            // The destruction state is recomputed from the restored battery, so the vehicle leaves
            // the wrecked state before it is moved.
            __instance.ChangeDestructionState(__instance.GetDestructionStateFromBattery());

            PhysGrabObject po = __instance.physGrabObject;
            Vector3 from = po.transform.position;                // capture before ReturnToTruck moves it
            ReturnToTruck(po, truck.transform);

            float value = __instance.valuableBox != null ? __instance.valuableBox.CurrentValue : 0f;
            Plugin.Log.LogInfo($"[HazardRescue] vehicle '{po.name}' wrecked at {from} → returned to truck " +
                               $"with battery {wantLife:F0}% and ${value:F0} cargo.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[HazardRescue] vehicle rescue failed: {e.Message}");
        }
    }

    // ---------------------------------------------------------------------
    private static string PathOf(Transform t)
    {
        string p = t.name;
        // Adds at most three parent names, enough to identify the hazard in the log without
        // printing the whole hierarchy.
        for (int i = 0; i < 3 && t.parent != null; i++) { t = t.parent; p = t.name + "/" + p; }
        return p;
    }
}

/// <summary>
/// Tracks which hurt collider is currently running HurtCollider.ColliderCheck, so an item's
/// DestroyObject call can be attributed to it; after each step of a physDestroy death pit, carts in it are rescued.
/// </summary>
[HarmonyPatch]
internal static class HazardItemRescue_ColliderCheck
{
    private static System.Reflection.FieldInfo _thisField;

    static System.Reflection.MethodBase TargetMethod()
    {
        // ColliderCheck is a coroutine, so the patch targets its iterator's MoveNext. Each resume
        // of the coroutine is one step.
        var sm = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(HurtCollider), "ColliderCheck"));
        // The compiler-generated field holds the HurtCollider that owns the iterator. If it is
        // missing, the prefix just sets null.
        _thisField = AccessTools.Field(sm.DeclaringType, "<>4__this");
        return sm;
    }

    /// <summary>
    /// Set before each step so any DestroyObject call made during that step can see which collider
    /// caused it.
    /// </summary>
    static void Prefix(object __instance) => HazardItemRescue.CurrentHurtCollider = _thisField?.GetValue(__instance) as HurtCollider;

    static void Postfix()
    {
        HurtCollider hc = HazardItemRescue.CurrentHurtCollider;
        // Carts are only swept from death pits that also destroy physics objects.
        if (hc != null && hc.deathPit && hc.physDestroy) HazardItemRescue.RescueCartsInPit(hc);
    }

    // Always clear the reference, also when the step throws.
    static Exception Finalizer(Exception __exception)
    {
        // Cleared even when the step throws. Otherwise a later unrelated destroy would be blamed
        // on this collider.
        HazardItemRescue.CurrentHurtCollider = null;
        return __exception;
    }
}
