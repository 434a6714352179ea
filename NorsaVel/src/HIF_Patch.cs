using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features
{
    /// Drag/hold physics movement. Right after PhysGrabObject.PhysicsGrabbingManipulation
    /// runs its native grab physics, while a player is sprinting AND the object is being
    /// grabbed, we add an acceleration that drives the object along in the player's travel
    /// direction.
    [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.PhysicsGrabbingManipulation))]
    internal static class HIF_Patch
    {
        /// <summary>
        /// Runs on every grab-physics step, so each early return below costs nothing beyond a field
        /// check; the added acceleration accumulates per physics step while the conditions hold.
        /// </summary>
        static void Postfix(PhysGrabObject __instance)
        {
            if (HeldItemFollow.Enabled == null || !HeldItemFollow.Enabled.Value) return;
            // Only the host applies the push, so clients don't add a second, conflicting force to
            // the same body.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;  // physics is server-authoritative
            if (__instance == null || __instance.rb == null || __instance.rb.isKinematic) return;
            // playerGrabbing is set whenever the object is being held — its presence is the
            // "is grabbed" signal.
            if (__instance.playerGrabbing == null || __instance.playerGrabbing.Count == 0) return;

            // Pick the first grabbing player for the velocity reference. Multi-grab is rare,
            // and using one keeps the math simple.
            PhysGrabber g = __instance.playerGrabbing[0];
            if (g == null || g.playerAvatar == null) return;
            PlayerAvatar pa = g.playerAvatar;

            if (!pa.isSprinting) return;

            // Only the horizontal part of the player's raw velocity is used.
            Vector3 rawVel = pa.rbVelocityRaw;
            Vector3 playerVel = new Vector3(rawVel.x, 0f, rawVel.z);
            float speed = playerVel.magnitude;
            // Speed here is horizontal only, so falling or jumping while sprinting does not count
            // toward the threshold.
            if (speed < HeldItemFollow.MinSprintSpeed.Value) return;

            Rigidbody rb = __instance.rb;
            Vector3 objVel = rb.velocity;
            Vector3 objHorizVel = new Vector3(objVel.x, 0f, objVel.z);

            Vector3 desiredVel = playerVel * HeldItemFollow.FollowStrength.Value;
            float objSpeed = objHorizVel.magnitude;
            // Compares magnitudes only: an object already moving fast in another direction gets no
            // push even if it lags the player's heading.
            float deficit = desiredVel.magnitude - objSpeed;
            if (deficit > 0f)
            {
                // Accelerate the object toward the desired horizontal velocity. This runs after
                // the native grab physics has finished, so the object's own handling isn't disturbed.
                // Includes the full horizontal difference, so a sideways drift is also pulled back
                // toward the player's direction. Example: player (4,0,0), strength 1, object
                // (1,0,1) gives change (3,0,-1).
                Vector3 velocityChange = desiredVel - objHorizVel;
                // Acceleration mode ignores mass, so heavy and light objects are pulled equally
                // hard for the same FollowAccel.
                rb.AddForce(velocityChange * HeldItemFollow.FollowAccel.Value, ForceMode.Acceleration);
            }
        }
    }
}
