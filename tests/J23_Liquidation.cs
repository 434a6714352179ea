/*
 * Checks that with LiquidateShopItems on, spawned shop items become valuables priced from their
 * value range and stay in the level on extraction instead of counting as purchases.
 * SpawnLiquidated turns the setting on, generates a level with one tiny volume and returns the
 * single upgrade spawned. The second test shows the host writing the price into the Photon
 * instantiation data and a client, with the setting off, pricing its copy from that data.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J23_LiquidationTests : ShopItemTest
    {
        public J23_LiquidationTests(HostFixture host) : base(host) { }

        /// <summary>
        /// Opens the main menu first so the allow list includes the item; callers add any other
        /// items and volumes beforehand, since VolumesAndSwitchSetup runs here.
        /// </summary>
        private ItemAttributes SpawnLiquidated(Item item)
        {
            OpenMainMenu();
            Set("Shop Items - Liquidation", "LiquidateShopItems", true);
            Set("Shop Items - Upgrades", "UpgradeItemSpawnChance", 100f);
            GameStandIn.GenerateLevel();
            AddVolume(ValuableVolume.Type.Tiny, new Vector3(0f, 0.5f, 0f));
            Director.VolumesAndSwitchSetup();
            return Spawned(item).Single();
        }

        [Fact]
        public void A_spawned_item_becomes_loot_worth_its_condition_and_is_left_to_the_haul()
        {
            Item drone = AddItem("Item Drone Sold", SemiFunc.itemType.drone, 100f, 300f, typeof(ItemBattery));
            Set("Shop Items - Drones", "DroneItemsSpawnChance", 100f);
            AddExtractionRoom();
            AddVolume(ValuableVolume.Type.Small, new Vector3(1f, 0.5f, 0f));
            ItemAttributes upgrade = SpawnLiquidated(AddItem("Item Upgrade Sold", SemiFunc.itemType.item_upgrade, 1000f, 2000f));
            ItemAttributes d = Spawned(drone).Single();
            EngineLoop.Run(0.1f);

            // The upgrade is priced at the middle of its 1000 to 2000 range, 1500, and the drone
            // at 200 from its 100 to 300 range.
            Assert.Equal(1500f, upgrade.GetComponent<ValuableObject>().dollarValueCurrent);
            Assert.Equal(200f, d.GetComponent<ValuableObject>().dollarValueCurrent);
            d.GetComponent<ItemBattery>().batteryLife = 40f;
            EngineLoop.Step();
            // Value follows battery life: setting it to 40 drops the price from 200 to 80, a
            // factor of 0.4.
            Assert.Equal(80f, d.GetComponent<ValuableObject>().dollarValueCurrent);

            new GameObject("Extraction Point").AddComponent<ExtractionPoint>().DestroyAllPhysObjectsInHaulList();
            EngineLoop.Step();
            // Liquidated items survive extraction even inside the extraction room, and no purchase
            // is recorded.
            Assert.True(upgrade != null && d != null);
            Assert.Empty(StatsManager.instance.itemsPurchased);
        }

        [Fact]
        public void The_host_stamps_the_value_into_the_spawn_data_and_a_client_prices_its_copy_by_it()
        {
            Item item = AddItem("Item Upgrade Stamped", SemiFunc.itemType.item_upgrade, 1000f, 2000f);
            string path = "Items/" + item.name;
            PhotonStandIn.Prefabs[path] = item.prefab.Prefab;
            try
            {
                PhotonStandIn.EnterRoomAsMaster();
                object[] data = SpawnLiquidated(item).GetComponent<PhotonView>().InstantiationData;
                // The data holds the marker string and the price, 1500, as an integer.
                Assert.Equal(new object[] { "NorsaVelSISL", 1500 }, data);

                PhotonStandIn.Reset();
                PhotonStandIn.EnterRoomAsClient();
                Set("Shop Items - Liquidation", "LiquidateShopItems", false); // the host decides
                // The client instantiates with the host's data, so its price comes from that data,
                // not from its own setting.
                GameObject clientCopy = PhotonNetwork.Instantiate(path, Vector3.one, Quaternion.identity, 0, data);
                EngineLoop.Run(0.1f);
                Assert.Equal(1500f, clientCopy.GetComponent<ValuableObject>().dollarValueCurrent);
            }
            finally { PhotonStandIn.Prefabs.Remove(path); }
        }
    }
}
