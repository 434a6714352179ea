/*
 * Turns shop items that appear in a level into haul valuables that can be sold, and patches the
 * game around that feature. After ValuableDirector finishes setting up volumes, a postfix calls
 * ShopItemsSpawnInLevel.SpawnItemsInVolumes. It then starts a coroutine that moves out-of-reach
 * items and, when VerboseLevelGen is on, a census coroutine. An item with a
 * SISL_SpawnedItemTracker waits for level generation, then gets a ValuableObject priced either
 * from its PhotonView instantiation data (multiplayer) or from LiquidateItems (singleplayer); its
 * value then shrinks as the item wears out. The other patches mark used volumes, hide map icons,
 * tint discovery graphics, keep purchase counts, limit spawn fling, add health packs from enemies,
 * and enforce a host shop rule. ShowEnemyHealth only binds display settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NorsaVel.Features
{
    // --- trackers & helpers -------------------------------------------------
    // Marks a valuable volume that a valuable spawned in.
    internal sealed class SISL_UsedVolumeTracker : MonoBehaviour { }
    // Turns a level-spawned shop item into a haul valuable.
    internal sealed class SISL_SpawnedItemTracker : MonoBehaviour
    {
        /// <summary>
        /// Must be the first element of the PhotonView instantiation data. ReadStampedDollars and
        /// SISL_ClientItemTagPatch compare against it, and ReadStampedDollars reads the dollar
        /// value from the second element.
        /// </summary>
        internal const string Marker = "NorsaVelSISL";
        private ItemAttributes _item;
        private ValuableObject _valuable;
        /// <summary>
        /// Full-condition price; Update multiplies it by the condition factor every frame.
        /// </summary>
        private int _baseDollars;
        private ItemHealthPack _healthPack;
        private ItemBattery _battery;
        /// <summary>
        /// PhysAttribute created at runtime by this tracker, so OnDestroy destroys it; a preset
        /// that came from elsewhere stays null here.
        /// </summary>
        private PhysAttribute _createdPreset;
        internal ItemAttributes Attributes => _item;
        /// <summary>
        /// Shared by every tracker so the scene is scanned at most until a match is found;
        /// ResetTemplateValuable clears it.
        /// </summary>
        private static ValuableObject _templateValuable;
        // Live trackers, for instance-name lookups.
        internal static readonly List<SISL_SpawnedItemTracker> Active = new List<SISL_SpawnedItemTracker>();
        /// <summary>
        /// Linear scan of Active for an exact instanceName match, used by
        /// SISL_ItemRemoveAccountingPatch; a null or empty name returns false at once.
        /// </summary>
        internal static bool IsSpawnedInstanceName(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName)) return false;
            for (int i = 0; i < Active.Count; i++)
            {
                SISL_SpawnedItemTracker t = Active[i];
                // The Unity null check skips destroyed trackers and items without ItemAttributes.
                if (t != null && t.Attributes != null && t.Attributes.instanceName == instanceName) return true;
            }
            return false;
        }
        internal static void ResetTemplateValuable() { _templateValuable = null; }
        /// <summary>
        /// Returns the first scene valuable that is not a tracked item and has both a durability
        /// preset and particle colors, or null when none exists; the result is cached.
        /// </summary>
        private static ValuableObject FindTemplateValuable()
        {
            if (_templateValuable != null) return _templateValuable;
            foreach (ValuableObject v in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
            {
                // Excluding tracked items keeps one converted shop item from serving as the
                // template for another.
                if (v != null && v.GetComponent<SISL_SpawnedItemTracker>() == null
                    && v.durabilityPreset != null && v.particleColors != null)
                { _templateValuable = v; break; }
            }
            return _templateValuable;
        }
        private void Awake()
        {
            _item = GetComponent<ItemAttributes>();
            // Paired with the Remove in OnDestroy, so Active holds only trackers whose objects
            // still exist.
            Active.Add(this);
            StartCoroutine(MakeHaulValuableWhenReady());
        }
        private void OnDestroy()
        {
            Active.Remove(this);
            if (_createdPreset != null) Destroy(_createdPreset);
        }
        /// <summary>
        /// Does nothing until the coroutine has set _valuable. For example, a factor of 0.5 on a
        /// base of 200 sets dollarValueCurrent to 100.
        /// </summary>
        private void Update() // shrink in the cart/truck as the item wears out
        {
            if (_valuable == null) return;
            float factor = LiquidateItems.ConditionFactor(_healthPack, _battery);
            _valuable.dollarValueCurrent = factor * _baseDollars;
        }
        // Multiplayer reads the stamped value; singleplayer prices the item itself.
        private IEnumerator MakeHaulValuableWhenReady()
        {
            // Captured once at the start, so the later branch uses the role held when the
            // coroutine began.
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            int dollars;
            // Multiplayer peers take the price only from the stamped data. In singleplayer the
            // config switch, the item type and a positive price must all pass; any failure ends
            // the coroutine without converting the item.
            if (SemiFunc.IsMultiplayer())
            {
                dollars = ReadStampedDollars();
                if (dollars <= 0) yield break;
            }
            else
            {
                if (LiquidateItems.LiquidateShopItems == null || !LiquidateItems.LiquidateShopItems.Value) yield break;
                if (!LiquidateItems.IsLiquidatableType(_item)) yield break;
                dollars = LiquidateItems.DollarValue(_item);
                if (dollars <= 0) yield break;
            }
            float t0 = 0f;
            // Waits at most about 20 seconds of frame time; after that it continues even if
            // generation has not finished.
            while ((LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) && t0 < 20f) { t0 += Time.deltaTime; yield return null; }
            // The Unity null check catches a tracker or object destroyed during the wait.
            if (this == null || gameObject == null) yield break;
            if (master)
            {
                float t1 = 0f;
                // Only the master or singleplayer also waits, up to another 20 seconds, for
                // extraction points to be fetched.
                while ((RoundDirector.instance == null || !RoundDirector.instance.extractionPointsFetched) && t1 < 20f) { t1 += Time.deltaTime; yield return null; }
                if (this == null || gameObject == null) yield break;
            }
            // Leaves objects that already carry a ValuableObject untouched, so no second one is
            // added.
            if (GetComponent<ValuableObject>() != null) yield break;
            ValuableObject vo = gameObject.AddComponent<ValuableObject>();
            vo.dollarValueOverride = dollars;
            // Copies presets from a real valuable only where the fresh component left them null;
            // pitch is always copied. Without a template they stay null.
            ValuableObject template = FindTemplateValuable();
            if (template != null)
            {
                if (vo.durabilityPreset == null) vo.durabilityPreset = template.durabilityPreset;
                if (vo.audioPreset == null) vo.audioPreset = template.audioPreset;
                if (vo.particleColors == null) vo.particleColors = template.particleColors;
                if (vo.valuePreset == null) vo.valuePreset = template.valuePreset;
                vo.audioPresetPitch = template.audioPresetPitch;
            }
            // Builds a PhysAttribute from the rigidbody's mass, or 1 when there is no rigidbody,
            // and keeps it in _createdPreset for cleanup.
            if (vo.physAttributePreset == null)
            {
                Rigidbody body = GetComponent<Rigidbody>();
                PhysAttribute preset = ScriptableObject.CreateInstance<PhysAttribute>();
                preset.mass = body != null ? body.mass : 1f;
                vo.physAttributePreset = preset;
                _createdPreset = preset;
            }
            PhysGrabObjectImpactDetector det = GetComponent<PhysGrabObjectImpactDetector>();
            // Points the impact detector at the new valuable.
            if (det != null) det.valuableObject = vo;
            // Set only after setup is done, so Update starts scaling the value only once the
            // component is complete.
            _valuable = vo; _baseDollars = dollars;
            _healthPack = GetComponentInChildren<ItemHealthPack>();
            _battery = GetComponentInChildren<ItemBattery>();
            // Only non-master peers run this call here.
            if (!master) vo.DollarValueSetLogic(); // client: work out dollarValueScaled like an extracted valuable
        }
        /// <summary>
        /// Returns data[1] when data[0] is the marker and data[1] is an int, for example
        /// {"NorsaVelSISL", 350} gives 350. A missing view, a short array, a wrong type or an
        /// exception gives 0, and the caller treats 0 as not a haul valuable.
        /// </summary>
        private int ReadStampedDollars()
        {
            try
            {
                PhotonView pv = GetComponent<PhotonView>();
                object[] d = pv != null ? pv.InstantiationData : null;
                if (d != null && d.Length >= 2 && d[0] as string == SISL_SpawnedItemTracker.Marker && d[1] is int n) return n;
            }
            catch { }
            return 0;
        }
    }

    // Mark volumes a valuable spawned in.
    [HarmonyPatch]
    internal static class SISL_ValuableDirectorSpawnPatch
    {
        /// <summary>
        /// Resolves ValuableDirector.SpawnValuable by name through reflection.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(ValuableDirector), "SpawnValuable");
        private static void Prefix(object[] __args)
        {
            // Takes the first ValuableVolume argument, whatever its position, and tags that volume
            // before the spawn runs.
            ValuableVolume used = __args.OfType<ValuableVolume>().FirstOrDefault();
            if (used != null) used.gameObject.AddComponent<SISL_UsedVolumeTracker>();
        }
    }

    // Spawn shop items once level generation has finished.
    [HarmonyPatch(typeof(ValuableDirector), "VolumesAndSwitchSetup")]
    internal static class SISL_VolumesAndSwitchSetupPatch
    {
        private static void Postfix(ValuableDirector __instance)
        {
            // Spawning comes first, so the relocation pass started next can see the items.
            ShopItemsSpawnInLevel.SpawnItemsInVolumes(__instance);
            // Relocate items that ended up out of reach.
            __instance.StartCoroutine(ShopItemsSpawnInLevel.RelocateUnreachablePass());
            // DIAGNOSTIC: census for VerboseLevelGen (default off).
            if (ShopItemsSpawnInLevel.VerboseLevelGen != null && ShopItemsSpawnInLevel.VerboseLevelGen.Value)
                __instance.StartCoroutine(ShopItemsSpawnInLevel.CensusRoutine());
        }
    }

    // Hide upgrade items and drone items from the minimap in levels.
    [HarmonyPatch(typeof(Map), "AddCustom")]
    internal static class SISL_MapAddCustomPatch
    {
        private static void Postfix(MapCustom mapCustom)
        {
            // Acts only in levels, only on objects with ItemAttributes, and only on upgrade or
            // drone items whose hide setting is on; every other case returns and keeps its icon.
            if (!SemiFunc.RunIsLevel()) return;
            if (!mapCustom.gameObject.TryGetComponent(out ItemAttributes a)) return;
            switch (a.item.itemType)
            {
                case SemiFunc.itemType.item_upgrade: if (!ShopItemsSpawnInLevel.MapHideUpgradeItems.Value) return; break;
                case SemiFunc.itemType.drone:        if (!ShopItemsSpawnInLevel.MapHideDroneItems.Value) return; break;
                default: return;
            }
            // Hides the icon by deactivating the map entity's GameObject.
            mapCustom.mapCustomEntity.gameObject.SetActive(false);
        }

    }

    // Extras once an extraction point has collected the haul.
    [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInHaulList))]
    internal static class SISL_ExtractionPointPatch
    {
        /// <summary>
        /// Runs after the haul list is destroyed.
        /// </summary>
        private static void Postfix(ExtractionPoint __instance) => ShopItemsSpawnInLevel.HandleExtractedItems(__instance);
    }

    // Tag shop items on clients from the PhotonView's instantiation marker.
    [HarmonyPatch(typeof(ItemAttributes), "Start")]
    internal static class SISL_ClientItemTagPatch
    {
        private static void Postfix(ItemAttributes __instance)
        {
            try
            {
                // Only in multiplayer, and only when no tracker exists yet, so an item is never
                // tagged twice.
                if (!SemiFunc.IsMultiplayer()) return;
                if (__instance.GetComponent<SISL_SpawnedItemTracker>() != null) return;
                PhotonView pv = __instance.GetComponent<PhotonView>();
                object[] d = pv != null ? pv.InstantiationData : null;
                // Needs only the marker. An item without a valid int price still gets the tracker,
                // but ReadStampedDollars then returns 0 and the item stays unconverted.
                if (d == null || d.Length < 1 || (d[0] as string) != SISL_SpawnedItemTracker.Marker) return;
                __instance.gameObject.AddComponent<SISL_SpawnedItemTracker>();
            }
            catch (Exception ex) { Plugin.Log.LogError("[ShopItems] client shop-item tag failed: " + ex); }
        }
    }

    // Paint the discovery graphic of level-spawned shop items blue.
    [HarmonyPatch(typeof(ValuableDiscoverGraphic), "Start")]
    internal static class SISL_DiscoverGraphicColorPatch
    {
        /// <summary>
        /// Light blue, given as normalised RGB.
        /// </summary>
        private static readonly Color ItemBlue = new Color(0.384f, 0.847f, 1f);
        private static void Postfix(ValuableDiscoverGraphic __instance)
        {
            if (__instance == null || __instance.target == null) return;
            // Tints only during the Discover state and only when the target carries a tracker, so
            // ordinary valuables keep their colour.
            if (__instance.state != ValuableDiscoverGraphic.State.Discover) return;
            if (__instance.target.GetComponent<SISL_SpawnedItemTracker>() == null) return;
            Tint(__instance.middle); Tint(__instance.topLeft); Tint(__instance.topRight); Tint(__instance.botLeft); Tint(__instance.botRight);
        }
        private static void Tint(RectTransform rt)
        {
            if (rt == null) return;
            UnityEngine.UI.Image img = rt.GetComponent<UnityEngine.UI.Image>();
            if (img == null) return;
            // Keeps the image's current alpha and replaces only the RGB.
            Color c = ItemBlue; c.a = img.color.a;
            img.color = c;
        }
    }

    // Health pack spawned from an enemy.
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    internal static class SISL_EnemyDespawnPatch
    {
        /// <summary>
        /// Records the enemy's spawned-valuable counter before Despawn; the postfix compares it
        /// with the counter afterwards.
        /// </summary>
        private static void Prefix(EnemyParent __instance, out int __state) { __state = ShopItemsSpawnInLevel.GetSpawnValuableCurrent(__instance); }
        private static void Postfix(EnemyParent __instance, int __state)
        {
            // Host or singleplayer only. A health pack is rolled only if the counter rose during
            // Despawn, meaning the despawn dropped a valuable, and the setting is on.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (ShopItemsSpawnInLevel.SpawnHealthPacksFromEnemies.Value && ShopItemsSpawnInLevel.GetSpawnValuableCurrent(__instance) > __state)
            { Plugin.Log.LogInfo("[ShopItems] Enemy " + __instance.name + " spawned a valuable; rolling health pack."); ShopItemsSpawnInLevel.SpawnHealthPackFromEnemy(__instance); }

        }
    }

    // Build the disallowed item list when the main menu opens.
    [HarmonyPatch(typeof(MainMenuOpen), "Awake")]
    internal static class SISL_MainMenuOpenPatch
    {
        /// <summary>
        /// Rebuilds the disallowed list and logs item caps each time the main menu opens.
        /// </summary>
        private static void Postfix() { ShopItemsSpawnInLevel.BuildDisallowedItems(); ShopItemsSpawnInLevel.LogItemCaps(); }
    }

    // StatsManager.ItemRemove lowers itemsPurchased for every removed item, including
    // level-spawned copies that never added to it: restore the count for those.
    [HarmonyPatch(typeof(StatsManager), "ItemRemove")]
    internal static class SISL_ItemRemoveAccountingPatch
    {
        /// <summary>
        /// Stores int.MinValue when the item is not level-spawned or the lookup fails, -1 when the
        /// key is absent, and otherwise the count before removal. The key is the text before the
        /// first '/', so "A/2" gives "A".
        /// </summary>
        private static void Prefix(string instanceName, out int __state)
        {
            __state = int.MinValue;
            try
            {
                if (StatsManager.instance == null || !SISL_SpawnedItemTracker.IsSpawnedInstanceName(instanceName)) return;
                string key = instanceName.Split('/')[0];
                __state = StatsManager.instance.itemsPurchased.TryGetValue(key, out int count) ? count : -1;
            }
            catch { __state = int.MinValue; }
        }
        private static void Postfix(string instanceName, int __state)
        {
            // A negative state covers both "not tracked" and "key absent", so only an existing
            // count is restored. For example, 3 before removal is lowered to 2 by ItemRemove and
            // written back as 3.
            if (__state < 0) return;
            try
            {
                string key = instanceName.Split('/')[0];
                StatsManager.instance.itemsPurchased[key] = __state;
            }
            catch { }
        }
    }

    // Limit spawn fling on level items; attach settle probes for VerboseLevelGen.
    [HarmonyPatch(typeof(PhysGrabObject), "Awake")]
    internal static class SISL_PhysGrabAwakePatch
    {
        private static void Postfix(PhysGrabObject __instance)
        {
            // Applies only to items and valuables, and never to carts.
            if (__instance == null || !IsSpawnPhysItem(__instance)) return;
            // Caps how fast physics pushes overlapping bodies apart, so items spawned inside each
            // other are not thrown. Each setting has its own try, so a failure in one still lets
            // the other run.
            try
            { if (ShopItemsSpawnInLevel.LimitSpawnFling != null && ShopItemsSpawnInLevel.LimitSpawnFling.Value && __instance.rb != null) __instance.rb.maxDepenetrationVelocity = ShopItemsSpawnInLevel.SpawnFlingMaxVelocity.Value; }
            catch { }
            try
            { if (ShopItemsSpawnInLevel.VerboseLevelGen != null && ShopItemsSpawnInLevel.VerboseLevelGen.Value && __instance.GetComponent<SISL_SettleProbe>() == null) __instance.gameObject.AddComponent<SISL_SettleProbe>(); }
            catch { }
        }
        /// <summary>
        /// A cart is excluded first even when it also has ItemAttributes or a ValuableObject.
        /// </summary>
        private static bool IsSpawnPhysItem(PhysGrabObject po)
        { if (po.GetComponent<PhysGrabCart>() != null) return false; return po.GetComponent<ValuableObject>() != null || po.GetComponent<ItemAttributes>() != null; }
    }

    // LEVEL-GEN DIAGNOSTIC: logs spawn/settle/peak delta; "ROSE" if newY>startY+1 or peak>startY+2.
    internal sealed class SISL_SettleProbe : MonoBehaviour
    {
        private Rigidbody _rb;
        private Vector3 _spawnPos;
        private float _peakY;
        private float _startTime;
        private bool _unlocked;
        private float _unlockTime;
        /// <summary>
        /// Starts true, so a body that is already non-kinematic counts as unlocked on its first
        /// Update.
        /// </summary>
        private bool _wasKinematic = true;

        private void Start()
        {
            _rb = GetComponent<Rigidbody>();
            _spawnPos = transform.position;
            _peakY = _spawnPos.y;
            _startTime = Time.time;
        }

        /// <summary>
        /// Two phases. Until the rigidbody turns non-kinematic the probe only watches, and it
        /// removes itself after 10 s. After that it waits until speed drops below 0.1 and 0.5 s
        /// have passed, or until 4 s pass, then logs once and removes itself. For example, spawning
        /// at y 2.0 and settling at 3.5 gives deltaY 1.5, which is flagged ROSE.
        /// </summary>
        private void Update()
        {
            if (_rb == null) { Destroy(this); return; }
            // The peak is tracked in both phases, so any rise before unlock also counts.
            if (transform.position.y > _peakY) _peakY = transform.position.y;
            if (!_unlocked)
            {
                if (_wasKinematic && !_rb.isKinematic)
                { _unlocked = true; _unlockTime = Time.time; }
                _wasKinematic = _rb.isKinematic;
                if (Time.time - _startTime > 10f) Destroy(this);
                return;
            }
            bool settled = _rb.velocity.magnitude < 0.1f && (Time.time - _unlockTime > 0.5f);
            bool timedOut = (Time.time - _unlockTime) >= 4f;
            if (!settled && !timedOut) return;
            Vector3 end = transform.position;
            float deltaY = end.y - _spawnPos.y;
            float peakDeltaY = _peakY - _spawnPos.y;
            bool rose = deltaY > 1f || peakDeltaY > 2f;
            string tag = rose ? "   <<< ROSE" : "";
            PhysGrabObject po = GetComponent<PhysGrabObject>();
            string kind = po != null ? ShopItemsSpawnInLevel.ItemKind(po) : "?";
            float rayAbove = ShopItemsSpawnInLevel.HeightAboveRoomFloor(end);
            float toTruck = ShopItemsSpawnInLevel.DistToTruck(end);
            Plugin.Log.LogInfo($"[LevelGenProbe] {kind,-13} '{gameObject.name}' " +
                $"spawn=({_spawnPos.x:F1},{_spawnPos.y:F1},{_spawnPos.z:F1}) settle=({end.x:F1},{end.y:F1},{end.z:F1}) " +
                $"deltaY={deltaY:F2} peakDeltaY={peakDeltaY:F2} toTruck={toTruck:F1} aboveFloor={rayAbove:F1}{tag}");
            Destroy(this);
        }
    }

    // Host only: a listed player who harms another player in the shop dies.
    [HarmonyPatch(typeof(SemiFunc))]
    internal static class ShopSelfDestruct
    {
        /// <summary>
        /// Comma-separated names or Steam IDs; an empty or whitespace-only value turns the rule
        /// off.
        /// </summary>
        public static ConfigEntry<string> Players;
        public static void Bind(ConfigFile cfg)
        {
            Players = cfg.Bind("Shop Rules", "SelfDestructPlayers", "",
                new ConfigDescription("Host only. Comma-separated player names (case-insensitive) and/or Steam IDs (a rename can't dodge an ID). A listed player who hurts, hits, throws or rams another player in the shop instantly dies. Empty = off.", null, new ConfigurationManagerAttributes { Browsable = false }, "HideFromREPOConfig"));
        }
        /// <summary>
        /// All four prefixes pass the acting player and the victim to Check with a label. They
        /// return nothing, so the original method always runs as well.
        /// </summary>
        [HarmonyPatch(nameof(SemiFunc.PlayerDamagingPlayerHost)), HarmonyPrefix] private static void Damage(PlayerAvatar _attacker, PlayerAvatar _victim) => Check(_attacker, _victim, "hurt");
        [HarmonyPatch(nameof(SemiFunc.PlayerShopKeeperPhysObjectHitPlayerHost)), HarmonyPrefix] private static void ObjectHit(PlayerAvatar _attacker, PlayerAvatar _victim) => Check(_attacker, _victim, "hit (object)");
        [HarmonyPatch(nameof(SemiFunc.PlayerCarryThrustHost)), HarmonyPrefix] private static void Thrown(PlayerAvatar _carrier, PlayerAvatar _victim) => Check(_carrier, _victim, "threw");
        [HarmonyPatch(nameof(SemiFunc.PlayerVehicleImpactHitPlayerHost)), HarmonyPrefix] private static void Rammed(PlayerAvatar _driver, PlayerAvatar _victim) => Check(_driver, _victim, "rammed");
        private static void Check(PlayerAvatar attacker, PlayerAvatar victim, string act)
        {
            try
            {
                // Ignores null players, self-harm and attackers who are already dead, so a dead
                // attacker is not killed again.
                if (attacker == null || victim == null || attacker == victim || attacker.deadSet) return;
                // Applies only in the shop and only on the host or in singleplayer.
                if (!SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                string list = Players?.Value;
                if (string.IsNullOrWhiteSpace(list)) return;
                string name = SemiFunc.PlayerGetName(attacker);
                string steamId = SemiFunc.PlayerGetSteamID(attacker);
                // Names match case-insensitively; IDs must match exactly, and blank entries never
                // match an ID. For example, "alice, bob" matches an attacker named "Bob".
                bool match = list.Split(',').Select(n => n.Trim()).Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase) || (n.Length > 0 && n == steamId));
                if (!match) return;
                Plugin.Log.LogInfo("[ShopRules] '" + name + "' " + act + " '" + SemiFunc.PlayerGetName(victim) + "' in the shop → self-destruct.");
                attacker.PlayerDeath(-1);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[ShopRules] check failed: " + ex.Message); }
        }
    }

    // Enemy health above enemy heads.
    internal static class ShowEnemyHealth
    {
        /// <summary>
        /// Holds the settings only; other code reads these entries.
        /// </summary>
        public static ConfigEntry<bool> ShowHealth;
        public static ConfigEntry<float> HealthFontSize;
        public static ConfigEntry<string> HealthFontColor;
        // Show HP through walls and only within range.
        public static ConfigEntry<bool> HealthThroughWalls;
        public static ConfigEntry<float> HealthShowRange;
        public static ConfigEntry<bool> ShowEnemyDamage;
        public static ConfigEntry<float> DamageFontSize;
        public static ConfigEntry<string> DamageFontHighlightColor;
        public static ConfigEntry<string> DamageFontColor;

        public static void Bind(ConfigFile cfg)
        {
            // One list restricts all three colour settings to these ten names.
            AcceptableValueList<string> colorChoices = new AcceptableValueList<string>("black", "blue", "cyan", "green", "grey", "magenta", "orange", "red", "white", "yellow");

            ShowHealth = cfg.Bind(
                "Enemy Health Display",
                "ShowEnemyHealth",
                true,
                "Show numeric enemy health text floating above enemies.");

            HealthFontSize = cfg.Bind(
                "Enemy Health Display",
                "HealthFontSize",
                15f,
                new ConfigDescription("Health text size.", new AcceptableValueRange<float>(10f, 50f)));

            HealthFontColor = cfg.Bind(
                "Enemy Health Display",
                "HealthFontColor",
                "grey",
                new ConfigDescription("Health text color.", colorChoices));

            HealthThroughWalls = cfg.Bind(
                "Enemy Health Display",
                "HealthThroughWalls",
                true,
                "NorsaVel: always show the health text even when the enemy is behind a wall (bypasses the occlusion raycast).");

            // Distance limit in metres, bounded to 1–100.
            HealthShowRange = cfg.Bind(
                "Enemy Health Display",
                "HealthShowRange",
                15f,
                new ConfigDescription(
                    "NorsaVel: only show health text for enemies within this distance (metres) of the local player.",
                    new AcceptableValueRange<float>(1f, 100f)));

            ShowEnemyDamage = cfg.Bind(
                "Enemy Damage Display",
                "ShowEnemyDamage",
                true,
                "Show floating damage number popups when an enemy is hurt.");

            DamageFontSize = cfg.Bind(
                "Enemy Damage Display",
                "DamageFontSize",
                25f,
                new ConfigDescription("Damage text size.", new AcceptableValueRange<float>(10f, 50f)));

            DamageFontHighlightColor = cfg.Bind(
                "Enemy Damage Display",
                "DamageFontHighlightColor",
                "red",
                new ConfigDescription("Damage highlight color.", colorChoices));

            DamageFontColor = cfg.Bind(
                "Enemy Damage Display",
                "DamageFontColor",
                "orange",
                new ConfigDescription("Damage text color.", colorChoices));
        }
    }

}
