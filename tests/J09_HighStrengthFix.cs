/*
 * Exercises the High Strength Fix, which lowers a strong player's grab override on heavy objects
 * while they are held and puts the earlier value back on release. Grabbable builds an object of a
 * given mass with optional components, and Strong gives a player a grab strength of 10. Plain
 * items, enemies and melee weapons are capped differently.
 */
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J09_HighStrengthFixTests : HostTest
    {
        public J09_HighStrengthFixTests(HostFixture host) : base(host) { }

        static PhysGrabObject Grabbable(float mass, params System.Type[] extra)
        {
            var go = new GameObject("obj", typeof(Rigidbody));
            foreach (var t in extra) go.AddComponent(t);
            go.GetComponent<Rigidbody>().mass = mass;
            return go.AddComponent<PhysGrabObject>();
        }

        PhysGrabber Strong()
        {
            var g = GameStandIn.AddPlayer("s1", "P").physGrabber;
            g.grabStrength = 10f;
            return g;
        }

        [Fact]
        public void Heavy_item_grab_is_capped_by_mass_and_restored_on_release()
        {
            // A 3.2-mass item starting at 0.9 is expected at about 0.79 during the grab and back
            // at 0.9 after it, so the earlier override is kept rather than reset.
            var g = Strong();
            var item = Grabbable(3.2f);
            item.overrideGrabStrength = 0.9f;
            item.GrabStarted(g);
            Assert.Equal(0.79f, item.overrideGrabStrength, 3);
            item.GrabEnded(g);
            Assert.Equal(0.9f, item.overrideGrabStrength);
        }

        [Fact]
        public void Enemy_is_capped_only_with_EnableForEnemies()
        {
            var g = Strong();
            var enemy = Grabbable(3.2f, typeof(EnemyRigidbody));
            // By default an enemy's override stays at 1. Turning on EnableForEnemies applies the
            // same 0.79 cap as for a plain item.
            enemy.GrabStarted(g);
            Assert.Equal(1f, enemy.overrideGrabStrength);
            enemy.GrabEnded(g);

            Set("High Strength Fix", "EnableForEnemies", true);
            enemy.GrabStarted(g);
            Assert.Equal(0.79f, enemy.overrideGrabStrength, 3);
            enemy.GrabEnded(g);
            Assert.Equal(1f, enemy.overrideGrabStrength);
        }

        [Fact]
        public void Heavy_melee_gets_its_own_cap_and_only_one_grab_is_tracked()
        {
            var g = Strong();
            var hammer = Grabbable(3.2f, typeof(ItemMelee));
            var other = Grabbable(3.2f);
            other.overrideGrabStrength = 0.5f;
            // A melee weapon of the same mass gets its own lower cap of 0.21.
            hammer.GrabStarted(g);
            Assert.Equal(0.21f, hammer.overrideGrabStrength, 3);

            // While the hammer grab is tracked, a second grab by the same grabber is not capped
            // and its release changes nothing, so it stays at 0.5 throughout.
            other.GrabStarted(g);
            Assert.Equal(0.5f, other.overrideGrabStrength);
            other.GrabEnded(g);
            Assert.Equal(0.5f, other.overrideGrabStrength);

            // Releasing the tracked hammer restores its starting override of 1.
            hammer.GrabEnded(g);
            Assert.Equal(1f, hammer.overrideGrabStrength);
        }
    }
}
