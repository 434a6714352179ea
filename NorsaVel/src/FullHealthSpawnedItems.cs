/*
 * Keeps level-spawned items at full durability and battery for their first seconds, re-sends idle
 * battery charge to clients, and lifts the grab ray's fixed 10 m limit. A postfix on
 * PhysGrabObjectImpactDetector.Start attaches FHS_ItemFullHealth on the host to objects under a
 * SISL_SpawnedItemTracker, and that component rewrites the values each LateUpdate for two seconds
 * before removing itself. Bind also creates a persistent hidden object carrying
 * FHS_BatteryHeartbeatDriver, which every five seconds in a multiplayer level re-broadcasts each
 * idle ItemBattery's bar count. LongReachGrab is a separate transpiler on PhysGrabber.RayCheck,
 * left unapplied when its setting is off at patch time.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NorsaVel.Features;

/// <summary>
/// Items spawned by the level (upgrade/drone items, enemy health packs) get full impact
/// durability and a full battery for a short settle window after spawning. The host
/// also re-broadcasts the charge of idle battery items to clients every few seconds.
/// </summary>
internal static class FullHealthSpawnedItems
{
    public static ConfigEntry<bool> EnableFullHealthSpawned;
    public static ConfigEntry<bool> SyncIdleBatteries;

    public static void Bind(ConfigFile cfg)
    {
        EnableFullHealthSpawned = HostGate.BindHostOnly(cfg, "Full Health Spawned Items",
            "EnableFullHealthSpawned", true,
            "Set spawned level items (upgrade/drone items, enemy health packs) to max durability/battery at spawn.");
        SyncIdleBatteries = HostGate.BindHostOnly(cfg, "Full Health Spawned Items",
            "SyncIdleBatteries", true,
            "Every 5s the host re-broadcasts the charge of IDLE battery items (parked drones, holstered tools) to clients so they don't show a wrong level. " +
            "Active/charging items are skipped (they already stay in sync, and re-sending would trigger their drain sound).");

        // HideAndDontSave and DontDestroyOnLoad keep the driver out of the hierarchy and alive
        // across scene loads, so the heartbeat keeps running through level changes.
        var driver = new GameObject("NorsaVelBatterySync");
        driver.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(driver);
        driver.AddComponent<FHS_BatteryHeartbeatDriver>();
    }

    internal static void Debug(string msg)
    {
        // Output depends on EnemyValuableTweaks.EnableDebug, so this feature shares that switch
        // and logs nothing while it is unbound.
        if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
            Plugin.Log.LogDebug("[FullHealthItems] " + msg);
    }
}

/// <summary>Keeps a freshly spawned item at full durability and battery for a short settle window, then removes itself.</summary>
internal sealed class FHS_ItemFullHealth : MonoBehaviour
{
    /// <summary>
    /// Settle window in scaled seconds, counted down by Time.deltaTime in LateUpdate.
    /// </summary>
    private const float SettleSeconds = 2f;

    private PhysGrabObjectImpactDetector _impact;
    private ItemBattery _battery;
    private bool _initialised;
    private float _settle = SettleSeconds;
    /// <summary>
    /// Bar count last sent to clients; -1 means nothing has been sent, which forces one broadcast
    /// in multiplayer.
    /// </summary>
    private int _broadcastBars = -1;

    private void Awake()
    {
        _impact = GetComponent<PhysGrabObjectImpactDetector>();
        _battery = GetComponent<ItemBattery>();
    }

    private void LateUpdate()
    {
        // Only the host sets these values; on other peers the component removes itself on its
        // first LateUpdate.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            Destroy(this);
            return;
        }

        // Applied every frame of the window, so durability or charge lost in the first two seconds
        // is restored.
        ApplyFull();
        _settle -= Time.deltaTime;
        if (_settle <= 0f)
            Destroy(this);
    }

    private void ApplyFull()
    {
        if (_impact != null)
            _impact.durability = 100f;

        if (_battery != null)
        {
            // Example: 4 bars with batteryLifeInt 3 counts as changed; once 4 has been sent and
            // nothing has dropped, later frames send nothing.
            bool changed = _battery.batteryLifeInt < _battery.batteryBars || _broadcastBars != _battery.batteryBars;
            _battery.batteryLife = 100f;
            _battery.batteryLifeInt = _battery.batteryBars;
            _battery.currentBars = _battery.batteryBars;
            if (changed && SemiFunc.IsMultiplayer())
            {
                _battery.BatteryFullPercentChange(_battery.batteryBars, false);
                _broadcastBars = _battery.batteryBars;
            }
        }

        // The flag limits the debug line to one per component.
        if (!_initialised)
        {
            _initialised = true;
            FullHealthSpawnedItems.Debug("Full health applied to " + name);
        }
    }
}

/// <summary>Host-side heartbeat that re-sends the charge of idle battery items to clients.</summary>
internal sealed class FHS_BatteryHeartbeatDriver : MonoBehaviour
{
    private const float IntervalSeconds = 5f;

    private float _timer = IntervalSeconds;

    private void Update()
    {
        // The timer pauses rather than resets while any gate fails, so the first send after a gate
        // reopens can come before a full five seconds.
        if (FullHealthSpawnedItems.SyncIdleBatteries == null || !FullHealthSpawnedItems.SyncIdleBatteries.Value)
            return;
        if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        if (!SemiFunc.RunIsLevel())
            return;

        _timer -= Time.deltaTime;
        if (_timer > 0f)
            return;
        _timer = IntervalSeconds;
        ReconcileIdleBatteries();
    }

    private static void ReconcileIdleBatteries()
    {
        // Scans every active ItemBattery each beat, not only tracked spawned items.
        ItemBattery[] batteries = Object.FindObjectsOfType<ItemBattery>();
        int count = 0;
        foreach (ItemBattery battery in batteries)
        {
            if (battery == null)
                continue;
            if (battery.batteryActive || battery.isCharging)
                continue;
            // The battery's own batteryLifeInt is re-sent unchanged; nothing is refilled here.
            battery.BatteryFullPercentChange(battery.batteryLifeInt, false);
            count++;
        }
        if (count > 0)
            FullHealthSpawnedItems.Debug("Battery heartbeat reconciled " + count + " idle batteries to clients.");
    }
}

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.Start))]
internal static class FHS_ImpactDetectorStartPatch
{
    private static void Postfix(PhysGrabObjectImpactDetector __instance)
    {
        if (FullHealthSpawnedItems.EnableFullHealthSpawned == null
            || !FullHealthSpawnedItems.EnableFullHealthSpawned.Value)
            return;
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        // Only tracked spawned items; other props and level fixtures stay untouched.
        if (__instance.GetComponentInParent<SISL_SpawnedItemTracker>() == null)
            return;
        // The guard keeps a single settle component per object.
        if (__instance.GetComponent<FHS_ItemFullHealth>() == null)
            __instance.gameObject.AddComponent<FHS_ItemFullHealth>();
    }
}

/// <summary>Raises <see cref="PhysGrabber.RayCheck"/>'s 10m max grab distance to at least
/// <see cref="PhysGrabber.grabRange"/>.</summary>
[HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.RayCheck),
    new System.Type[] { typeof(bool) })]
internal static class LongReachGrab
{
    public static ConfigEntry<bool> Enabled;

    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Long Reach Grab", "Enabled", true,
            "Let your grab reach as far as your Range upgrades allow, instead of stopping at the game's 10 m limit. Takes effect on restart.");
    }

    // Bind runs before PatchAll, so with the setting off the transpiler is never applied.
    private static bool Prepare() => Enabled == null || Enabled.Value;

    // Cached once; the transpiler loads it from argument 0, the PhysGrabber instance.
    private static readonly System.Reflection.FieldInfo GrabRangeField =
        AccessTools.Field(typeof(PhysGrabber), nameof(PhysGrabber.grabRange));

    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        System.Reflection.MethodInfo mathfMax =
            AccessTools.Method(typeof(Mathf), nameof(Mathf.Max), new System.Type[] { typeof(float), typeof(float) });
        bool patched = false;
        foreach (var ci in instructions)
        {
            yield return ci;
            // Only the first float constant equal to 10 is patched; the inserted code pushes
            // grabRange and calls Mathf.Max on both, so grabRange 14 gives 14 and grabRange 6
            // keeps 10.
            if (!patched && ci.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && ci.operand is float f && f == 10f)
            {
                patched = true;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0); // this (PhysGrabber)
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, GrabRangeField);
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, mathfMax);
            }
        }
        // With no matching constant the method is emitted unchanged and only this warning is
        // logged.
        if (!patched)
            Plugin.Log.LogWarning("[LongReachGrab] maxDistance 10f not found in RayCheck — grab range left at vanilla (did the game update?).");
    }
}
