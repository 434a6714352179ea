/*
 * Checks that the grab ray reaches grabRange when that is beyond 10 m and never reaches less than
 * 10 m. The grabber faces +z from the origin, with one target 12 m straight ahead and another
 * about 9.49 m away, off to the side.
 */
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J13_LongReachGrabTests : HostTest
    {
        public J13_LongReachGrabTests(HostFixture host) : base(host) { }

        [Fact]
        public void Grab_ray_reaches_grabRange_beyond_10m_but_never_less()
        {
            var grabber = GameStandIn.AddPlayer("s1", "P").physGrabber;
            var target = new GameObject("far", typeof(BoxCollider), typeof(Rigidbody), typeof(PhysGrabObject)).GetComponent<PhysGrabObject>();
            target.transform.position = new Vector3(0f, 0f, 12f);
            var near = new GameObject("near", typeof(BoxCollider), typeof(Rigidbody), typeof(PhysGrabObject)).GetComponent<PhysGrabObject>();
            near.transform.position = new Vector3(3f, 0f, 9f);

            grabber.grabRange = 4f;
            // With range 4, nothing is grabbed straight ahead, because the 12 m target lies past
            // the 10 m floor.
            grabber.RayCheck(true);
            Assert.Null(grabber.grabbedPhysGrabObject);
            // Turned toward (3,0,9), which is √(9+81) ≈ 9.49 m away, the grabber takes the near
            // object even though the range is only 4.
            grabber.transform.rotation = Quaternion.LookRotation(near.transform.position);
            grabber.RayCheck(true);
            Assert.Same(near, grabber.grabbedPhysGrabObject);
            grabber.ReleaseObjectRPC(true, 0f);

            // At a range of 15, the ray reaches the 12 m target straight ahead.
            grabber.grabRange = 15f;
            grabber.transform.rotation = Quaternion.identity;
            grabber.RayCheck(true);
            Assert.Same(target, grabber.grabbedPhysGrabObject);
            grabber.ReleaseObjectRPC(true, 0f);
        }
    }
}
