/*
 * Provides ShopItemTest, the base for the shop-item tests, and checks that level generation fills
 * unused tiny and small valuable volumes with allowed shop items. AddItem registers an item with a
 * prefab carrying the components these features look for. Spawned counts only instances carrying
 * the spawned-item tracker. DisallowedItems is a static list shared across tests, so the
 * constructor clears it for rebuilding and Dispose restores the saved list. The test then follows
 * the spawned items through placement, discovery colour, map icons and purchase counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorsaVel.Features;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

namespace NorsaVel.Tests
{
    // A level with shop items in the item dictionary; the allow list starts unbuilt, as on a fresh game start.
    public abstract class ShopItemTest : HostTest, IDisposable
    {
        /// <summary>
        /// Saved before the constructor clears it, so Dispose can put back the list other tests
        /// expect.
        /// </summary>
        private readonly List<BepInEx.Configuration.ConfigEntry<bool>> _allowList = ShopItemsSpawnInLevel.DisallowedItems;
        protected readonly ValuableDirector Director;

        protected ShopItemTest(HostFixture host) : base(host)
        {
            // Null makes the next main menu opening build the list again from the current
            // settings.
            ShopItemsSpawnInLevel.DisallowedItems = null;
            Director = new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        }

        /// <summary>
        /// Restores the shared list, then calls Dispose for the rest of the cleanup.
        /// </summary>
        void IDisposable.Dispose() { ShopItemsSpawnInLevel.DisallowedItems = _allowList; Dispose(); }

        /// <summary>
        /// Every prefab gets a rigidbody, grab object, room volume check and map icon, plus any
        /// extra parts such as ItemBattery; valueMin and valueMax set the range the liquidation
        /// tests price from.
        /// </summary>
        protected static Item AddItem(string name, SemiFunc.itemType type, float min, float max, params Type[] parts)
        {
            GameObject prefab = EngineLoop.CreatePrefab(name);
            foreach (Type t in new[] { typeof(Rigidbody), typeof(PhysGrabObject), typeof(RoomVolumeCheck), typeof(MapCustom) }.Concat(parts))
                prefab.AddComponent(t);
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = name; item.itemType = type;
            item.value = ScriptableObject.CreateInstance<Value>();
            item.value.valueMin = min; item.value.valueMax = max;
            item.prefab = new Item.PrefabRef { Prefab = prefab };
            prefab.AddComponent<ItemAttributes>().item = item;
            StatsManager.instance.itemDictionary[name] = item;
            return item;
        }

        protected static ValuableVolume AddVolume(ValuableVolume.Type type, Vector3 at)
        {
            var v = new GameObject("Volume").AddComponent<ValuableVolume>();
            v.VolumeType = type; v.transform.position = at;
            return v;
        }

        protected static RoomVolume AddExtractionRoom()
        {
            var room = new GameObject("Extraction Room").AddComponent<RoomVolume>();
            room.Extraction = true;
            // The box is 10 by 2 by 10 around the origin, since no position is set, so a volume at
            // x = 0 lies inside and one at x = 20 does not.
            room.GetComponent<BoxCollider>().size = new Vector3(10f, 2f, 10f);
            return room;
        }

        /// <summary>
        /// Adding MainMenuOpen acts as a game start; tests call it after adding their items so the
        /// allow list includes them.
        /// </summary>
        protected static void OpenMainMenu() => new GameObject("Main Menu").AddComponent<MainMenuOpen>();

        protected static ItemAttributes[] Spawned(Item item) =>
            UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Where(a => a.item == item && a.GetComponent<SISL_SpawnedItemTracker>() != null).ToArray();
    }

    public class J21_ShopItemsInLevelTests : ShopItemTest
    {
        public J21_ShopItemsInLevelTests(HostFixture host) : base(host) { }

        [Fact]
        public void Unused_tiny_and_small_volumes_spawn_allowed_upgrades_and_drones_that_are_tracked()
        {
            Item allowed = AddItem("Item Upgrade Allowed", SemiFunc.itemType.item_upgrade, 100f, 200f);
            Item banned = AddItem("Item Upgrade Banned", SemiFunc.itemType.item_upgrade, 100f, 200f);
            Item drone = AddItem("Item Drone", SemiFunc.itemType.drone, 100f, 200f);
            // The first opening lets the allow list take in the new items before the banned one is
            // turned off.
            OpenMainMenu();
            Set("Shop Items - Allowed Upgrades", banned.name, false);
            ShopItemsSpawnInLevel.DisallowedItems = null;
            OpenMainMenu(); // the next game start reads the disabled item
            Set("Shop Items - Upgrades", "UpgradeItemSpawnChance", 100f);
            Set("Shop Items - Drones", "DroneItemsSpawnChance", 100f);

            GameStandIn.GenerateLevel();
            NavMesh.AddWalkableArea(new Bounds(Vector3.zero, new Vector3(6f, 0f, 6f)));
            // Three tiny volumes at x = 0, 1, 2 stay unused; a fourth at x = -2 gets a valuable
            // below, and the small volume at x = 8 is left for the drone.
            for (int x = 0; x < 3; x++) AddVolume(ValuableVolume.Type.Tiny, new Vector3(x, 0.5f, 0f));
            ValuableVolume used = AddVolume(ValuableVolume.Type.Tiny, new Vector3(-2f, 0.5f, 0f));
            AddVolume(ValuableVolume.Type.Small, new Vector3(8f, 0.5f, 0f));
            // Putting a valuable in this volume marks it used, so no upgrade may appear at its
            // position.
            Director.SpawnValuable(EngineLoop.CreatePrefab("Valuable"), used, "Valuables/Valuable");
            Director.VolumesAndSwitchSetup();

            ItemAttributes[] upgrades = Spawned(allowed);
            // There is one allowed upgrade for each of the three unused tiny volumes, and the
            // banned item is never chosen.
            Assert.Equal(3, upgrades.Length);
            Assert.Empty(Spawned(banned));
            Assert.DoesNotContain(upgrades, a => a.transform.position == used.transform.position);
            ItemAttributes d = Assert.Single(Spawned(drone));
            // The drone spawns with its depenetration velocity capped at 1.
            Assert.Equal(1f, d.GetComponent<PhysGrabObject>().rb.maxDepenetrationVelocity);

            // A discover graphic aimed at a spawned upgrade, with its middle image at alpha 0.4,
            // shows which colour spawned items get.
            var graphic = new GameObject("Discover").AddComponent<ValuableDiscoverGraphic>();
            graphic.target = upgrades[0].GetComponent<PhysGrabObject>();
            graphic.middle = (RectTransform)new GameObject("Middle", typeof(RectTransform)).transform;
            graphic.middle.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.4f);
            EngineLoop.Run(2.5f);

            Assert.True(d.transform.position == new Vector3(3f, 0.6f, 0f)); // nearest navmesh point, lifted 0.6 m
            // Upgrades stay at their volumes' height of 0.5.
            Assert.All(upgrades, a => Assert.Equal(0.5f, a.transform.position.y));
            // The middle image turns light blue and keeps its 0.4 alpha.
            Assert.True(graphic.middle.GetComponent<Image>().color == new Color(0.384f, 0.847f, 1f, 0.4f));
            // Spawned upgrades show their map icon, while the drone's icon is hidden.
            Assert.True(upgrades[0].GetComponent<MapCustom>().mapCustomEntity.gameObject.activeSelf);
            Assert.False(d.GetComponent<MapCustom>().mapCustomEntity.gameObject.activeSelf);

            // With two bought on record, removing a spawned instance by its instance name leaves
            // the count alone, while the name ending in /bought takes one off.
            StatsManager.instance.itemsPurchased[allowed.name] = 2;
            StatsManager.instance.ItemRemove(upgrades[0].instanceName);
            Assert.Equal(2, StatsManager.instance.itemsPurchased[allowed.name]);
            StatsManager.instance.ItemRemove(allowed.name + "/bought");
            Assert.Equal(1, StatsManager.instance.itemsPurchased[allowed.name]);
        }
    }
}
