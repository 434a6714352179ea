/*
 * Checks Orb protection: a dropped orb's impact detector keeps destroyDisable set until a player
 * grabs it, and the orb stays in EVT_EnemyValuablePatch.Tracked until the next level. DropOrb
 * kills an enemy, runs 0.05 s so the orb can appear and returns the last EnemyValuable found.
 */
using System.Linq;
using NorsaVel.Features;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J16_OrbProtectionTests : HostTest
    {
        public J16_OrbProtectionTests(HostFixture host) : base(host) { }

        static EnemyValuable DropOrb()
        {
            EnemyDrops.Kill(Vector3.zero);
            EngineLoop.Run(0.05f);
            return Object.FindObjectsOfType<EnemyValuable>().Last();
        }

        [Fact]
        public void A_dropped_orb_is_protected_until_grabbed_and_tracked_until_the_next_level()
        {
            EnemyValuable orb = DropOrb();
            Assert.True(orb.impactDetector.destroyDisable);
            Assert.Contains(orb, EVT_EnemyValuablePatch.Tracked);
            orb.GetComponent<PhysGrabObject>().GrabStarted(GameStandIn.AddPlayer("1", "P").physGrabber);
            // One step after the grab, the protection is off.
            EngineLoop.Step();
            Assert.False(orb.impactDetector.destroyDisable);

            // ChangeLevel(false, true) keeps the orb tracked, while ChangeLevel(true, false)
            // clears the list.
            RunManager.instance.ChangeLevel(false, true);
            Assert.Contains(orb, EVT_EnemyValuablePatch.Tracked);
            RunManager.instance.ChangeLevel(true, false);
            Assert.Empty(EVT_EnemyValuablePatch.Tracked);

            // With HostOnlyMode on, a new orb in this host setup is neither protected nor tracked.
            Set("Orb - Hosting", "HostOnlyMode", true);
            orb = DropOrb();
            Assert.False(orb.impactDetector.destroyDisable);
            Assert.Empty(EVT_EnemyValuablePatch.Tracked);
        }
    }
}
