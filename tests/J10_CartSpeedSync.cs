/*
 * Tests Cart Speed Sync, which on the host steers a cart pushed by a sprinting player so that it
 * keeps pace and heads ahead of them. HandledCart places the player and a cart with a grab area,
 * marks the cart Handled and lists the player as its grabber, so CartSteer sees a pushed cart
 * without any input.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J10_CartSpeedSyncTests : HostTest
    {
        public J10_CartSpeedSyncTests(HostFixture host) : base(host) { }

        // Player at the origin facing +z, cart 20 m to its left, handled by the player.
        static (PhysGrabCart, PlayerAvatar) HandledCart(bool sprinting)
        {
            var p = GameStandIn.AddPlayer("s1", "P");
            p.isSprinting = sprinting;
            var go = new GameObject("cart", typeof(Rigidbody));
            new GameObject("area", typeof(PhysGrabObjectGrabArea)).transform.SetParent(go.transform, false);
            go.transform.position = new Vector3(-20f, 0f, 0f);
            var cart = go.AddComponent<PhysGrabCart>();
            cart.currentState = PhysGrabCart.State.Handled;
            cart.physGrabObjectGrabArea.listOfAllGrabbers.Add(p.physGrabber);
            return (cart, p);
        }

        [Fact]
        public void Sprint_pushed_cart_heads_ahead_of_the_player_within_the_cap_and_turns_away()
        {
            Set("Cart Speed Sync", "CartSpeedMultiplier", 0.5f);
            var (cart, _) = HandledCart(true);
            cart.CartSteer();
            Vector3 v = cart.rb.velocity;
            // At multiplier 0.5 the speed is expected to be 2.5. The direction matches (20, 0,
            // 3.05), toward the player along x and forward along z, with a yaw spin of -8.
            Assert.Equal(2.5f, v.magnitude, 3);
            Assert.Equal((new Vector3(20f, 0f, 3.05f)).normalized.z, v.normalized.z, 2);
            Assert.Equal(-8f, cart.rb.angularVelocity.y, 3);
        }

        [Fact]
        public void Lagging_cart_is_raised_to_the_sprinting_players_speed()
        {
            var (cart, p) = HandledCart(true);
            // A sprinting player moving at 7 along z makes the cart's speed rise to match that 7.
            p.rbVelocityRaw = new Vector3(0f, 0f, 7f);
            cart.CartSteer();
            Assert.Equal(7f, cart.rb.velocity.magnitude, 3);
        }

        [Fact]
        public void Walking_push_or_a_client_leaves_the_cart_to_the_game()
        {
            var (walked, _) = HandledCart(false);
            walked.CartSteer();
            // A walking push is left to the game's own steering, expected here as speed 5 and no
            // spin. On a client, the sprinting case also gets no spin.
            Assert.Equal(5f, walked.rb.velocity.magnitude, 3);
            Assert.Equal(Vector3.zero, walked.rb.angularVelocity);

            PhotonStandIn.EnterRoomAsClient();
            var (onClient, _) = HandledCart(true);
            onClient.CartSteer();
            Assert.Equal(Vector3.zero, onClient.rb.angularVelocity);
        }
    }
}
