using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using REPOLib.Modules;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// Gives enemy-dropped health packs a temporary indestructibility window, and pairs a
/// protected pack with kills.
/// Shared component: <see cref="HealthPackProtector"/>.
/// </summary>
internal static class HealthPackProtection
{
    /// <summary>
    /// Compared against the game's item type enum as a raw integer.
    /// </summary>
    private const int ItemTypeHealthPack = 8;   // health pack's value in the item type enum, kept as a literal
    private const float PairMatchRadius = 4f;    // an existing untracked pack this close to a fresh kill counts as ITS drop

    public static ConfigEntry<bool> EnableHealthPackProtection;
    public static ConfigEntry<bool> HealthPackEveryKill;
    public static ConfigEntry<bool> WhiteTintWhileProtected;
    public static ConfigEntry<bool> TintEnemyPacks;
    public static ConfigEntry<bool> EmptyTanksFragile;

    public static void Bind(ConfigFile cfg)
    {
        EnableHealthPackProtection = HostGate.BindHostOnly(cfg, "Health Pack Protection", "EnableHealthPackProtection", true,
            "Give enemy-dropped health packs the same temporary indestructibility as soul orbs, and pair " +
            "a protected pack with every kill/orb.");
        HealthPackEveryKill = HostGate.BindHostOnly(cfg, "Health Pack Protection", "HealthPackEveryKill", true,
            "If ON: kills that do NOT drop a soul orb still drop one protected health pack (uncapped). " +
            "If OFF: protected packs only drop alongside soul orbs.");
        WhiteTintWhileProtected = cfg.Bind("Health Pack Protection", "WhiteTintWhileProtected", true,
            "(Client) Tint a protected health pack white while it's indestructible (visual cue like the orb). " +
            "Takes priority over the orange/yellow identity while the pack is still protected.");
        TintEnemyPacks = cfg.Bind("Health Pack Protection", "TintEnemyPacks", true,
            "(Client) Give enemy-dropped health packs a dark metallic-grey body so they're easy to tell apart from the " +
            "silvery store-bought packs. The green \"+\" and glow are left as-is. Store packs untouched.");
        EmptyTanksFragile = cfg.Bind("Health Pack Protection", "EmptyTanksFragile", true,
            "Make an EMPTY (used-up) health tank ridiculously fragile, so a light bump shatters it and clears the " +
            "spent tank out of your way. They're worth $0, so breaking them costs nothing.");
    }

    internal static void Debug(string msg)
    {
        if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
            Plugin.Log.LogDebug($"[HealthPackProtect] {msg}");
    }

    /// <summary>Idempotent — attaches <see cref="HealthPackProtector"/> if missing.</summary>
    public static void ProtectObject(GameObject go)
    {
        if (go == null) return;
        // Returning early on an existing protector makes repeat calls harmless, since duplicate
        // protectors would each reset the timers.
        if (go.GetComponent<HealthPackProtector>() != null) return;   // already handled
        // The protector only works through the impact detector, so objects without one are left
        // alone.
        if (go.GetComponent<PhysGrabObjectImpactDetector>() == null) return;
        go.AddComponent<HealthPackProtector>();
        Debug($"Protecting {go.name}");
    }

    /// <summary>Spawn the pack for the given difficulty and protect it.</summary>
    public static void SpawnProtectedPack(Vector3 position, EnemyParent.Difficulty difficulty)
    {
        // Nothing spawns when no pack is defined for this difficulty.
        if (!ShopItemsSpawnInLevel.GetHealthPackForDifficulty(difficulty, out Item item)) return;

        GameObject go = ShopItemsSpawnInLevel.SpawnItem(item, position, Quaternion.identity);
        ProtectObject(go);
        Debug($"Spawned + protected pack {item.name} at {position}");
    }

    /// <summary>
    /// Wait one frame, then protect an unprotected tracked pack within <see cref="PairMatchRadius"/>
    /// of <paramref name="position"/> if there is one; otherwise spawn a protected pack there.
    /// </summary>
    internal static IEnumerator PairPackRoutine(Vector3 position, EnemyParent.Difficulty difficulty)
    {
        // Waiting one frame gives the kill's own drop time to appear before deciding whether a new
        // pack must be spawned.
        yield return null;
        var newPack = FindUnprotectedPackNear(position);
        if (newPack != null)
        {
            ProtectObject(newPack.gameObject);
            Debug($"Paired by protecting existing pack near {position}");
        }
        else
        {
            SpawnProtectedPack(position, difficulty);
        }
    }

    /// <summary>Closest <see cref="ItemHealthPack"/> within <see cref="PairMatchRadius"/> of <paramref name="position"/> that has a spawn tracker and no HealthPackProtector yet.</summary>
    private static ItemHealthPack FindUnprotectedPackNear(Vector3 position)
    {
        ItemHealthPack best = null;
        // Distances are compared as squares to avoid a square root. Example: a 4-unit radius means
        // a limit of 16.
        float bestSqr = PairMatchRadius * PairMatchRadius;
        foreach (var p in Object.FindObjectsOfType<ItemHealthPack>(false))
        {
            if (p.GetComponent<HealthPackProtector>() != null) continue;     // already protected by us
            // Only packs that carry the spawn tracker are considered, so untracked packs nearby
            // are never claimed as the kill's drop.
            if (p.GetComponent<SISL_SpawnedItemTracker>() == null) continue; // network-confirmed only
            float sqr = (p.transform.position - position).sqrMagnitude;
            // Using <= means a pack at exactly the radius still qualifies. On an equal distance,
            // the later pack found wins.
            if (sqr <= bestSqr) { bestSqr = sqr; best = p; }
        }
        return best;
    }
}

