/*
 * Checks that extraction with a haul above its goal spawns the surplus bag above a cart, falls
 * back to the point's surplus spawn transform without one, and leaves that transform at its own
 * position in both cases.
 */
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J24_SurplusIntoCartTests : HostTest
    {
        public J24_SurplusIntoCartTests(HostFixture host) : base(host) { }

        [Fact]
        public void The_surplus_bag_spawns_above_a_cart_in_the_point_and_the_spawn_point_is_restored()
        {
            GameStandIn.GenerateLevel();
            var point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
            point.surplusSpawnTransform.localPosition = new Vector3(0f, 1f, 0f);
            // A haul of 1500 against a goal of 1000 leaves a surplus, so a bag spawns.
            point.haulGoal = 1000; point.haulCurrent = 1500;
            var cart = new GameObject("Cart");
            cart.transform.position = new Vector3(2f, 0f, 0f);
            new GameObject("In Cart", typeof(PhysGrabInCart)).transform.SetParent(cart.transform, false);
            // The cart at x = 2 has its in-cart area 0.5 up, and the bag is expected at (2, 1.7,
            // 0), which is 1.2 above that area.
            cart.AddComponent<PhysGrabCart>().physGrabInCart.transform.localPosition = new Vector3(0f, 0.5f, 0f);

            Vector3 Extract()
            {
                // Setting both the current and the target state to Extracting makes the next step
                // run extraction.
                point.currentState = point.stateSetTo = ExtractionPoint.State.Extracting;
                EngineLoop.Step();
                Assert.True(point.surplusSpawnTransform.position == new Vector3(0f, 1f, 0f));
                return Object.FindObjectOfType<SurplusValuable>().transform.position;
            }
            Assert.True(Extract() == new Vector3(2f, 1.7f, 0f));
            // With the cart and the first bag gone, the new bag is the only one found and should
            // spawn at the surplus spawn transform itself.
            Object.DestroyImmediate(cart);
            Object.DestroyImmediate(Object.FindObjectOfType<SurplusValuable>().gameObject);
            Assert.True(Extract() == new Vector3(0f, 1f, 0f));
        }
    }
}
