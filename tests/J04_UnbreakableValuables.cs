/*
 * Checks how the Unbreakable Valuables DamageMultiplier affects valuable breaks, melee swing
 * drain, hazard triggers and value-driven visuals. Valuable builds a valuable whose impact
 * detector is the entry point for Break. Swing runs one melee hit against a fresh battery, so each
 * test reads its result straight off a new object. Tests that call Set choose the multiplier
 * first, and the client test switches the room role partway so the same calls show that the
 * scaling happens only on the host.
 */
using NorsaVel.Features;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J04_UnbreakableValuablesTests : HostTest
    {
        public J04_UnbreakableValuablesTests(HostFixture host) : base(host) { }

        const string S = "Unbreakable Valuables", K = "DamageMultiplier";

        /// <summary>
        /// Extra components go on before ValuableObject and the impact detector, so the detector is
        /// created on an object that already carries them. Original and current value start equal,
        /// so any loss shows as a drop in dollarValueCurrent.
        /// </summary>
        static PhysGrabObjectImpactDetector Valuable(float value, params System.Type[] extra)
        {
            var go = new GameObject("valuable");
            foreach (var t in extra) go.AddComponent(t);
            var v = go.AddComponent<ValuableObject>();
            v.dollarValueOriginal = v.dollarValueCurrent = value;
            return go.AddComponent<PhysGrabObjectImpactDetector>();
        }

        static ItemBattery Swing(float drain)
        {
            var go = new GameObject("weapon");
            var battery = go.AddComponent<ItemBattery>();
            var melee = go.AddComponent<ItemMelee>();
            melee.durabilityDrain = drain;
            melee.SwingHitRPC(true);
            // The hit may be scaled, but the stored drain must read the same afterwards, so the
            // scaling must not leave the field changed.
            Assert.Equal(drain, melee.durabilityDrain);
            return battery;
        }

        [Fact]
        public void Break_loss_and_swing_drain_are_scaled_by_the_multiplier()
        {
            Set(S, K, 0.5f);
            var det = Valuable(1000f);
            // At 0.5 the 100 loss is halved, so 1000 - 50 = 950. The swing's drain of 2 becomes 1,
            // taking the battery from 100 to 99.
            det.Break(100f, Vector3.zero, 1, true);
            Assert.Equal(950f, det.valuableObject.dollarValueCurrent);
            Assert.Equal(99f, Swing(2f).batteryLife);
        }

        [Fact]
        public void At_zero_hazards_and_coin_spills_are_suppressed_at_one_they_run()
        {
            // Each pass builds fresh hazards on a new object. With m = 0 every trigger and the
            // surplus bag's spill must stay off, and with m = 1 all of them must fire, so `runs`
            // is just m > 0.
            foreach (float m in new[] { 0f, 1f })
            {
                Set(S, K, m);
                var go = new GameObject("hazards");
                var trap = go.AddComponent<PropaneTankTrap>(); trap.TrapActivate();
                var barrel = go.AddComponent<BarrelValuable>(); barrel.Explode();
                var flame = go.AddComponent<FlamethrowerValuable>(); flame.TriggerStuck();
                var ext = go.AddComponent<FireExtinguisherValuable>(); ext.TriggerStuck();
                var money = go.AddComponent<MoneyValuable>(); money.MoneyBurst();
                var cocktail = go.AddComponent<ValuableCocktail>(); cocktail.SpillCocktail();
                var bag = Valuable(100f, typeof(SurplusValuable));
                bag.Break(10f, Vector3.zero, 0, true);
                bool runs = m > 0f;
                Assert.All(new[] { trap.trapActive, barrel.exploded, flame.stuck, ext.stuck, money.burst, cocktail.spilled,
                    bag.GetComponent<SurplusValuable>().spilled }, b => Assert.Equal(runs, b));
            }
        }

        [Fact]
        public void Egg_and_blender_follow_the_value_already_lost()
        {
            // Original value 100 with current 45 means 55 is already lost. From Crack1 the egg may
            // step once to Crack2, and a second Crack must not take it further.
            var egg = Valuable(100f).gameObject.AddComponent<ValuableEgg>();
            egg.GetComponent<ValuableObject>().dollarValueCurrent = 45f;
            egg.currentState = ValuableEgg.State.Crack1;
            egg.Crack();
            Assert.Equal(ValuableEgg.State.Crack2, egg.currentState);
            egg.Crack();
            Assert.Equal(ValuableEgg.State.Crack2, egg.currentState);
            // An egg with no ValuableObject has no lost value to follow and is expected to go from
            // its starting state to Crack1.
            var loose = new GameObject("egg").AddComponent<ValuableEgg>();
            loose.Crack();
            Assert.Equal(ValuableEgg.State.Crack1, loose.currentState);

            // With 300 of 1000 left, 70% is lost, which the test expects as moneyLerpTime 0.7.
            // billSoupLerpTime is checked against the 3 s duration set just before.
            var blender = Valuable(1000f).gameObject.AddComponent<BlenderValuable>();
            blender.GetComponent<ValuableObject>().dollarValueCurrent = 300f;
            blender.billSoupLerpDuration = 3f;
            blender.StateActive();
            Assert.Equal(0.7f, blender.moneyLerpTime, 3);
            Assert.Equal(2.8f, blender.billSoupLerpTime, 3);
        }

        [Fact]
        public void Spawned_items_lose_nothing_unless_they_have_health()
        {
            Set(S, K, 1f);
            // With the multiplier at 1, an item carrying the spawn tracker keeps its full 500
            // after a break of 100. Adding NotValuableObject with hasHealth lets the same break
            // take the full 100, leaving 400.
            var item = Valuable(500f, typeof(SISL_SpawnedItemTracker));
            item.Break(100f, Vector3.zero, 1, true);
            Assert.Equal(500f, item.valuableObject.dollarValueCurrent);
            var withHealth = Valuable(500f, typeof(SISL_SpawnedItemTracker), typeof(NotValuableObject));
            withHealth.GetComponent<NotValuableObject>().hasHealth = true;
            withHealth.Break(100f, Vector3.zero, 1, true);
            Assert.Equal(400f, withHealth.valuableObject.dollarValueCurrent);
        }

        [Fact]
        public void A_client_leaves_break_loss_and_swing_drain_unscaled()
        {
            Set(S, K, 0.5f);
            Swing(2f);
            // The first swing runs as host. After the switch to client, both the 100 break loss
            // and the drain of 3 apply unscaled, giving 900 and 97.
            PhotonStandIn.EnterRoomAsClient();
            var det = Valuable(1000f);
            det.Break(100f, Vector3.zero, 1, true);
            Assert.Equal(900f, det.valuableObject.dollarValueCurrent);
            Assert.Equal(97f, Swing(3f).batteryLife);
        }
    }
}
