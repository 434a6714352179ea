/*
 * Checks the host's rescue of items left outside every room volume. An item that is outside, at
 * rest and not held must be found on two scans 3 s apart. It is then moved 1.2 m above the nearest
 * alive player. The constructor creates a room scaled 10 m at the origin and the local player
 * there.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J35_OutOfBoundsRescueTests : HostTest
    {
        public J35_OutOfBoundsRescueTests(HostFixture host) : base(host)
        {
            // A scale of 10 at the origin puts (2, 2, 0) inside, and points at x ±40 outside.
            new GameObject("Room") { transform = { localScale = Vector3.one * 10f } }.AddComponent<RoomVolume>();
            GameStandIn.AddPlayer("1", "Me", true, Vector3.zero);
        }

        static PhysGrabObject Item(Vector3 at)
        {
            var go = new GameObject("Item Drone");
            go.transform.position = at;
            go.AddComponent<Rigidbody>();
            go.AddComponent<ItemAttributes>();
            return go.AddComponent<PhysGrabObject>();
        }

        [Fact]
        public void An_item_resting_outside_every_room_goes_to_the_nearest_alive_player_after_two_scans()
        {
            // The dead player is nearest to the item at 5 m but is skipped. The mate at about 26.9
            // m beats the local player at about 47.2 m.
            PlayerAvatar dead = GameStandIn.AddPlayer("2", "Dead", false);
            dead.clientPositionCurrent = new Vector3(40f, 20f, 0f);
            dead.deadSet = true;
            GameStandIn.AddPlayer("3", "Mate", false).clientPositionCurrent = new Vector3(30f, 0f, 0f);
            PhysGrabObject item = Item(new Vector3(40f, 25f, 0f));
            float start = Time.time, movedAt = -1f;
            // Steps up to 480 frames and stops once the item moves; movedAt is the time elapsed
            // from the start.
            for (int i = 0; i < 480 && movedAt < 0f; i++)
            {
                EngineLoop.Step();
                if (item.transform.position != new Vector3(40f, 25f, 0f)) movedAt = Time.time - start;
            }
            Assert.InRange(movedAt, 2.99f, 6.05f); // the second of two scans 3 s apart
            // The item lands 1.2 m above the mate's client position.
            Assert.Equal(new Vector3(30f, 1.2f, 0f), item.transform.position);
        }

        [Fact]
        public void Moving_held_or_in_room_items_stay_and_nothing_moves_when_off_or_on_a_client()
        {
            // One item is moving, one is grabbed, and one is inside the room. Seven seconds covers
            // more than two scans.
            PhysGrabObject moving = Item(new Vector3(40f, 25f, 0f)), held = Item(new Vector3(-40f, 25f, 0f)), inside = Item(new Vector3(2f, 2f, 0f));
            moving.rb.velocity = Vector3.right;
            held.GrabStarted(PlayerAvatar.instance.physGrabber);
            EngineLoop.Run(7f);
            Assert.Equal(new Vector3(40f, 25f, 0f), moving.transform.position);
            Assert.Equal(new Vector3(-40f, 25f, 0f), held.transform.position);
            Assert.Equal(new Vector3(2f, 2f, 0f), inside.transform.position);

            moving.rb.velocity = Vector3.zero;
            // Once the item is at rest, turning the setting off still keeps it in place.
            Set("Out Of Bounds Rescue", "RescueStuckItems", false);
            EngineLoop.Run(7f);
            Assert.Equal(new Vector3(40f, 25f, 0f), moving.transform.position);

            Set("Out Of Bounds Rescue", "RescueStuckItems", true);
            // As a client, nothing moves even with the setting back on.
            PhotonStandIn.EnterRoomAsClient();
            EngineLoop.Run(7f);
            Assert.Equal(new Vector3(40f, 25f, 0f), moving.transform.position);
        }
    }
}
