/*
 * Binds a host-only cart speed multiplier (0.5 to 3). On the host or in solo, each CartSteer call
 * then overwrites the cart's rigidbody motion while the first grabber sprints. The cart's velocity
 * is steered toward a point 3 to 4 units along the grabber's facing. Its horizontal speed is
 * raised to match the player's, and both speed and spin are capped. The cart is also spun about
 * the vertical axis until its yaw points from the grabber through the cart.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features
{
    /// <summary>
    /// Makes the cart keep pace with sprint-pushing players instead of rubber-banding.
    /// Host-authoritative: only the host writes velocity (else fights replication).
    /// </summary>
    internal static class CartSpeedSync
    {
        public static ConfigEntry<float> CartSpeedMultiplier;
        public static void Bind(ConfigFile cfg)
        {
            CartSpeedMultiplier = HostGate.BindHostOnly(cfg,
                "Cart Speed Sync", "CartSpeedMultiplier", 1f,
                "Multiplier for how fast the cart can move while sprint-pushing. 1.0 = original behavior.",
                new AcceptableValueRange<float>(0.5f, 3f));
        }
    }

    [HarmonyPatch]
    internal static class CSS_Patches
    {
        [HarmonyPatch(typeof(PhysGrabCart), "CartSteer")]
        [HarmonyPostfix]
        public static void CartSteerPostfix(PhysGrabCart __instance)
        {
            // Clients return here; only the host or a solo game writes velocity.
            if (!HostGate.IsHostOrSolo()) return; // clients: no velocity writes

            // Original guards
            if (!(__instance.currentState == PhysGrabCart.State.Handled
                  && __instance.physGrabObjectGrabArea != null
                  && __instance.physGrabObjectGrabArea.listOfAllGrabbers.Count > 0))
                return;

            // Only the first entry in the grabber list steers; other grabbers do not affect the
            // target.
            var primary = __instance.physGrabObjectGrabArea.listOfAllGrabbers[0];
            if (primary == null || primary.playerAvatar == null) return;

            PlayerAvatar player = primary.playerAvatar;
            Rigidbody rb = __instance.rb;
            if (rb == null) return;
            if (!player.isSprinting) return; // sprint-only requirement

            // ---- Speed Multiplier ----
            float baseSpeed = 5f;
            // Speed cap for this call; for example, a multiplier of 1.5 gives 7.5.
            float customSpeed = baseSpeed * CartSpeedSync.CartSpeedMultiplier.Value;

            // Cart speed along the grabber's facing, divided by 7 and clamped to 0 to 1. For
            // example, 3.5 gives 0.5, so followFactor is 3.5.
            float velocityDot = Mathf.Clamp(Vector3.Dot(rb.velocity, primary.transform.forward) / 7f, 0f, 1f);
            float followFactor = Mathf.Lerp(3f, 4f, velocityDot);

            Vector3 playerBackward = primary.transform.rotation * Vector3.back;
            // Subtracting the backward vector places the target followFactor units ahead of the
            // player, along the grabber's facing.
            Vector3 target = player.transform.position - playerBackward * followFactor;

            // Clamping to 1 means that beyond one unit from the target, the pull no longer grows
            // with distance.
            float distance = Mathf.Clamp(Vector3.Distance(__instance.transform.position, target), 0f, 1f);

            // For example, at distance 0.4 with customSpeed 5, the target velocity has magnitude
            // 2.
            Vector3 targetVelocity = (target - __instance.transform.position).normalized * customSpeed * distance;
            targetVelocity = Vector3.ClampMagnitude(targetVelocity, customSpeed);

            // Velocity may change by at most three times the distance per call, so the correction
            // is gentle near the target.
            float speedFactor = distance * 3f;
            rb.velocity = Vector3.MoveTowards(rb.velocity, targetVelocity, speedFactor);
            rb.velocity = Vector3.ClampMagnitude(rb.velocity, customSpeed);

            // ---- Player Velocity Boost ----
            Vector3 playerVelocity = Vector3.ProjectOnPlane(player.rbVelocityRaw, Vector3.up);
            float playerSpeed = playerVelocity.magnitude;

            Vector3 currentVelocity = Vector3.ProjectOnPlane(rb.velocity, Vector3.up);
            float yVelocity = rb.velocity.y;

            // Speed is only raised when the cart is slower than the player and the player moves
            // faster than 0.5. The cart's horizontal direction and its vertical speed are kept.
            if (currentVelocity.magnitude < playerSpeed && playerSpeed > 0.5f)
            {
                currentVelocity = currentVelocity.normalized * playerSpeed;
                // A near-zero cart velocity normalizes to zero, leaving magnitude 0, so the
                // player's own horizontal velocity is used instead.
                if (currentVelocity.magnitude < 0.1f)
                    currentVelocity = playerVelocity;
                rb.velocity = new Vector3(currentVelocity.x, yVelocity, currentVelocity.z);
            }

            // ---- Rotate to look at the grabber ----
            Quaternion lookRotation = Quaternion.LookRotation(primary.transform.position - __instance.transform.position, Vector3.up);
            // Adding 180 degrees turns the look-at yaw so the cart points away from the grabber.
            Quaternion finalRotation = Quaternion.Euler(0f, lookRotation.eulerAngles.y + 180f, 0f);
            Quaternion currentRotation = Quaternion.Euler(0f, rb.rotation.eulerAngles.y, 0f);
            Quaternion delta = finalRotation * Quaternion.Inverse(currentRotation);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            // Wraps the angle into -180 to 180 so the spin takes the shorter way.
            if (angle > 180f) angle -= 360f;

            // Spin gain is between 4 and 8. For example, 90 degrees gives 0.5 × 20 = 10, clamped
            // to 8; 18 degrees gives 0.1, raised to 0.2, so 4.
            float distLook = Mathf.Clamp(Mathf.Clamp(Mathf.Abs(angle) / 180f, 0.2f, 1f) * 20f, 0f, 8f);
            Vector3 targetAngular = Vector3.ClampMagnitude(Mathf.Deg2Rad * angle * axis.normalized * distLook, 8f);
            // Angular velocity moves toward the target by at most distLook per call, then is
            // capped at 8.
            rb.angularVelocity = Vector3.MoveTowards(rb.angularVelocity, targetAngular, distLook);
            rb.angularVelocity = Vector3.ClampMagnitude(rb.angularVelocity, 8f);
        }
    }
}
