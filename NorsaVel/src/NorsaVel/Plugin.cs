/*
 * Serves as the BepInEx entry point; all of its work happens in Awake. It checks dependencies and
 * stops if a required one is missing. It then starts a background check of the game version and
 * binds every feature's config. After that it applies all Harmony patches in the assembly and
 * initialises HostGate. Config is bound before PatchAll, and HostGate.Init comes after it and
 * reuses the same Harmony instance.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using NorsaVel.Features;
namespace NorsaVel
{
    /// <summary>
    /// The three soft dependencies only order loading when present; REPOLib is enforced at runtime
    /// by Dependencies.Verify. The hard dependency stops BepInEx from loading this plugin without
    /// it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("minotro.repo.confirmbutton.companion", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "minotro.repo.norsavel";
        public const string Name = "NorsaVel";
        public const string Version = "0.2.37";
        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// Other classes log through Plugin.Log, so it stays null until Awake sets it here.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// The Harmony id equals the plugin Guid and is shared by PatchAll and HostGate's MenuLib
        /// patches.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(Guid);
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Log.LogInfo($"{Name} v{Version} loading...");
            // If a required dependency is missing, log what's needed and stop (never crash R.E.P.O.).
            if (!Dependencies.Verify(Log)) { Log.LogError("NorsaVel disabled: a required dependency is missing (see above). Install it and restart."); return; }
            // Runs as a coroutine on this plugin, so the version check waits in the background
            // while Awake continues.
            StartCoroutine(Dependencies.CheckGameVersionWhenReady(Log));
            // Configs are bound before patching so the patches see the user's values.
            UnbreakableValuables.Bind(Config);
            HighStrengthFix.Bind(Config);
            CartSpeedSync.Bind(Config);
            TextUpgradesUIScale.Bind(Config);
            EnemyValuableTweaks.Bind(Config);
            ShowEnemyHealth.Bind(Config);
            ShopItemsSpawnInLevel.Bind(Config);
            SuperScanner.Bind(Config);
            BetterTeamUpgrades.Bind(Config);
            BetterMap.Bind(Config);
            MapEnhancements.Bind(Config);
            HudCompass.Bind(Config);
            DeathHeadMapColor.Bind(Config);
            ExtractionPointConfirmButton.Bind(Config);
            LiquidateItems.Bind(Config);
            SurplusIntoCart.Bind(Config);
            HealthPackProtection.Bind(Config);
            FullHealthSpawnedItems.Bind(Config);
            UpgradeCap.Bind(Config);
            HeldItemFollow.Bind(Config);
            LongReachGrab.Bind(Config);
            OutOfBoundsRescue.Bind(Config);
            HazardItemRescue.Bind(Config);
            ShopSelfDestruct.Bind(Config);
            MultiplayerPlayerHealth.Bind(Config);
            ExtraCosmeticBoxes.Bind(Config);
            HaulerUnlimitedCargo.Bind(Config);
            PauseOnMenu.Bind(Config);
            VersionGate.Bind(Config);
            DebugStartUpgrades.Bind(Config);
            // Applies every [HarmonyPatch] class in this assembly, including the BetterMap enemy
            // spawn and despawn postfixes.
            _harmony.PatchAll();
            // Diagnostic switch: Debug/DisableHostGateDriver (default false). Skips the host gate/tint-sync driver only, to isolate a multiplayer connection stall. Leave false for normal play.
            ConfigEntry<bool> disableHostGateDriver = Config.Bind("Debug", "DisableHostGateDriver", false,
                "DIAGNOSTIC ONLY: skip the host-config sync driver + tint receiver (for isolating a multiplayer connection stall). Leave false for normal play.");
            // The switch is negated, so the driver is created only when DisableHostGateDriver is
            // false; the MenuLib greying patches are attempted either way.
            HostGate.Init(_harmony, !disableHostGateDriver.Value);
            Log.LogInfo($"{Name} v{Version} loaded.");
        }
    }
}
