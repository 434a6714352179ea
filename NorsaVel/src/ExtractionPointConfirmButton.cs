/*
 * Adds a host-spawned push button to each non-shop extraction point and holds the point's success
 * countdown until a player confirms with it. Bind wires the button component's static OnPair,
 * OnConfirm and LogError hooks to this code, then hands the bundle to REPOLib; once it loads, the
 * prefab is registered as a network prefab and PrefabReady gates every ExtractionPoint patch. On
 * Start the host spawns the button, AddConfirmButtonPair fills the point-to-button map, and each
 * push reaches ConfirmExtractionPoint, which records a real-time confirm stamp. Update and
 * HaulChecker turn that stamp into the point's successDelay, state RPCs drive button visibility,
 * and RunManager.UpdateLevel clears both per-point maps.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using com.github.valrovia.ExtractionPointConfirmButton.MonoBehaviours;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using ExtractionPointConfirmButtonBundle = com.github.valrovia.ExtractionPointConfirmButton.MonoBehaviours.ConfirmButton;
using AssetBundle = UnityEngine.AssetBundle;

namespace NorsaVel.Features;

/// <summary>
/// Physical confirm button at each extraction point that has to be pushed before the
/// point will extract. The button prefab is loaded from an asset bundle next to the
/// plugin DLL, registered as a network prefab with REPOLib and spawned by the host.
/// </summary>
internal static class ExtractionPointConfirmButton
{
    // Asset bundle shipped next to NorsaVel.dll (must match the bundle name in the Unity project).
    private const string BundleFileName = "extractionpointconfirmbutton_assets";
    /// <summary>
    /// Asset name looked up inside the loaded bundle; if it differs, LoadAsset returns null, which
    /// is logged and leaves the feature off.
    /// </summary>
    private const string PrefabAssetName = "ConfirmButton";

    public static ConfigEntry<bool> EnableConfirmButton;

    /// <summary>
    /// Both are set only after a successful load and registration, in that order; a failure at any
    /// step leaves PrefabReady false.
    /// </summary>
    internal static GameObject ConfirmButtonPrefab { get; private set; }
    internal static PrefabRef ConfirmButtonPrefabRef { get; private set; }

    public static void Bind(ConfigFile cfg) // host-only: the button prefab is spawned by the host and synced to clients
    {
        EnableConfirmButton = HostGate.BindHostOnly(cfg, "Extraction - Confirm Button",
            "EnableConfirmButton", true,
            "Spawn a confirm button at each extraction point; extraction only completes once a player pushes it (after the haul goal is met).");

        // Static hooks on the button component route pairing and pushes into
        // EPCB_ExtractionPointPatch and its errors into this plugin's log.
        ExtractionPointConfirmButtonBundle.OnPair = EPCB_ExtractionPointPatch.AddConfirmButtonPair;
        ExtractionPointConfirmButtonBundle.OnConfirm = EPCB_ExtractionPointPatch.ConfirmExtractionPoint;
        ExtractionPointConfirmButtonBundle.LogError = (msg) => Plugin.Log.LogError(msg);

        LoadAssets();
    }

    private static void LoadAssets()
    {
        string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string bundlePath = Path.Combine(pluginDir, BundleFileName);
        if (!File.Exists(bundlePath))
        {
            Plugin.Log.LogError($"[ConfirmButton] AssetBundle not found at \"{bundlePath}\".");
            return;
        }
        Plugin.Log.LogInfo($"[ConfirmButton] Loading asset bundle from \"{bundlePath}\".");
        // Loading goes through REPOLib with a callback, so the prefab properties stay null until
        // OnAssetBundleLoaded has run.
        REPOLib.BundleLoader.LoadBundle(bundlePath, OnAssetBundleLoaded);
    }

    private static void OnAssetBundleLoaded(AssetBundle assetBundle)
    {
        if (assetBundle == null)
        {
            Plugin.Log.LogError("[ConfirmButton] AssetBundle loaded null.");
            return;
        }
        ConfirmButtonPrefab = assetBundle.LoadAsset<GameObject>(PrefabAssetName);
        if (ConfirmButtonPrefab == null)
        {
            Plugin.Log.LogError($"[ConfirmButton] Prefab \"{PrefabAssetName}\" not found in the asset bundle.");
            return;
        }
        // Registration yields the reference that SpawnNetworkPrefab needs; if it is null the
        // prefab property is already set, but PrefabReady stays false because the reference is
        // missing.
        PrefabRef prefabRef = NetworkPrefabs.RegisterNetworkPrefab(ConfirmButtonPrefab);
        if (prefabRef == null)
        {
            Plugin.Log.LogError("[ConfirmButton] Failed to register the confirm-button network prefab with REPOLib.");
            return;
        }
        ConfirmButtonPrefabRef = prefabRef;
        Plugin.Log.LogInfo("[ConfirmButton] Confirm-button prefab registered with REPOLib.");
    }

    /// <summary>
    /// Checked first in each of the four ExtractionPoint patches; when false they return without
    /// touching the point.
    /// </summary>
    internal static bool PrefabReady => ConfirmButtonPrefab != null && ConfirmButtonPrefabRef != null;
}

/// <summary>
/// EPCB gameplay patches on <see cref="ExtractionPoint"/>: spawning the confirm
/// button, holding extraction until it's pushed, and keeping the button's
/// visibility in step with the extraction state.
/// </summary>
[HarmonyPatch(typeof(ExtractionPoint))]
internal static class EPCB_ExtractionPointPatch
{
    /// <summary>Clear per-round state on a new level, so stale entries don't leak into the next run/level.</summary>
    internal static void Reset()
    {
        // Both maps are keyed by ExtractionPoint instances, so clearing drops the points of the
        // previous level along with their buttons and confirm times.
        ConfirmButtons.Clear();
        TimeConfirms.Clear();
    }

    internal static void ConfirmExtractionPoint(ExtractionPoint extractionPoint)
    {
        // Shop points never get a button and are ignored here and in every helper below.
        if (extractionPoint == null || extractionPoint.isShop)
            return;

        // Haul not done yet: pushing the button cancels an active point.
        if (extractionPoint.haulGoal - extractionPoint.haulCurrent > 0)
        {
            // Example: haulGoal 1000 and haulCurrent 600 leave 400 > 0, so a push on an Active
            // point sets Cancel and records no confirm time.
            if (extractionPoint.StateIs(ExtractionPoint.State.Active))
                extractionPoint.StateSet(ExtractionPoint.State.Cancel);
            return;
        }

        // Haul done and a countdown already running: pushing again cancels it.
        if (IsCountingDown(extractionPoint))
        {
            // The stamp is removed first so UpdateSuccessDelay puts the 1.5 delay back for the
            // next countdown.
            TimeConfirms.Remove(extractionPoint);
            extractionPoint.StateSet(ExtractionPoint.State.Cancel);
            return;
        }

        // Record the confirm time; the countdown may run for 2s after it.
        TimeConfirms[extractionPoint] = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Success, Surplus and Warning count as the countdown; with the haul met, any other state lets
    /// a push record a new confirm time.
    /// </summary>
    private static bool IsCountingDown(ExtractionPoint extractionPoint)
    {
        return extractionPoint.StateIs(ExtractionPoint.State.Success)
               || extractionPoint.StateIs(ExtractionPoint.State.Surplus)
               || extractionPoint.StateIs(ExtractionPoint.State.Warning);
    }

    /// <summary>
    /// A later pairing for the same point replaces the earlier button; null arguments are ignored.
    /// </summary>
    internal static void AddConfirmButtonPair(ExtractionPoint extractionPoint, ExtractionPointConfirmButtonBundle confirmButton)
    {
        if (extractionPoint != null && confirmButton != null)
            ConfirmButtons[extractionPoint] = confirmButton;
    }

    [HarmonyPatch(nameof(ExtractionPoint.Start))]
    [HarmonyPostfix]
    private static void StartPostfix(ExtractionPoint __instance)
    {
        // Visibility is applied straight after spawning so the button starts out matching the
        // point's stateSetTo.
        if (!ExtractionPointConfirmButton.PrefabReady) return;

        SpawnConfirmButtonObject(__instance);
        UpdateConfirmButtonVisibility(__instance);
    }

    [HarmonyPatch(nameof(ExtractionPoint.Update))]
    [HarmonyPostfix]
    private static void UpdatePostfix(ExtractionPoint __instance)
    {
        if (!ExtractionPointConfirmButton.PrefabReady) return;
        // Update and HaulChecker both refresh successDelay, so the value is current before
        // HaulChecker runs.
        UpdateSuccessDelay(__instance);
    }

    [HarmonyPatch(nameof(ExtractionPoint.HaulChecker))]
    [HarmonyPrefix]
    private static void HaulCheckerPrefix(ExtractionPoint __instance)
    {
        if (!ExtractionPointConfirmButton.PrefabReady) return;
        UpdateSuccessDelay(__instance);
    }

    [HarmonyPatch(nameof(ExtractionPoint.StateSetRPC))]
    [HarmonyPostfix]
    private static void StateSetRPCPostfix(ExtractionPoint __instance)
    {
        if (!ExtractionPointConfirmButton.PrefabReady) return;
        // Runs after the state RPC, so each peer holding a paired button updates it when the state
        // changes.
        UpdateConfirmButtonVisibility(__instance);
    }

    private static void SpawnConfirmButtonObject(ExtractionPoint extractionPoint)
    {
        // Only the master client or a single-player game spawns; the network prefab carries the
        // button to other peers.
        if (extractionPoint == null || extractionPoint.isShop || !SemiFunc.IsMasterClientOrSingleplayer())
            return;

        if (ExtractionPointConfirmButton.EnableConfirmButton == null || !ExtractionPointConfirmButton.EnableConfirmButton.Value)
            return;

        // The button is placed at the point's child transform named Scale, using its position and
        // rotation.
        Transform scaleTransform = extractionPoint.transform.Find("Scale");
        if (scaleTransform == null)
        {
            Plugin.Log.LogError("[ConfirmButton] Failed to spawn: extraction point 'Scale' transform is null.");
            return;
        }

        GameObject confirmButtonObject = NetworkPrefabs.SpawnNetworkPrefab(
            ExtractionPointConfirmButton.ConfirmButtonPrefabRef, scaleTransform.position, scaleTransform.rotation);
        if (confirmButtonObject == null)
        {
            Plugin.Log.LogError("[ConfirmButton] Failed to spawn confirm button: spawned GameObject is null.");
            return;
        }

        if (!confirmButtonObject.TryGetComponent<ExtractionPointConfirmButtonBundle>(out var confirmButton))
        {
            Plugin.Log.LogError("[ConfirmButton] Spawned prefab has no ConfirmButton component (asset-bundle script binding failed?).");
            return;
        }
        // SetExtractionPoint hands the point to the component; this method stores no pair itself.
        confirmButton.SetExtractionPoint(extractionPoint);
    }

    private static void UpdateSuccessDelay(ExtractionPoint extractionPoint)
    {
        // Points without an active paired button are skipped, so their successDelay stays as the
        // game set it.
        if (extractionPoint == null || extractionPoint.isShop || !HasConfirmButton(extractionPoint))
            return;

        // Example: a confirm at 100.0 s of real time gives delay 0 while realtimeSinceStartup is
        // at most 102.0, then 1.5 again; with no confirm the delay is 1.5.
        bool successDelay = true;
        if (TimeConfirms.TryGetValue(extractionPoint, out float timeConfirm)
            && Time.realtimeSinceStartup - timeConfirm <= 2.0f)
        {
            successDelay = false;
        }
        extractionPoint.successDelay = successDelay ? 1.5f : 0f;
    }

    private static bool HasConfirmButton(ExtractionPoint extractionPoint)
    {
        if (extractionPoint == null || extractionPoint.isShop)
            return false;
        // A deactivated or destroyed button counts as absent, which hands successDelay back to the
        // game.
        return ConfirmButtons.TryGetValue(extractionPoint, out var button)
               && button != null
               && button.gameObject.activeSelf;
    }

    private static void UpdateConfirmButtonVisibility(ExtractionPoint extractionPoint)
    {
        if (extractionPoint == null || extractionPoint.isShop)
            return;
        // stateSetTo, the state last requested, decides visibility.
        if (ConfirmButtons.TryGetValue(extractionPoint, out var button) && button != null)
            button.SetVisible(ShowConfirmButton(extractionPoint.stateSetTo));
    }

    /// <summary>
    /// Hidden in Idle, Extracting, Complete and TaxReturn; every other state, including Active,
    /// Cancel and the countdown states, shows the button.
    /// </summary>
    private static bool ShowConfirmButton(ExtractionPoint.State state) => state switch
    {
        ExtractionPoint.State.Idle or ExtractionPoint.State.Extracting or ExtractionPoint.State.Complete or ExtractionPoint.State.TaxReturn => false,
        _ => true,
    };

    // ExtractionPoint -> its spawned confirm button.
    internal static Dictionary<ExtractionPoint, ExtractionPointConfirmButtonBundle> ConfirmButtons { get; } = new();
    /// <summary>
    /// Real-time second of the last confirm per point; removed on a second push during the
    /// countdown and on Reset.
    /// </summary>
    private static readonly Dictionary<ExtractionPoint, float> TimeConfirms = new();
}

/// <summary>
/// Resets the confirm-button state when the game moves to a new <see cref="RunManager"/> level.
/// </summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.UpdateLevel))]
internal static class EPCB_RunManagerPatch
{
    /// <summary>
    /// Runs after every UpdateLevel call, whichever level is next.
    /// </summary>
    private static void Postfix() => EPCB_ExtractionPointPatch.Reset();
}
