/*
 * Checks that shop items are rescued to the truck instead of being lost. An item hit by a
 * destroying hurt collider, or dropped below the level, is moved to the truck safety spawn point
 * and stopped, while a valuable in the same hazard is still destroyed. A vehicle whose battery
 * hits zero gets its charge restored, its destroyed flags cleared, and is moved to the truck.
 * Blasts, plain DestroyObject calls above the void, and the two settings turned off all let
 * destruction go ahead.
 */
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J34_HazardItemRescueTests : HostTest
    {
        static readonly Vector3 TruckAt = new Vector3(20f, 1f, 20f);
        /// <summary>
        /// Each test starts with a TruckSafetySpawnPoint at TruckAt.
        /// </summary>
        public J34_HazardItemRescueTests(HostFixture host) : base(host) =>
            new GameObject("Truck") { transform = { position = TruckAt } }.AddComponent<TruckSafetySpawnPoint>();

        static PhysGrabObject Prop(string name, Vector3 at, bool valuable = false)
        {
            // The layer must fall inside the hazard's mask for the hurt collider to hit the prop.
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
            go.transform.position = at;
            // The downward speed lets AssertAtTruck confirm that the rescue zeroed the velocity.
            go.AddComponent<Rigidbody>().velocity = Vector3.down * 9f;
            go.AddComponent<BoxCollider>();
            var po = go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            // A ValuableObject marks a valuable, which is not rescued; ItemAttributes marks a shop
            // item.
            if (valuable) go.AddComponent<ValuableObject>(); else go.AddComponent<ItemAttributes>();
            return po;
        }

        static void Hazard(Vector3 at, Transform parent = null)
        {
            var go = new GameObject("Lava");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            // The 4 × 2 × 4 box is centred on its position, so props placed at or beside that
            // point are inside it.
            go.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
            var hc = go.AddComponent<HurtCollider>();
            hc.physDestroy = true;
            hc.LayerMask = LayerMask.GetMask("PhysGrabObject");
        }

        static void AssertAtTruck(PhysGrabObject po)
        {
            Assert.True(po != null && !po.dead);
            Vector3 d = po.transform.position - TruckAt;
            // A rescued item sits 0.5 m above the point, within 0.6 m horizontally, and at rest.
            Assert.Equal(0.5f, d.y, 3);
            Assert.True(new Vector2(d.x, d.z).magnitude <= 0.6f);
            Assert.Equal(Vector3.zero, po.rb.velocity);
        }

        [Fact]
        public void Shop_items_lost_to_lava_or_the_void_and_wrecked_vehicles_come_back_to_the_truck()
        {
            Hazard(new Vector3(0f, -5f, 0f));
            PhysGrabObject item = Prop("Item Grenade", new Vector3(0f, -5f, 0f)), vase = Prop("Vase", new Vector3(1f, -5f, 0f), true);
            EngineLoop.Step(); EngineLoop.Step();
            AssertAtTruck(item);
            // The valuable in the same lava is destroyed as usual.
            Assert.True(vase == null);

            // At y -60 the drone is below the level, so DestroyObject there sends it to the truck.
            // The same call at y 0 in the next test just destroys.
            PhysGrabObject fallen = Prop("Item Drone", new Vector3(0f, -60f, 0f));
            fallen.impactDetector.DestroyObject();
            EngineLoop.Step();
            AssertAtTruck(fallen);

            PhysGrabObject cart = Prop("Item Cart Hauler", new Vector3(40f, 0f, 0f));
            var battery = cart.gameObject.AddComponent<ItemBattery>();
            var hauler = cart.gameObject.AddComponent<ItemVehicle>();
            hauler.destructionStates = new GameObject[5];
            // The battery is seen at 60 for one frame, then drained. The rescue restores that last
            // seen 60.
            battery.batteryLife = 60f;
            EngineLoop.Step();
            battery.batteryLife = 0f;
            EngineLoop.Step();
            Assert.Equal(60f, battery.batteryLife);
            Assert.False(hauler.isFullyDestroyed || hauler.valuableBoxExplosionPending);
            AssertAtTruck(cart);
        }

        [Fact]
        public void Blasts_plain_destroys_and_the_settings_off_destroy_as_usual()
        {
            // Lava parented under a ParticlePrefabExplosion counts as a blast, so an item caught
            // in it is destroyed.
            Hazard(new Vector3(0f, -5f, 0f), new GameObject("Explosion").AddComponent<ParticlePrefabExplosion>().transform);
            PhysGrabObject blasted = Prop("Item Grenade", new Vector3(0f, -5f, 0f)), dropped = Prop("Item Drone", Vector3.zero);
            dropped.impactDetector.DestroyObject();
            EngineLoop.Step(); EngineLoop.Step();
            Assert.True(blasted == null && dropped == null);

            PhysGrabObject scout = Prop("Item Cart Scout", new Vector3(40f, 0f, 0f));
            var battery = scout.gameObject.AddComponent<ItemBattery>();
            scout.gameObject.AddComponent<ItemVehicle>().destructionStates = new GameObject[5];
            battery.batteryLife = 0f;
            EngineLoop.Step();
            Assert.Equal(25f, battery.batteryLife); // never seen alive: one bar

            Set("Hazard Item Rescue", "ReturnLostItemsToTruck", false);
            Set("Hazard Item Rescue", "ReturnWreckedVehiclesToTruck", false);
            PhysGrabObject fallen = Prop("Item Drone", new Vector3(0f, -60f, 0f));
            fallen.impactDetector.DestroyObject();
            // The battery is drained again with both settings off, and it must stay at 0.
            battery.batteryLife = 0f;
            EngineLoop.Step(); EngineLoop.Step();
            Assert.True(fallen == null);
            Assert.Equal(0f, battery.batteryLife);
        }
    }
}
