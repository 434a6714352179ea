/*
 * Tests Full Health Spawned Items. On the host, items carrying SISL_SpawnedItemTracker are set to
 * full durability and battery and held there for 2 s. A multiplayer host also periodically resends
 * idle battery levels. Item builds a worn drone at durability 40 and battery 30 with a chosen bar
 * count and active flag, and Health reads both values back.
 */
using System.Linq;
using NorsaVel.Features;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J14_FullHealthSpawnedItemsTests : HostTest
    {
        public J14_FullHealthSpawnedItemsTests(HostFixture host) : base(host) { }

        // A worn battery item; tracked = spawned by the mod, which adds the tracker after instantiating it.
        static GameObject Item(bool tracked, int bars = 1, bool active = false)
        {
            var go = new GameObject("drone", typeof(PhotonView), typeof(PhysGrabObjectImpactDetector), typeof(ItemBattery));
            go.GetComponent<PhysGrabObjectImpactDetector>().durability = 40f;
            var b = go.GetComponent<ItemBattery>();
            b.batteryLife = 30f; b.batteryLifeInt = b.currentBars = bars; b.batteryActive = active;
            // The tracker goes on last, after the item's other components are in place.
            if (tracked) go.AddComponent<SISL_SpawnedItemTracker>();
            return go;
        }

        static (float durability, float battery) Health(GameObject go) =>
            (go.GetComponent<PhysGrabObjectImpactDetector>().durability, go.GetComponent<ItemBattery>().batteryLife);

        [Fact]
        public void Mod_spawned_item_is_held_at_full_health_for_2s()
        {
            var item = Item(true);
            // Two steps are enough for both values to reach 100.
            EngineLoop.Step();
            EngineLoop.Step();
            Assert.Equal((100f, 100f), Health(item));

            // About 1.5 s later, damage is still undone within one step, because the hold lasts 2
            // s.
            EngineLoop.Run(1.5f);
            item.GetComponent<PhysGrabObjectImpactDetector>().durability = 50f;
            EngineLoop.Step();
            Assert.Equal(100f, Health(item).durability);

            // At about 2.1 s the hold has ended, so new damage stays.
            EngineLoop.Run(0.6f);
            item.GetComponent<PhysGrabObjectImpactDetector>().durability = 50f;
            EngineLoop.Step();
            Assert.Equal(50f, Health(item).durability);
        }

        [Fact]
        public void Untracked_items_and_a_clients_items_are_left_as_they_are()
        {
            // An item without the tracker, a tracked item with the setting off and a tracked item
            // on a client all keep 40 and 30.
            var untracked = Item(false);
            EngineLoop.Run(0.1f);
            Assert.Equal((40f, 30f), Health(untracked));
            Set("Full Health Spawned Items", "EnableFullHealthSpawned", false);
            var off = Item(true);
            EngineLoop.Run(0.1f);
            Assert.Equal((40f, 30f), Health(off));
            Set("Full Health Spawned Items", "EnableFullHealthSpawned", true);
            PhotonStandIn.EnterRoomAsClient();
            var onClient = Item(true);
            EngineLoop.Run(0.1f);
            Assert.Equal((40f, 30f), Health(onClient));
        }

        [Fact]
        public void Multiplayer_host_resends_idle_battery_levels_every_5s()
        {
            // Only the idle item with 2 bars is expected to be resent and the active one is
            // skipped. The first send found must therefore be the only one and carry that item's
            // view ID and bar count.
            PhotonStandIn.EnterRoomAsMaster();
            int idle = Item(false, bars: 2).GetComponent<PhotonView>().ViewID;
            Item(false, active: true);
            var sends = PhotonStandIn.Rpcs.Where(r => r.MethodName == nameof(ItemBattery.BatteryFullPercentChangeRPC));
            // The loop waits up to 400 steps for the first send, so the test does not depend on
            // where the 5 s cycle stands.
            for (int i = 0; i < 400 && !sends.Any(); i++) EngineLoop.Step();
            var sent = Assert.Single(sends);
            Assert.Equal((idle, 2), (sent.ViewID, (int)sent.Parameters[0]));

            PhotonStandIn.Rpcs.Clear();
            // After clearing, nothing is sent for 4.9 s and exactly one send follows by 5.1 s,
            // matching a 5 s period.
            EngineLoop.Run(4.9f);
            Assert.Empty(sends);
            EngineLoop.Run(0.2f);
            Assert.Single(sends);
        }
    }
}
