/*
 * Checks that when an extraction point clears its haul, the spawned upgrade inside the extraction
 * room is destroyed and counted as one purchase, while the copy spawned outside the room remains.
 */
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J22_ExtractedSpawnedItemsTests : ShopItemTest
    {
        public J22_ExtractedSpawnedItemsTests(HostFixture host) : base(host) { }

        [Fact]
        public void A_spawned_item_in_an_extraction_room_counts_as_purchased_and_is_destroyed()
        {
            Item item = AddItem("Item Upgrade Extracted", SemiFunc.itemType.item_upgrade, 100f, 200f);
            OpenMainMenu();
            Set("Shop Items - Upgrades", "UpgradeItemSpawnChance", 100f);
            // The room covers the origin, so only the volume at x = 0 lies inside it.
            AddExtractionRoom();
            AddVolume(ValuableVolume.Type.Tiny, new Vector3(0f, 0.5f, 0f));
            AddVolume(ValuableVolume.Type.Tiny, new Vector3(20f, 0.5f, 0f));
            Director.VolumesAndSwitchSetup();
            ItemAttributes[] spawned = Spawned(item);
            // One step lets the spawned items run their first update before extraction.
            EngineLoop.Step();

            new GameObject("Extraction Point").AddComponent<ExtractionPoint>().DestroyAllPhysObjectsInHaulList();
            EngineLoop.Step();

            Assert.Equal(1, StatsManager.instance.itemsPurchased[item.name]);
            // Unity's overloaded equality makes the destroyed item compare equal to null, which
            // lets the array be checked afterwards.
            Assert.Single(spawned, a => a == null);
            Assert.Single(spawned, a => a != null && a.transform.position.x == 20f);
        }
    }
}
