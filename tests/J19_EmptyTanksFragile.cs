/*
 * Checks that using a health pack makes its tank fragile, worthless and breakable, and that with
 * EmptyTanksFragile off the multiplier stays 1 and the indestructible override keeps working.
 */
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J19_EmptyTanksFragileTests : HostTest
    {
        public J19_EmptyTanksFragileTests(HostFixture host) : base(host) { }

        /// <summary>
        /// The tank is made indestructible before UsedRPC, so the test shows using the pack undoing
        /// that earlier override.
        /// </summary>
        static PhysGrabObject UsedTank()
        {
            var g = new GameObject("Tank");
            PhysGrabObject grab = g.AddComponent<PhysGrabObject>();
            g.AddComponent<PhysGrabObjectImpactDetector>();
            g.AddComponent<NotValuableObject>().healthCurrent = 100;
            grab.OverrideIndestructible();
            g.AddComponent<ItemHealthPack>().UsedRPC();
            return grab;
        }

        [Fact]
        public void A_used_tank_is_fragile_worthless_and_stays_breakable()
        {
            PhysGrabObject tank = UsedTank();
            Assert.Equal(50f, tank.impactDetector.fragilityMultiplier);
            Assert.Equal(0, tank.GetComponent<NotValuableObject>().healthCurrent);
            Assert.False(tank.impactDetector.isIndestructible);
            // While the setting is on, a later override has no effect on a used tank.
            tank.OverrideIndestructible();
            Assert.False(tank.impactDetector.isIndestructible);

            Set("Health Pack Protection", "EmptyTanksFragile", false);
            // Once the setting is off, the same used tank can be made indestructible again.
            tank.OverrideIndestructible();
            Assert.True(tank.impactDetector.isIndestructible);
            tank = UsedTank();
            Assert.Equal(1f, tank.impactDetector.fragilityMultiplier);
            Assert.True(tank.impactDetector.isIndestructible);
        }
    }
}