/// <summary>
/// Keeps a pack indestructible for a while:
///   • Holds destroyDisable=true (indestructible).
///   • Timer, velocity rest, player hold and cart checks can END THIS COMPONENT EARLY,
///     handing the pack back to normal destruction.
/// </summary>
internal sealed class HealthPackProtector : MonoBehaviour
{
    private PhysGrabObjectImpactDetector _impact;
    private float _timer;
    private float _checksDelay;
    private float _grabTimer;
    private float _safeTimer;
    private float _velocityRestTimer;
    private bool  _done;

    private void Start()
    {
        _impact = GetComponent<PhysGrabObjectImpactDetector>();
        // With no impact detector there is nothing to protect, so the component removes itself.
        if (_impact == null) { Destroy(this); return; }

        // The fixed defaults apply when the shared EnemyValuableTweaks config has not been bound.
        _timer       = EnemyValuableTweaks.TimerLength        != null ? EnemyValuableTweaks.TimerLength.Value        : 10f;
        _checksDelay = EnemyValuableTweaks.AdditionalChecksDelay != null ? EnemyValuableTweaks.AdditionalChecksDelay.Value : 5f;

        _impact.destroyDisable = true;
        HealthPackTintSync.SetProtected(gameObject, true);
    }

    private void Update()
    {
        if (_done) return;
        if (_impact == null) { MakeDestructible(); return; }
        // If anything else turns destroyDisable off, the protector gives up, clears its tint and
        // leaves that setting alone.
        if (!_impact.destroyDisable) { _done = true; HealthPackTintSync.SetProtected(gameObject, false); Destroy(this); return; }   // someone else cleared it

        if (EnemyValuableTweaks.EnableTimer == null || EnemyValuableTweaks.EnableTimer.Value)
        {
            _timer -= Time.deltaTime;
            // The overall timer runs from the first frame. The other checks only start once
            // _checksDelay has run out.
            if (_timer <= 0) { MakeDestructible(); return; }
        }

        if (_checksDelay > 0) { _checksDelay -= Time.deltaTime; return; }

        if (EnemyValuableTweaks.EnableVelocityCheck == null || EnemyValuableTweaks.EnableVelocityCheck.Value)
        {
            if (_impact.rb != null)
            {
                float t = EnemyValuableTweaks.VelocityThreshold != null ? EnemyValuableTweaks.VelocityThreshold.Value : 0.5f;
                // Taking the larger of the current and previous speeds means one slow frame during
                // a bounce doesn't count as resting.
                float v = Mathf.Max(_impact.rb.velocity.sqrMagnitude, _impact.previousVelocity.sqrMagnitude);
                // Compared as squares. Example: a threshold of 0.5 means a squared speed below
                // 0.25 counts as at rest.
                if (v < t * t)
                {
                    // A rest window starts only when none is running, and any movement resets it
                    // to zero, so the pack must stay still for the whole window.
                    if (_velocityRestTimer <= 0)
                        _velocityRestTimer = EnemyValuableTweaks.VelocityRestTime != null ? EnemyValuableTweaks.VelocityRestTime.Value : 1f;
                    _velocityRestTimer -= Time.deltaTime;
                    if (_velocityRestTimer <= 0) { MakeDestructible(); return; }
                }
                else _velocityRestTimer = 0;   // pack moved again — reset the rest window
            }
        }

        if (EnemyValuableTweaks.EnablePlayerHold == null || EnemyValuableTweaks.EnablePlayerHold.Value)
        {
            if (_impact.physGrabObject != null && _impact.physGrabObject.playerGrabbing.Count > 0)
            {
                float dt = EnemyValuableTweaks.PlayerHoldTime != null ? EnemyValuableTweaks.PlayerHoldTime.Value : 1f;
                // A hold time of zero ends protection as soon as a player grabs the pack, instead
                // of arming a timer.
                if (dt == 0) { MakeDestructible(); return; }
                if (_grabTimer <= 0) _grabTimer = dt;
                _grabTimer -= Time.deltaTime;
                if (_grabTimer <= 0) { MakeDestructible(); return; }
            }
            else _grabTimer = 0;
        }

        // A null safe-area setting counts as enabled, the same as the checks above.
        if (EnemyValuableTweaks.EnableSafeAreaCheck != null && !EnemyValuableTweaks.EnableSafeAreaCheck.Value) return;
        if (_impact.inCart)
        {
            float dt = EnemyValuableTweaks.SafeAreaTime != null ? EnemyValuableTweaks.SafeAreaTime.Value : 1f;
            // A zero safe-area time ends protection as soon as the pack is in a cart.
            if (dt == 0) { MakeDestructible(); return; }
            if (_safeTimer <= 0) _safeTimer = dt;
            _safeTimer -= Time.deltaTime;
            if (_safeTimer <= 0) MakeDestructible();
        }
        else _safeTimer = 0;
    }

    private void MakeDestructible()
    {
        // _done is set first so no later Update in the same frame can run the checks again before
        // Destroy takes effect.
        _done = true;
        if (_impact != null) _impact.destroyDisable = false;   // back to normal destructibility
        HealthPackTintSync.SetProtected(gameObject, false);     // clear the protected tint
        HealthPackProtection.Debug($"Pack made destructible: {name}");
        Destroy(this);
    }
}
