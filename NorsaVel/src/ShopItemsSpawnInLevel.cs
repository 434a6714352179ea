/*
 * Adds shop items to generated levels and keeps them reachable. SpawnItemsInVolumes collects the
 * active volumes that have no SISL_UsedVolumeTracker. For each one, RandomItemSpawn rolls a chance
 * by volume type (Tiny for upgrades, Small for drones), skips occupied and, optionally, buried or
 * out-of-room volumes, and picks an item with GetRandomItemOfType. It then lowers high spots with
 * ReachableSpawnPosition and creates the object through SpawnItem, which tags every instance with
 * SISL_SpawnedItemTracker. Two coroutines wait for LevelGenerator to report Generated: one
 * teleports tracked items off unwalkable spots using the navmesh, the other only logs a census.
 * Shared state is the bound config entries plus DisallowedItems, which BuildDisallowedItems must
 * fill before any item is selected.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace NorsaVel.Features
{
    /// <summary>
    /// Static, so every field below is shared process-wide; nothing is reset between levels except
    /// the template valuable cleared in SpawnItemsInVolumes.
    /// </summary>
    internal static class ShopItemsSpawnInLevel
    {
        // Item type enum values matching the game: Drone = 0, Upgrade = 3, HealthPack = 8
        private const int ItemTypeDrone = 0;
        private const int ItemTypeUpgrade = 3;
        private const int ItemTypeHealthPack = 8;

        // ValuableVolume.Type: Tiny = upgrade spawns, Small = drone spawns
        private const int VolumeTypeUpgrade = 0;
        private const int VolumeTypeDrone = 1;

        // Config
        public static ConfigEntry<bool> SpawnUpgradeItems;
        public static ConfigEntry<bool> MapHideUpgradeItems;
        /// <summary>
        /// A percentage from 0 to 100, compared in ShouldSpawnItem against a roll from
        /// Random.Range(0f, 100f); 2.5 means about one Tiny volume in forty gets an upgrade.
        /// </summary>
        public static ConfigEntry<float> UpgradeItemSpawnChance;
        public static ConfigEntry<bool> UseShopPriceForUpgradeItems;

        public static ConfigEntry<bool> SpawnDroneItems;
        public static ConfigEntry<bool> MapHideDroneItems;
        public static ConfigEntry<float> DroneItemSpawnChance;
        public static ConfigEntry<bool> UseShopPriceForDroneItems;

        public static ConfigEntry<bool> SpawnHealthPacksFromEnemies;

        public static ConfigEntry<bool> ValidateSpawnVolumes;
        public static ConfigEntry<bool> LimitSpawnFling;
        /// <summary>
        /// Only bound and range-checked here, between 0.25 and 20 m/s; nothing in this class reads
        /// it.
        /// </summary>
        public static ConfigEntry<float> SpawnFlingMaxVelocity;
        public static ConfigEntry<bool> VerboseLevelGen;

        // Spawn-time pass: drop our items that would spawn high above their room floor.
        public static ConfigEntry<float> RelocateSpawnsAboveFloor;
        // NAV-MESH relocation pass (host-authoritative): after the level generates, any
        // upgrade/drone item that isn't on walkable ground gets moved to the nearest
        // navmesh spot.
        public static ConfigEntry<bool> RelocateToNavmesh;
        public static ConfigEntry<bool> HideUnreachableFromScanner;
        /// <summary>
        /// Read by IsHighUnreachable as the vertical threshold above the nearest navmesh point.
        /// </summary>
        public static ConfigEntry<float> HighLootReachHeight;
        /// <summary>
        /// Read by InsideWorldPosition; when it is null (not bound), the relocation still runs,
        /// because only an explicit false turns it off.
        /// </summary>
        public static ConfigEntry<bool> KeepEnemyDropsInWorld;
        /// <summary>
        /// One entry per upgrade or drone item, keyed by item name. GetRandomItemOfType reads it on
        /// every selection, so it must be built first and a toggle changed mid-session applies to
        /// the next pick.
        /// </summary>
        internal static List<ConfigEntry<bool>> DisallowedItems;

        /// <summary>
        /// Registers every setting of this feature on the given config file; it has to run before
        /// any other method here reads an entry.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            SpawnUpgradeItems = HostGate.BindHostOnly(cfg,
                "Shop Items - Upgrades",
                "SpawnUpgradeItems",
                defaultValue: true,
                "Whether upgrade items can spawn in levels.");

            // Bound straight on cfg rather than through HostGate.BindHostOnly, like the other
            // entries labeled (Client) or diagnostic.
            MapHideUpgradeItems = cfg.Bind(
                "Shop Items - Upgrades",
                "MapHideShopUpgradeItems",
                defaultValue: false,
                "(Client) Whether spawned upgrade items are hidden on the map.");

            // BepInEx clamps values outside AcceptableValueRange, so the roll threshold stays
            // within 0 to 100.
            UpgradeItemSpawnChance = HostGate.BindHostOnly(cfg,
                "Shop Items - Upgrades",
                "UpgradeItemSpawnChance",
                defaultValue: 2.5f,
                "% chance for an upgrade item to spawn per eligible volume.",
                new AcceptableValueRange<float>(0f, 100f));

            // The key UseShopPriceForItemSelection is also used in the drones section; the
            // sections differ, so the two are separate entries.
            UseShopPriceForUpgradeItems = HostGate.BindHostOnly(cfg,
                "Shop Items - Upgrades",
                "UseShopPriceForItemSelection",
                defaultValue: false,
                "If ON: cheaper upgrade items appear more often. If OFF: all upgrade items have equal chance.");

            SpawnDroneItems = HostGate.BindHostOnly(cfg,
                "Shop Items - Drones",
                "SpawnDroneItems",
                defaultValue: true,
                "Whether drone items can spawn in levels.");

            MapHideDroneItems = cfg.Bind(
                "Shop Items - Drones",
                "MapHideDroneItems",
                defaultValue: true,
                "(Client) Whether spawned drone items are hidden on the map.");

            DroneItemSpawnChance = HostGate.BindHostOnly(cfg,
                "Shop Items - Drones",
                "DroneItemsSpawnChance",
                defaultValue: 0.95f,
                "% chance for a drone item to spawn per eligible volume.",
                new AcceptableValueRange<float>(0f, 100f));

            UseShopPriceForDroneItems = HostGate.BindHostOnly(cfg,
                "Shop Items - Drones",
                "UseShopPriceForItemSelection",
                defaultValue: false,
                "If ON: cheaper drone items appear more often. If OFF: all drone items have equal chance.");

            SpawnHealthPacksFromEnemies = HostGate.BindHostOnly(cfg,
                "Shop Items - Health Packs",
                "SpawnHealthPacksFromEnemies",
                defaultValue: true,
                "Whether health packs spawn alongside an enemy's soul orb. (Dropping a pack on EVERY kill, including orb-less kills, is controlled by Health Pack Protection > HealthPackEveryKill.)");

            ValidateSpawnVolumes = HostGate.BindHostOnly(cfg,
                "Shop Items - Spawning",
                "ValidateSpawnVolumes",
                defaultValue: false,
                "Before spawning an upgrade/drone item, skip any volume that's buried in " +
                "level geometry or sits outside the playable rooms (above a ceiling / out " +
                "of bounds). Prevents spawned items ending up stuck in walls or floating " +
                "in the sky. Currently OFF to test whether it's still needed — turn it back " +
                "ON if you see spawned items in walls or up in the sky.");

            LimitSpawnFling = HostGate.BindHostOnly(cfg,
                "Shop Items - Spawning",
                "LimitSpawnFling",
                defaultValue: true,
                "Limit how hard overlapping VALUABLES/ITEMS push apart when interpenetrating, so " +
                "ones that spawned overlapping during level generation don't get flung into a pile " +
                "up high (the recurring 'items stacked in the sky' bug). This is a PERMANENT per-object " +
                "setting — it also gently separates deep pile-ups later (e.g. loot crammed at an " +
                "extraction point or a stuffed cart) — but does NOT affect grabbing, throwing, or " +
                "gravity, and never touches players/enemies/carts/the truck.");

            SpawnFlingMaxVelocity = HostGate.BindHostOnly(cfg,
                "Shop Items - Spawning",
                "SpawnFlingMaxVelocity",
                defaultValue: 1f,
                "Max separation speed (m/s) for LimitSpawnFling. Lower = gentler; 1 is a soft nudge. " +
                "Unity's default is effectively unlimited (~the cause of the fling).",
                new AcceptableValueRange<float>(0.25f, 20f));

            // ReachableSpawnPosition returns the volume position unchanged when this is 0 or
            // below.
            RelocateSpawnsAboveFloor = HostGate.BindHostOnly(cfg,
                "Shop Items - Spawning",
                "RelocateSpawnsAboveFloor",
                defaultValue: 3.5f,
                "First pass (spawn-time, best-effort): if one of our upgrade/drone items would spawn " +
                "more than this many metres above its room floor, drop it toward the floor below. " +
                "0 = off. The authoritative fix is RelocateToNavmesh below.",
                new AcceptableValueRange<float>(0f, 30f));

            RelocateToNavmesh = HostGate.BindHostOnly(cfg,
                "Shop Items - Spawning",
                "RelocateToNavmesh",
                defaultValue: true,
                "AUTHORITATIVE (host): after the level generates, teleport any of our upgrade/drone items " +
                "that aren't on reachable ground to the nearest walkable spot (using the game's navmesh) — " +
                "so found upgrades are always gettable, never stuck on an unreachable shelf. Only our " +
                "spawns; never the game's loot.");

            HideUnreachableFromScanner = cfg.Bind(
                "Shop Items - Spawning",
                "HideUnreachableFromScanner",
                defaultValue: false,
                "INACTIVE (kept only so the setting isn't orphaned). Reachability-based scanner hiding was removed — it wrongly hid reachable multi-floor items. The out-of-view problem is being solved at the spawn side instead. Toggling this does nothing.");

            // This overload takes a ConfigDescription because the range has to ride inside the
            // description object when calling cfg.Bind directly.
            HighLootReachHeight = cfg.Bind(
                "Shop Items - Spawning",
                "HighLootReachHeight",
                defaultValue: 3f,
                new ConfigDescription(
                    "(Client) Max height (metres) loot may sit ABOVE the nearest walkable ground and still show on the F " +
                    "scanner. Higher = perched loot (high shelves, above doorways) is hidden as unreachable. Vertical drop " +
                    "only, so ledges/upper floors you can climb to still show. Host/singleplayer only (the navmesh this " +
                    "measures against is baked host-side).",
                    new AcceptableValueRange<float>(1f, 15f)));

            KeepEnemyDropsInWorld = HostGate.BindHostOnly(cfg,
                "Shop Items - Spawning",
                "KeepEnemyDropsInWorld",
                defaultValue: true,
                "(Host) When a monster is thrown into a wall/ceiling and killed, its orb AND our health-pack drop can spawn beyond the geometry (unreachable). This relocates such a drop to the nearest walkable ground inside the world. Only triggers when solid geometry is actually between the drop and the floor.");

            VerboseLevelGen = cfg.Bind(
                "Debug",
                "VerboseLevelGen",
                defaultValue: false,
                "DIAGNOSTIC: for each valuable/item, log its spawn height, settle height, and how far it ROSE after physics enabled — to catch the depenetration fling behind 'items up high'. Very noisy; leave OFF for normal play.");
        }

        /// <summary>
        /// Returns false and a null item when no candidate survives filtering or the weighted draw
        /// fails; callers then skip the volume. Candidates come from
        /// StatsManager.instance.itemDictionary, so that dictionary must be loaded.
        /// </summary>
        private static bool GetRandomItemOfType(SemiFunc.itemType type, out Item item)
        {
            item = null;

            // Items without a value or with valueMin of 0 or less are dropped here, which also
            // keeps the 1/valueMin weights below finite and positive.
            var allItems = StatsManager.instance.itemDictionary.Values
                .Where(i => i.itemType == type)
                .Where(i => i.value != null && i.value.valueMin > 0)
                .Where(i => !DisallowedItems.Any(c => c.Definition.Key == i.name && !c.Value))
                .ToList();

            if (allItems.Count == 0)
            {
                Plugin.Log.LogWarning($"[ShopItems] No valid items found for type {(int)type} after filtering.");
                return false;
            }

            // Per-type toggle: upgrade(3) and drone(0) follow their own settings;
            // health packs (8) are always price-weighted.
            bool useShopPrice;
            // Switches on the int value so the same constants used elsewhere pick the branch; any
            // type other than 3 or 8 falls to the drone setting.
            switch ((int)type)
            {
                case ItemTypeUpgrade:
                    useShopPrice = UseShopPriceForUpgradeItems.Value;
                    break;
                case ItemTypeHealthPack: // 8 — healer/health packs
                    useShopPrice = true;
                    break;
                default: // 0 = shopDrone
                    useShopPrice = UseShopPriceForDroneItems.Value;
                    break;
            }

            if (useShopPrice)
            {
                // Weighted by inverse shop price: cheaper items are more likely to be chosen.
                float totalWeight = allItems.Sum(i => 1f / i.value.valueMin);
                if (totalWeight <= 0f || float.IsNaN(totalWeight) || float.IsInfinity(totalWeight))
                {
                    Plugin.Log.LogWarning($"[ShopItems] Invalid total weight {totalWeight} for type {(int)type}.");
                    return false;
                }

                // Walks the list subtracting each weight until the remainder drops to zero or
                // below. Example with the weights above: a draw of 0.0012 passes the first item
                // (0.0002 left) and stops at the second.
                var selection = UnityEngine.Random.Range(0f, totalWeight);
                foreach (var candidate in allItems)
                {
                    selection -= (1f / candidate.value.valueMin);
                    if (selection <= 0f)
                    {
                        item = candidate;
                        break;
                    }
                }

                // Float rounding can leave a tiny positive remainder after the last candidate;
                // this treats that case as no pick instead of defaulting to any item.
                if (item == null)
                {
                    Plugin.Log.LogWarning($"[ShopItems] Weighted selection for type {(int)type} ended without picking (precision issue).");
                    return false;
                }

                // The logged percentage is that item's share of the total weight, the same figure
                // as in the example above.
                float chance = (1f / item.value.valueMin) / totalWeight * 100f;
                Plugin.Log.LogInfo($"[ShopItems] Selecting {item.name} at {chance:F2}% (price-weighted) among type {(int)type}.");
                return true;
            }
            else
            {
                // Equal chance per item.
                item = allItems[UnityEngine.Random.Range(0, allItems.Count)];
                Plugin.Log.LogInfo($"[ShopItems] Selecting {item.name} at {(100f / allItems.Count):F2}% (equal chance) among type {(int)type}.");
                return true;
            }
        }

        private static bool HasValuablePropSwitch(ValuableVolume volume)
        {
            // GetComponentInParent also checks the volume's own GameObject, so a switch on the
            // volume itself or on any ancestor excludes it.
            return volume.transform.GetComponentInParent<ValuablePropSwitch>() != null;
        }

        // World box size of the volume: the game's debugValuableMeshes mesh bounds when
        // present, else a per-type fallback.
        private static Vector3 VolumeCheckSize(ValuableVolume volume)
        {
            // Picks the game's debug mesh for the volume type when one is assigned, so the box
            // checked below matches the size the game draws for that volume.
            Mesh mesh = null;
            var dbg = volume.debugValuableMeshes;
            if (dbg != null)
            {
                switch (volume.VolumeType)
                {
                    case ValuableVolume.Type.Tiny: mesh = dbg.tiny; break;
                    case ValuableVolume.Type.Small: mesh = dbg.small; break;
                    case ValuableVolume.Type.Medium: mesh = dbg.medium; break;
                    case ValuableVolume.Type.Big: mesh = dbg.big; break;
                    case ValuableVolume.Type.Wide: mesh = dbg.wide; break;
                    case ValuableVolume.Type.Tall: mesh = dbg.tall; break;
                    case ValuableVolume.Type.VeryTall: mesh = dbg.veryTall; break;
                }
            }
            // With no mesh, Tiny uses a 0.35 m cube, Small 0.5 m and Medium 0.8 m; Big, Wide, Tall
            // and VeryTall all fall back to 1 m.
            if (mesh != null) return mesh.bounds.size;
            switch (volume.VolumeType)
            {
                case ValuableVolume.Type.Tiny: return new Vector3(0.35f, 0.35f, 0.35f);
                case ValuableVolume.Type.Small: return new Vector3(0.5f, 0.5f, 0.5f);
                case ValuableVolume.Type.Medium: return new Vector3(0.8f, 0.8f, 0.8f);
                default: return Vector3.one;
            }
        }

        // True if the volume's own box is clear of level geometry (Default layer).
        private static bool VolumeClearOfGeometry(ValuableVolume volume)
        {
            // Any exception counts as clear, so a failed query never blocks a spawn on its own.
            try
            {
                var t = volume.transform;
                Vector3 size = VolumeCheckSize(volume);
                // Box in front of and above the volume origin, lifted slightly off the floor.
                Vector3 center = t.position + t.forward * (size.z * 0.5f) + t.up * (size.y * 0.5f) + Vector3.up * 0.01f;
                // OverlapBox takes half extents, hence size * 0.5; the box is centred half a size
                // forward and up, so its back-bottom face sits on the volume origin, with a 1 cm
                // lift so the floor under the volume is not counted as a hit.
                var hits = Physics.OverlapBox(center, size * 0.5f, t.rotation,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
                bool clear = hits == null || hits.Length == 0;
                // hits[0] is only read when the overlap is not clear, which means at least one
                // collider came back.
                if (!clear && EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
                    Plugin.Log.LogInfo($"[ShopItems]   {volume.VolumeType} geometry box size {size} hit " +
                                       $"{hits.Length} collider(s) — e.g. '{hits[0].gameObject.name}'.");
                return clear;
            }
            catch { return true; }
        }

        // True if the volume overlaps a RoomVolume trigger.
        private static bool VolumeInsideRoomVolume(ValuableVolume volume)
        {
            try
            {
                // RoomVolume colliders are triggers, so Collide is needed or the query would
                // ignore them; the box is a fixed 1 m cube around the volume origin regardless of
                // volume size.
                var hits = Physics.OverlapBox(volume.transform.position, Vector3.one * 0.5f,
                    volume.transform.rotation, LayerMask.GetMask("RoomVolume"),
                    QueryTriggerInteraction.Collide);
                return hits != null && hits.Length > 0;
            }
            catch { return true; }
        }

        /// <summary>
        /// Decides whether a volume gets an item and of which type. The type is set before the
        /// roll, so it can be non-null even when the method returns false; callers only use it on
        /// true.
        /// </summary>
        private static bool ShouldSpawnItem(ValuableVolume volume, out SemiFunc.itemType? type)
        {
            // default leaves type null, which is what volume types other than Tiny and Small
            // return.
            type = default;

            // Skip volumes with switchable props
            if (HasValuablePropSwitch(volume))
                return false;

            switch (volume.VolumeType)
            {
                case ValuableVolume.Type.Tiny: // upgrade item spawn roll
                {
                    if (!SpawnUpgradeItems.Value)
                        return false;

                    type = SemiFunc.itemType.item_upgrade;
                    // Unity's float Random.Range includes both ends, so a chance of 100 always
                    // passes; a chance of 2.5 passes for rolls from 0 to 2.5.
                    return UnityEngine.Random.Range(0f, 100f) <= UpgradeItemSpawnChance.Value;
                }
                case ValuableVolume.Type.Small: // drone item spawn roll
                {
                    if (!SpawnDroneItems.Value)
                        return false;

                    type = SemiFunc.itemType.drone;
                    return UnityEngine.Random.Range(0f, 100f) <= DroneItemSpawnChance.Value;
                }
            }

            // Medium, Big, Wide, Tall and VeryTall volumes never receive items from this pass.
            return false;
        }

        // Single chokepoint for spawning a shop item: instantiates it (networked in
        // multiplayer, passing its liquidation value as instantiation data) and marks
        // it as ours via SISL_SpawnedItemTracker.
        internal static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            // Every item this class creates goes through here, including enemy health packs, so
            // the tracker tag is the only thing that marks an object as one of these spawns.
            GameObject instance;
            if (SemiFunc.IsMultiplayer())
            {
                // The value stays 0 unless liquidation is on and the item is a liquidatable type;
                // then it is LiquidateItems.DollarValue for that item.
                int value = 0;
                if (LiquidateItems.LiquidateShopItems != null && LiquidateItems.LiquidateShopItems.Value
                    && LiquidateItems.IsLiquidatableType(item))
                {
                    value = LiquidateItems.DollarValue(item);
                }
                if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
                    Plugin.Log.LogInfo($"[ShopItems] Liquidation value stamped for {item.name}: ${value}.");
                // Photon hands this array to every client's instance as instantiation data; the
                // first element is a fixed marker string and the second the value computed above.
                object[] data = new object[] { "NorsaVelSISL", value };
                // The resource path is built from item.name, so the networked prefab must be
                // registered under Items/ with the same name.
                instance = PhotonNetwork.Instantiate($"Items/{item.name}", position, rotation, 0, data);
            }
            else
            {
                // Singleplayer instantiates the prefab directly with no instantiation data, so no
                // value is carried on this path.
                instance = UnityEngine.Object.Instantiate(item.prefab.Prefab, position, rotation);
            }

            // AddComponent acts on the local instance only; in multiplayer the copies on other
            // clients do not receive the tracker from this call.
            instance.AddComponent<SISL_SpawnedItemTracker>();
            return instance;
        }

        // True if a physics object (valuable/item on the PhysGrabObject layer) already
        // sits at the volume — spawning into it would make the two fling each other.
        private static bool VolumeOccupiedByPhysObject(ValuableVolume volume)
        {
            try
            {
                // A 0.3 m sphere at the volume origin on the PhysGrabObject layer only; level
                // geometry is handled separately by VolumeClearOfGeometry.
                var hits = Physics.OverlapSphere(volume.transform.position, 0.3f,
                    LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore);
                // An exception is treated as not occupied, so the spawn goes ahead when the query
                // fails.
                return hits != null && hits.Length > 0;
            }
            catch { return false; }
        }

        // If the volume sits more than RelocateSpawnsAboveFloor above its room floor, cast
        // straight down and take the highest surface at least that far below that is clear
        // of level geometry and not occupied by another valuable/item. Returns the volume's
        // own position when the pass is off, the volume is low enough, or nothing fits.
        private static Vector3 ReachableSpawnPosition(ValuableVolume volume)
        {
            // Lowers a spawn point that sits too far above its room floor and otherwise leaves it
            // where it is.
            Vector3 pos = volume.transform.position;
            float threshold = RelocateSpawnsAboveFloor != null ? RelocateSpawnsAboveFloor.Value : 0f;
            if (threshold <= 0f) return pos; // pass disabled
            float h = HeightAboveRoomFloor(pos);
            // HeightAboveRoomFloor returns -999 outside every room, so anything below -900 means
            // no room. Example: volume at y=10 with room floor at y=2 gives h=8, which exceeds the
            // default 3.5 and continues.
            if (h < -900f || h <= threshold) return pos; // in no room, or already reachable
            try
            {
                int groundMask = LayerMask.GetMask("Default");
                int physMask = LayerMask.GetMask("PhysGrabObject");

                // Starts 0.2 m above the volume so a surface it rests on is still hit, and reaches
                // h+3 m down, a bit past the room floor. With the example, the ray starts at
                // y=10.2 and is 11 m long.
                var hits = Physics.RaycastAll(pos + Vector3.up * 0.2f, Vector3.down, h + 3f,
                    groundMask, QueryTriggerInteraction.Ignore);
                if (hits == null || hits.Length == 0) return pos;
                // RaycastAll returns hits in no fixed order; sorting by descending y tries the
                // highest surface first.
                System.Array.Sort(hits, (a, b) => b.point.y.CompareTo(a.point.y));
                foreach (var hit in hits)
                {
                    // Surfaces less than the threshold below the volume are skipped. With the
                    // example, a shelf at y=7 (3 m below) is skipped and the floor at y=2 (8 m
                    // below) is tried.
                    if (pos.y - hit.point.y < threshold) continue;
                    // The candidate sits 0.4 m above the hit; the 0.3 m half-extent box below then
                    // spans from 0.1 to 0.7 m above the surface, so the surface itself is not
                    // counted.
                    Vector3 p = hit.point + Vector3.up * 0.4f;
                    // A spot that overlaps level geometry or has a physics object within 0.35 m is
                    // skipped, and the next lower surface is tried instead.
                    if (Physics.CheckBox(p, Vector3.one * 0.3f, Quaternion.identity, groundMask, QueryTriggerInteraction.Ignore))
                        continue; // overlaps level geometry
                    if (Physics.CheckSphere(p, 0.35f, physMask, QueryTriggerInteraction.Ignore))
                        continue; // resident valuable/item
                    if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
                        Plugin.Log.LogInfo($"[ShopItems] Relocated a spawn {h:F1}m up → floor at y={p.y:F1} (clear+unoccupied).");
                    return p;
                }
                return pos;
            }
            catch { return pos; }
        }

        // Returns true if an item was spawned by this call.
        private static bool RandomItemSpawn(ValuableVolume volume)
        {
            // The chance roll runs first, then the occupancy check, then the optional geometry and
            // room checks; a volume fails on the first check it misses.
            if (!ShouldSpawnItem(volume, out var type) || !type.HasValue)
                return false;

            // Never spawn onto a spot that already has a physics object: two overlapping
            // objects repel violently and get launched away from their volume.
            if (VolumeOccupiedByPhysObject(volume))
            {
                if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
                    Plugin.Log.LogInfo($"[ShopItems] Skipped a {type} volume already occupied by a phys object (would overlap → fling).");
                return false;
            }

            // When this is off, neither physics check runs and volumes are used as the game placed
            // them.
            if (ValidateSpawnVolumes.Value)
            {
                if (!VolumeClearOfGeometry(volume))
                {
                    if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
                        Plugin.Log.LogInfo($"[ShopItems] Skipped a {type} volume embedded in geometry (would spawn unobtainable).");
                    return false;
                }
                if (!VolumeInsideRoomVolume(volume))
                {
                    if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)
                        Plugin.Log.LogInfo($"[ShopItems] Skipped a {type} volume outside any RoomVolume (above ceiling / out of bounds).");
                    return false;
                }
            }

            // The item is picked only after every check has passed, so skipped volumes log no
            // selection.
            if (!GetRandomItemOfType(type.Value, out var item))
                return false;

            // The spawn uses the volume's rotation even when the position is moved to a lower
            // surface.
            var spawnAt = ReachableSpawnPosition(volume);
            SpawnItem(item, spawnAt, volume.transform.rotation);
            // Heights are recomputed for both the final spawn point and the original volume, so
            // the log shows how far ReachableSpawnPosition moved it.
            if (VerboseLevelGen != null && VerboseLevelGen.Value)
            {
                Vector3 volumePos = volume.transform.position;
                Plugin.Log.LogInfo($"[GenSpawn] OUR {type} '{item.name}' volType={(int)volume.VolumeType} " +
                    $"spawn=({spawnAt.x:F1},{spawnAt.y:F1},{spawnAt.z:F1}) aboveFloor={HeightAboveRoomFloor(spawnAt):F1} " +
                    $"toTruck={DistToTruck(spawnAt):F1} volAboveFloor={HeightAboveRoomFloor(volumePos):F1}");
            }

            return true;
        }

        internal static void SpawnItemsInVolumes(ValuableDirector director)
        {
            // Returns outside level runs, so no items are added to non-level scenes.
            if (!SemiFunc.RunIsLevel()) return;
            // Resets the tracker's template before any item is created in this pass.
            SISL_SpawnedItemTracker.ResetTemplateValuable();
            // FindObjectsOfType(false) returns active objects only. Volumes carrying
            // SISL_UsedVolumeTracker are dropped here, and the rest are checked again for prop
            // switches inside ShouldSpawnItem.
            var volumes = UnityEngine.Object.FindObjectsOfType<ValuableVolume>(false)
                .Where(volume => volume.gameObject.GetComponent<SISL_UsedVolumeTracker>() == null)
                .Where(volume => !HasValuablePropSwitch(volume))
                .ToList();

            // The upgrade and drone counts only cover Tiny and Small volumes; other types remain
            // in the list but never pass ShouldSpawnItem.
            Plugin.Log.LogInfo($"[ShopItems] {volumes.Count} candidate volumes " +
                               $"({volumes.Count(v => v.VolumeType == ValuableVolume.Type.Tiny)} upgrade, " +
                               $"{volumes.Count(v => v.VolumeType == ValuableVolume.Type.Small)} drone).");

            // Diagnostic: height above room floor of the unused volumes we fill.
            if (VerboseLevelGen != null && VerboseLevelGen.Value)
            {
                // The buckets match DumpCensus: 2 m or less, over 2 up to 4, over 4 up to 8, above
                // 8, and outside any room (the -999 sentinel).
                int uReach = 0, uLadder = 0, uClimb = 0, uHigh = 0, uOut = 0;
                foreach (var vv in volumes)
                {
                    float ha = HeightAboveRoomFloor(vv.transform.position);
                    if (ha < -900f) uOut++; else if (ha <= 2f) uReach++; else if (ha <= 4f) uLadder++; else if (ha <= 8f) uClimb++; else uHigh++;
                }
                Plugin.Log.LogInfo($"[Census] UNUSED-volume heights aboveFloor (the spots WE fill): <=2m={uReach} " +
                    $"2-4m={uLadder} 4-8m={uClimb} >8m={uHigh} notInRoom={uOut} of {volumes.Count}");
            }

            // Counts only volumes where an item was actually created, after the roll and every
            // skip check.
            int spawnedCount = 0;
            foreach (var volume in volumes)
            {
                if (RandomItemSpawn(volume)) spawnedCount++;
            }

            Plugin.Log.LogInfo($"[ShopItems] Spawned {spawnedCount} items in total.");
        }

        // NAV-MESH relocation pass (runs after the level is generated, host only).
        // Walks the items WE spawned and teleports any not sitting on walkable ground
        // to the nearest navmesh spot within 20 m.
        internal static System.Collections.IEnumerator RelocateUnreachablePass()
        {
            // Polls each frame for LevelGenerator to report Generated, giving up after about 25 s
            // of accumulated deltaTime; after a timeout the pass still continues.
            float t = 0f;
            while ((LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) && t < 25f)
            {
                t += Time.deltaTime;
                yield return null;
            }
            // Runs after the wait, so the host check below reflects the state at the moment the
            // pass would act.
            yield return new WaitForSeconds(2f); // let all spawning + physics settle

            if (!SemiFunc.IsMasterClientOrSingleplayer() || RelocateToNavmesh == null || !RelocateToNavmesh.Value)
                yield break;

            int ok = 0, moved = 0, stranded = 0;
            try
            {
                // Iterates a copy of SISL_SpawnedItemTracker.Active so the live collection can
                // change during teleports without breaking the loop; destroyed trackers compare
                // equal to null and are skipped.
                foreach (var tracker in new List<SISL_SpawnedItemTracker>(SISL_SpawnedItemTracker.Active))
                {
                    if (tracker == null) continue;
                    // Skip items parked far away (already consumed).
                    var po = tracker.GetComponent<PhysGrabObject>();
                    // Objects above y=2900 are skipped; DumpCensus uses the same cutoff.
                    if (po == null || po.transform.position.y > 2900f) continue;
                    var p = po.transform.position;

                    // A navmesh point within 1.5 m counts as reachable, matching
                    // IsOnReachableGround.
                    if (UnityEngine.AI.NavMesh.SamplePosition(p, out _, 1.5f, UnityEngine.AI.NavMesh.AllAreas))
                    { ok++; continue; } // already on reachable ground

                    // Otherwise the search widens to 20 m. Example: an item 6 m above a floor with
                    // navmesh is moved to that floor point plus 0.6 m.
                    if (UnityEngine.AI.NavMesh.SamplePosition(p, out var hit, 20f, UnityEngine.AI.NavMesh.AllAreas))
                    {
                        var dest = hit.position + Vector3.up * 0.6f; // drop onto the surface
                        try { po.Teleport(dest, po.transform.rotation); moved++; continue; }
                        catch { /* fall through to stranded */ }
                    }
                    // Reached when nothing lies within 20 m or Teleport threw; the item stays
                    // where it is.
                    stranded++;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[ShopItems] reachability pass failed: {e.Message}"); }

            // If the outer catch fired midway, these counts cover only the items processed before
            // the failure.
            Plugin.Log.LogInfo($"[ShopItems] Reachability pass: {ok} already reachable, {moved} relocated to walkable ground, {stranded} stranded (liquidate/hidden).");
        }

        // True if a NavMesh point lies within 1.5 m.
        internal static bool IsOnReachableGround(Vector3 pos)
        {
            // True when a navmesh point lies within 1.5 m. An exception returns true, so a failed
            // query never marks something unreachable.
            try { return UnityEngine.AI.NavMesh.SamplePosition(pos, out _, 1.5f, UnityEngine.AI.NavMesh.AllAreas); }
            catch { return true; } // benefit of doubt — never hide because the navmesh query failed
        }

        // True if the nearest walkable navmesh ground (within 40 m) is farther than maxDist;
        // false when no ground is found at all.
        internal static bool IsFarFromReachableGround(Vector3 pos, float maxDist = 3.5f)
        {
            try
            {
                // Uses full 3D distance, not just height. Example: nearest navmesh 5 m away with
                // the default 3.5 gives true; no navmesh within 40 m or an exception gives false.
                if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, 40f, UnityEngine.AI.NavMesh.AllAreas))
                    return Vector3.Distance(pos, hit.position) > maxDist;
                return false;
            }
            catch { return false; }
        }

        // How far `pos` is ABOVE the nearest walkable navmesh ground (positive = perched;
        // ~0 = on the floor; NaN = no ground within 40 m).
        internal static float NavDropBelow(Vector3 pos)
        {
            try
            {
                // Vertical difference only, so it turns negative when pos sits below the sampled
                // ground point; NaN also covers an exception.
                if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, 40f, UnityEngine.AI.NavMesh.AllAreas))
                    return pos.y - hit.position.y;
            }
            catch { }
            return float.NaN;
        }

        internal static bool IsHighUnreachable(Vector3 pos)
        {
            // Falls back to 3 m when the setting is not bound.
            float thr = HighLootReachHeight != null ? HighLootReachHeight.Value : 3f;
            try
            {
                if (!UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, 40f, UnityEngine.AI.NavMesh.AllAreas))
                    return false;
                // Example: loot at y=6.5 whose nearest navmesh point is at y=2 sits 4.5 m up, over
                // the default 3, so it returns true. No navmesh within 40 m, or an exception,
                // returns false.
                return (pos.y - hit.position.y) > thr; // perched above reachable ground
            }
            catch { return false; }
        }

        // `desired` is where the host would drop a valuable / spawn a pack next to an enemy.
        // If that point is not near the navmesh or not inside a room, return the nearest
        // navmesh ground instead. No-op when KeepEnemyDropsInWorld is off.
        internal static Vector3 InsideWorldPosition(Vector3 desired)
        {
            // Only an explicit false skips the check; a null entry lets the relocation run.
            if (KeepEnemyDropsInWorld != null && !KeepEnemyDropsInWorld.Value) return desired;
            try
            {
                // With no navmesh within 40 m there is nowhere to move to, so the desired point is
                // kept.
                if (!UnityEngine.AI.NavMesh.SamplePosition(desired, out var np, 40f, UnityEngine.AI.NavMesh.AllAreas))
                    return desired;
                // Both tests must pass to keep the point: within 3 m of the navmesh, and touching
                // a RoomVolume trigger with a 0.1 m half-extent box.
                bool nearNavmesh = Vector3.Distance(desired, np.position) <= 3f;
                bool insideRoom = Physics.CheckBox(desired, Vector3.one * 0.1f,
                    Quaternion.identity,
                    LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);
                if (nearNavmesh && insideRoom) return desired;
                // Example: a drop 5 m behind a wall from the nearest navmesh fails the distance
                // test and moves to that navmesh point plus 0.6 m.
                return np.position + Vector3.up * 0.6f;
            }
            catch { return desired; }
        }

        // ============================================================
        // LEVEL ITEM-GENERATION CENSUS  (diagnostic)
        // Read-only: scans the level's valuables/items after generation and logs one
        // [Census] block per level. Never moves or changes anything.
        // ============================================================

        internal static System.Collections.IEnumerator CensusRoutine()
        {
            float t = 0f;
            while ((LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) && t < 25f)
            {
                t += Time.deltaTime;
                yield return null;
            }
            // Give the whole level time to generate, spawn and settle before sampling.
            yield return new WaitForSeconds(4f);
            // Exceptions are logged whole, stack trace included, and never escape the coroutine.
            try { DumpCensus(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Census] failed: " + e); }
        }

        // ---- helpers ----

        // Truck position: prefer the level's truck path point, else the truck safety
        // spawn point, else world origin.
        internal static Vector3 TruckPosition()
        {
            // Prefers the level's truck path point, falls back to the truck safety spawn point,
            // and uses the world origin when neither exists.
            var levelGen = LevelGenerator.Instance;
            if (levelGen != null && levelGen.LevelPathTruck != null)
                return levelGen.LevelPathTruck.transform.position;
            var safetySpawn = TruckSafetySpawnPoint.instance;
            return safetySpawn != null ? safetySpawn.transform.position : Vector3.zero;
        }

        internal static float DistToTruck(Vector3 pos)
        {
            var tp = TruckPosition();
            // Horizontal distance only; height is ignored. Example: pos (3, 10, 4) with the truck
            // at the origin gives 5.
            return Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(tp.x, tp.z));
        }

        // Height above the lowest bounds of the RoomVolume triggers overlapping `pos`;
        // -999 when inside no room.
        internal static float HeightAboveRoomFloor(Vector3 pos)
        {
            // The 0.5 m half-extent box lets points up to half a metre outside a room still count
            // as in it.
            var cols = Physics.OverlapBox(pos, Vector3.one * 0.5f, Quaternion.identity,
                LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);
            if (cols == null || cols.Length == 0) return -999f;
            float floorY = float.MaxValue;
            // With overlapping rooms, the lowest bounds.min.y wins. Example: rooms starting at y=2
            // and y=6 with pos at y=7 give 5. These are bounds, so a rotated room's box may reach
            // lower than its real floor.
            foreach (var c in cols) if (c.bounds.min.y < floorY) floorY = c.bounds.min.y;
            return pos.y - floorY;
        }

        // Distance straight down to the nearest level geometry (Default layer). Big
        // number = nothing below = floating in open space.
        internal static float SurfaceBelowDist(Vector3 pos)
        {
            // Starts 5 cm above pos so an object resting on a surface still registers it, and
            // casts at most 80 m; the 999 sentinel marks no hit.
            if (Physics.Raycast(pos + Vector3.up * 0.05f, Vector3.down,
                out var hit, 80f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                return hit.distance;
            return 999f;
        }

        // Classify a PhysGrabObject by our own spawn tracker, else by its components.
        internal static string ItemKind(PhysGrabObject po)
        {
            // The tracker is checked first, so this class's spawns are labeled OUR-... even though
            // they also carry ItemAttributes. A tracked object without ItemAttributes gets type -1
            // and becomes OUR-item.
            if (po.GetComponent<SISL_SpawnedItemTracker>() != null)
            {
                var ia = po.GetComponent<ItemAttributes>();
                int t = ia != null && ia.item != null ? (int)ia.item.itemType : -1;
                if (t == ItemTypeUpgrade) return "OUR-upgrade";   // type 3
                if (t == ItemTypeDrone) return "OUR-drone";       // type 0
                if (t == ItemTypeHealthPack) return "OUR-healthpk"; // type 8 — our own drops
                return "OUR-item";
            }
            // For untracked objects, ValuableObject is tested before ItemAttributes, so an object
            // with both counts as a valuable.
            if (po.GetComponent<ValuableObject>() != null) return "vanilla-valu";
            if (po.GetComponent<ItemAttributes>() != null) return "vanilla-item";
            return "other";
        }

        // Level pickups only: valuables + items, excluding carts.
        internal static bool IsLevelItem(PhysGrabObject po)
        {
            // Carts are rejected before the component checks, so a cart carrying ItemAttributes is
            // still excluded.
            if (po.GetComponent<PhysGrabCart>() != null) return false; // EXCLUDE carts
            return po.GetComponent<ValuableObject>() != null || po.GetComponent<ItemAttributes>() != null;
        }

        private static void DumpCensus()
        {
            // Read-only: it collects level pickups, buckets them by kind and height, then logs one
            // line per item sorted by horizontal distance to the truck.
            var tp = TruckPosition();
            var items = new List<PhysGrabObject>();
            // Objects above y=2900 are left out, the same cutoff the relocation pass treats as
            // parked.
            foreach (var po in Object.FindObjectsOfType<PhysGrabObject>())
                if (po != null && IsLevelItem(po) && po.transform.position.y < 2900f) items.Add(po);

            var byKind = new Dictionary<string, int>();
            int reach = 0, jump = 0, high = 0, veryHigh = 0, noroom = 0;
            foreach (var po in items)
            {
                string k = ItemKind(po);
                // TryGetValue gives 1 on the first sighting of a kind and adds one after that.
                byKind[k] = byKind.TryGetValue(k, out var c0) ? c0 + 1 : 1;
                // The bucket edges are inclusive at the top: exactly 2 m is reachable, exactly 4 m
                // jumpable.
                float ha = HeightAboveRoomFloor(po.transform.position);
                if (ha < -900f) noroom++;
                else if (ha <= 2f) reach++;      // reachable: on the floor / a low step
                else if (ha <= 4f) jump++;       // jumpable
                else if (ha <= 8f) high++;       // climb target
                else veryHigh++;                 // very high
            }

            Plugin.Log.LogInfo($"========== [Census] LEVEL ITEM-GENERATION REPORT ==========");
            Plugin.Log.LogInfo($"[Census] truck=({tp.x:F1},{tp.y:F1},{tp.z:F1})  totalLevelItems={items.Count}");
            Plugin.Log.LogInfo($"[Census] byKind: {string.Join(", ", byKind.Select(kv => $"{kv.Key}={kv.Value}"))}");
            Plugin.Log.LogInfo($"[Census] heightAboveFloor: reachable(<=2m)={reach}  jumpable(2-4m)={jump}  " +
                               $"high(4-8m)={high}  veryHigh(>8m)={veryHigh}  notInAnyRoom={noroom}");
            Plugin.Log.LogInfo($"[Census] --- ALL {items.Count} items, nearest-to-truck first ---");

            // The comparer recomputes DistToTruck on every comparison; the truck position is read
            // again each time.
            items.Sort((a, b) => DistToTruck(a.transform.position).CompareTo(DistToTruck(b.transform.position)));
            foreach (var po in items)
            {
                var p = po.transform.position;
                float ha = HeightAboveRoomFloor(p);
                float d = DistToTruck(p);
                float below = SurfaceBelowDist(p);
                // HIGH matches everything over 4 m, so it covers both the high and very high
                // buckets above.
                string flag = ha < -900f ? "NO-ROOM" : (ha > 4f ? "HIGH" : "ok");
                Plugin.Log.LogInfo($"[Census]  {ItemKind(po),-13} {StripClone(po.name),-40} " +
                    $"pos=({p.x,6:F1},{p.y,6:F1},{p.z,6:F1}) toTruck={d,6:F1} aboveFloor={ha,6:F1} " +
                    $"surfBelow={below,5:F1} [{flag}]");
            }
            Plugin.Log.LogInfo($"========== [Census] END ==========");
        }

        /// <summary>
        /// A null name prints as a question mark, so the log line still formats.
        /// </summary>
        private static string StripClone(string n) => n != null ? n.Replace("(Clone)", "") : "?";

        // ============================================================
        // HEALTH PACK FROM ENEMY
        // ============================================================
        // The orb value the enemy would drop, or 0 when it has no health component.
        internal static int GetSpawnValuableCurrent(EnemyParent enemyParent)
        {
            // Returns 0 for a null parent, a missing enemy, or an enemy without health.
            var enemy = (enemyParent != null) ? enemyParent.Enemy : null;
            if (enemy == null || !enemy.HasHealth || enemy.Health == null) return 0;
            return enemy.Health.spawnValuableCurrent;
        }

        // Picks a health pack by enemy difficulty: packs are sorted by heal amount and the
        // difficulty (0..2) is mapped across that list. Returns false when no pack exists.
        internal static bool GetHealthPackForDifficulty(EnemyParent.Difficulty difficulty, out Item item)
        {
            item = null;
            if (StatsManager.instance == null) return false;

            // Each candidate is paired with the heal amount read from its prefab's ItemHealthPack,
            // including inactive children. Health-pack items without that component are left out.
            var packs = new List<KeyValuePair<int, Item>>();
            foreach (var kv in StatsManager.instance.itemDictionary)
            {
                var it = kv.Value;
                if (it == null || it.itemType != SemiFunc.itemType.healthPack || it.prefab == null) continue;
                if (it.prefab.Prefab == null) continue;
                var pack = it.prefab.Prefab.GetComponentInChildren<ItemHealthPack>(true);
                if (pack == null) continue; // not actually a heal item
                packs.Add(new KeyValuePair<int, Item>(pack.healAmount, it));
            }
            if (packs.Count == 0) return false;

            // Sort weakest→strongest; Difficulty 0 → weakest, 2 → strongest.
            packs.Sort((a, b) => a.Key.CompareTo(b.Key));
            // The enum's integer value is clamped to 0..2, so any value above 2 maps to the
            // strongest pack.
            int idx = Mathf.Clamp((int)difficulty, 0, 2);
            // Maps difficulty linearly across the sorted list. Example: with 3 packs, 1 gives
            // index 1; with 2 packs, 1 gives 0.5, which Mathf.RoundToInt rounds to even, so 0;
            // with 1 pack every difficulty gives 0. List.Sort is not stable, so the order among
            // equal heal amounts is not fixed.
            int pick = Mathf.Clamp(Mathf.RoundToInt((idx / 2f) * (packs.Count - 1)), 0, packs.Count - 1);
            item = packs[pick].Value;
            Plugin.Log.LogInfo($"[ShopItems] Health pack for Difficulty{idx + 1}: {item.name} (heal {packs[pick].Key}).");
            return true;
        }

        internal static void SpawnHealthPackFromEnemy(EnemyParent enemyParent)
        {
            // A null parent is treated as Difficulty1.
            var difficulty = (enemyParent != null) ? enemyParent.difficulty : EnemyParent.Difficulty.Difficulty1;
            if (!GetHealthPackForDifficulty(difficulty, out var item))
                return;

            // Goes through SpawnItem, so the pack gets the spawn tracker like level-spawned items.
            // This method does not read SpawnHealthPacksFromEnemies itself.
            SpawnItem(item, EnemyPackSpawnPosition(enemyParent), Quaternion.identity);
        }

        internal static Vector3 EnemyPackSpawnPosition(EnemyParent enemyParent)
        {
            // Anchor priority: the enemy's custom valuable spawn transform, then its center
            // transform, then the parent's own position, and the world origin if there is no
            // parent.
            var enemy = (enemyParent != null) ? enemyParent.Enemy : null;
            var anchor = (enemy != null) ? enemy.CustomValuableSpawnTransform : null;
            if (anchor == null && enemy != null) anchor = enemy.CenterTransform;
            Vector3 pos = (anchor != null) ? anchor.position
                        : (enemyParent != null ? enemyParent.transform.position : Vector3.zero);

            // Moves the anchor to nearby navmesh when it lies outside the world, unless
            // KeepEnemyDropsInWorld is off.
            var fixedPos = InsideWorldPosition(pos);
            if (fixedPos != pos) pos = fixedPos;
            // Lift 1 m above the anchor, then keep lifting (up to 5 steps) while the spot
            // overlaps level geometry or another physics object.
            Vector3 p = pos + new Vector3(0f, 1f, 0f);
            try
            {
                // Both level geometry and other physics objects count as blocking.
                int mask = LayerMask.GetMask("Default", "PhysGrabObject");
                // At most five lifts of 0.4 m, so the result sits between 1 m and 3 m above the
                // anchor. An exception keeps whatever height had been reached.
                for (int k = 0; k < 5; k++)
                {
                    var hits = Physics.OverlapBox(p, Vector3.one * 0.35f, Quaternion.identity, mask,
                        QueryTriggerInteraction.Ignore);
                    if (hits == null || hits.Length == 0) break;
                    p.y += 0.4f;
                }
            }
            catch { }
            return p;
        }

        internal static void HandleExtractedItems(ExtractionPoint extractionPoint)
        {
            // Host only.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Read once up front; with liquidation off, every tracked item in an extraction room
            // is bought back and destroyed.
            bool liquidateOn = LiquidateItems.LiquidateShopItems != null && LiquidateItems.LiquidateShopItems.Value;
            // Iterate a snapshot, since items are destroyed inside the loop.
            var trackers = new List<SISL_SpawnedItemTracker>(Object.FindObjectsOfType<SISL_SpawnedItemTracker>(false));
            // Every tracked item in any extraction room is handled, not only those at this
            // extractionPoint, which appears only in the log line.
            var trackedObjects = trackers.Select(t => t.gameObject).ToList();
            foreach (var trackedObject in trackedObjects)
            {
                // Only items currently inside an extraction room.
                var roomCheck = trackedObject.GetComponent<RoomVolumeCheck>();
                // An item counts only while its RoomVolumeCheck lists at least one current room
                // flagged Extraction.
                if (roomCheck == null || !roomCheck.CurrentRooms.Any(r => r.Extraction)) continue;

                var item = trackedObject.GetComponent<ItemAttributes>();
                // Liquidatable items are left to the liquidation path.
                if (liquidateOn && LiquidateItems.IsLiquidatableType(item)) continue;
                // The item is recorded as purchased by asset name before its physics object is
                // destroyed, so the buy survives the removal.
                Plugin.Log.LogInfo($"[ShopItems] Adding extracted item {item.itemAssetName} to purchased items.");
                StatsManager.instance.ItemPurchase(item.itemAssetName);
                Plugin.Log.LogInfo($"[ShopItems] Destroying extracted spawned item {trackedObject.name} in {extractionPoint.name}.");
                // Destruction goes through DestroyPhysGrabObject rather than a plain
                // Object.Destroy.
                trackedObject.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
            }
        }


        /// <summary>
        /// Builds the allow-list at most once per process; StatsManager.instance.itemDictionary
        /// must already be filled, since only the items present now get entries.
        /// </summary>
        internal static void BuildDisallowedItems()
        {
            // The entries below persist in BepInEx's config, which means they persist across different Saves/lobbies.
            if (DisallowedItems != null)
                return;

            Plugin.Log.LogInfo("[ShopItems] Building per-item allow-list.");
            // Only upgrades (3) and drones (0) get entries; every other type is skipped by the
            // default branch.
            DisallowedItems = new List<ConfigEntry<bool>>();
            foreach (var item in StatsManager.instance.itemDictionary.Values)
            {
                ConfigEntry<bool> entry;
                switch ((int)item.itemType)
                {
                    case ItemTypeUpgrade:
                        // BepInEx Bind returns the existing entry when the section and key are
                        // already bound, and reads saved values from the config file, so each item
                        // keeps its toggle between runs.
                        entry = Plugin.Instance.Config.Bind(
                            "Shop Items - Allowed Upgrades",
                            item.name,
                            defaultValue: true,
                            "Whether this upgrade item can spawn in levels.");
                        break;
                    case ItemTypeDrone:
                        entry = Plugin.Instance.Config.Bind(
                            "Shop Items - Allowed Drones",
                            item.name,
                            defaultValue: true,
                            "Whether this drone item can spawn in levels.");
                        break;
                    default:
                        continue;
                }

                // Every entry is stored, and the filter in GetRandomItemOfType blocks those that are
                // off when it runs, so a switch made later in the session holds.
                DisallowedItems.Add(entry);
            }
        }

        // Debug: logs spawn/shop/purchase caps of upgrade, drone and health pack items.
        internal static void LogItemCaps()
        {
            // Does nothing unless EnemyValuableTweaks.EnableDebug is bound and on, or when
            // StatsManager has no instance yet.
            if (!(EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value)) return;
            if (StatsManager.instance == null) return;
            foreach (var it in StatsManager.instance.itemDictionary.Values)
            {
                if (it == null) continue;
                // 3 = upgrade, 0 = drone, 8 = health pack.
                if ((int)it.itemType != ItemTypeUpgrade && (int)it.itemType != ItemTypeDrone && (int)it.itemType != ItemTypeHealthPack) continue;
                // Purchase caps apply only when maxPurchase is set; otherwise the log says
                // unlimited instead of the amount.
                string purchaseCap = it.maxPurchase ? it.maxPurchaseAmount.ToString() : "unlimited";
                Plugin.Log.LogInfo($"[ShopItems] Caps for '{it.name}': maxAmount(spawn/level)={it.maxAmount}, "
                    + $"maxAmountInShop={it.maxAmountInShop}, maxPurchase={purchaseCap}.");
            }
        }
    }
}
