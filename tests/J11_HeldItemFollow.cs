/*
 * Tests Held Item Follow, which on the host pulls a held item's velocity toward that of a
 * fast-sprinting carrier. Step builds a fresh player and item, grabs, runs one
 * PhysicsGrabbingManipulation and releases, then returns the item's velocity, so each case reads
 * the effect of one physics step.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J11_HeldItemFollowTests : HostTest
    {
        public J11_HeldItemFollowTests(HostFixture host) : base(host) { }

        // An item moving at (1,0,1) (or itemX along x), held by a player sprinting at (speed,0,0); returns the item's velocity after one grab-physics step.
        static Vector3 Step(float speed, bool sprinting = true, float itemX = 0f)
        {
            var p = GameStandIn.AddPlayer("s1", "P");
            p.isSprinting = sprinting;
            p.rbVelocityRaw = new Vector3(speed, 0f, 0f);
            var item = new GameObject("item", typeof(Rigidbody), typeof(PhysGrabObject)).GetComponent<PhysGrabObject>();
            item.rb.velocity = itemX > 0f ? new Vector3(itemX, 0f, 0f) : new Vector3(1f, 0f, 1f);
            item.GrabStarted(p.physGrabber);
            item.PhysicsGrabbingManipulation();
            item.GrabEnded(p.physGrabber);
            return item.rb.velocity;
        }

        [Fact]
        public void Item_held_by_a_fast_sprinter_is_pushed_toward_the_carriers_speed()
        {
            Set("Held Item Follow", "Enabled", true);
            // (4,0,0) - (1,0,1) = (3,0,-1), times accel 12, over one fixed step of 0.02 s.
            Vector3 v = Step(4f);
            // The change (0.72, 0, -0.24) added to (1,0,1) gives (1.72, 0, 0.76).
            Assert.Equal(1.72f, v.x, 4);
            Assert.Equal(0.76f, v.z, 4);
        }

        [Fact]
        public void Slow_walking_faster_off_or_client_side_items_are_left_alone()
        {
            var unchanged = new Vector3(1f, 0f, 1f);
            // Before Enabled is set the item is untouched, so the follow is off by default in this
            // setup.
            Assert.Equal(unchanged, Step(4f));
            Set("Held Item Follow", "Enabled", true);
            // At 2.9 the carrier is too slow to count. A walking carrier and an item already
            // moving at 5 along x, faster than the carrier's 4, are also left alone, and the
            // client role turns the follow off.
            Assert.Equal(unchanged, Step(2.9f));
            Assert.Equal(unchanged, Step(4f, sprinting: false));
            Assert.Equal(new Vector3(5f, 0f, 0f), Step(4f, itemX: 5f));
            PhotonStandIn.EnterRoomAsClient();
            Assert.Equal(unchanged, Step(4f));
        }
    }
}
