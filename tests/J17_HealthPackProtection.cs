/*
 * Checks that an enemy kill drops a health pack kept in a protected state, where its impact
 * detector's destroyDisable is set, and that each configured release condition clears that state.
 * Protected kills an enemy, runs the engine briefly and returns the newest pack's detector, so
 * each call adds one pack to the scene. Settings changed with Set stay in force for the rest of a
 * test.
 */
using System.Linq;
using NorsaVel.Features;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J17_HealthPackProtectionTests : HostTest
    {
        /// <summary>
        /// Registers a pack named Pack that heals 25, so every kill in this class has a pack to
        /// drop.
        /// </summary>
        public J17_HealthPackProtectionTests(HostFixture host) : base(host) => EnemyDrops.Pack("Pack", 25);

        static PhysGrabObjectImpactDetector Protected(float x, bool orb = true)
        {
            EnemyDrops.Kill(new Vector3(x, 0f, 0f), valuable: orb);
            EngineLoop.Run(0.05f);
            // Takes the last pack found, which these tests treat as the one from this kill.
            return Object.FindObjectsOfType<ItemHealthPack>().Last().GetComponent<PhysGrabObjectImpactDetector>();
        }

        [Fact]
        public void A_kill_leaves_one_pack_protected_until_held()
        {
            PhysGrabObjectImpactDetector pack = Protected(5f);
            Assert.Single(Object.FindObjectsOfType<ItemHealthPack>());
            // The pack is expected one unit above the kill point, so (5, 0, 0) becomes (5, 1, 0).
            Assert.True(pack.transform.position == new Vector3(5f, 1f, 0f) && pack.destroyDisable);
            pack.physGrabObject.GrabStarted(GameStandIn.AddPlayer("1", "P").physGrabber);
            // After one step the grab ends protection and removes the protector component.
            EngineLoop.Step();
            Assert.False(pack.destroyDisable);
            Assert.Null(pack.GetComponent<HealthPackProtector>());

            Assert.True(Protected(0f, orb: false).destroyDisable);
            // With orb false a pack still dropped above; once HealthPackEveryKill is off, an
            // orb-less kill adds none, leaving two.
            Set("Health Pack Protection", "HealthPackEveryKill", false);
            Protected(-5f, orb: false);
            Assert.Equal(2, Object.FindObjectsOfType<ItemHealthPack>().Length);
        }

        [Fact]
        public void Each_cancel_check_releases_the_pack_only_when_on()
        {
            // With player hold and the safe-area check off, a held pack in the cart stays
            // protected; the safe-area check then releases it after 0.9 s but within 1.1 s.
            Set("Orb - Cancel Checks", "EnablePlayerHold", false);
            Set("Orb - Cancel Checks", "EnableSafeAreaCheck", false);
            PhysGrabObjectImpactDetector pack = Protected(0f);
            pack.physGrabObject.GrabStarted(GameStandIn.AddPlayer("1", "P").physGrabber);
            pack.inCart = true;
            EngineLoop.Run(1.5f);
            Assert.True(pack.destroyDisable);
            Set("Orb - Cancel Checks", "EnableSafeAreaCheck", true);
            EngineLoop.Run(0.9f);
            Assert.True(pack.destroyDisable);
            EngineLoop.Run(0.2f);
            Assert.False(pack.destroyDisable);

            // Protection holds while the pack moves and ends within 1.1 s of it coming to rest.
            Set("Orb - Cancel Checks", "EnableVelocityCheck", true);
            pack = Protected(30f);
            pack.rb.velocity = Vector3.one;
            EngineLoop.Run(1.5f);
            Assert.True(pack.destroyDisable);
            pack.rb.velocity = Vector3.zero;
            EngineLoop.Run(1.1f);
            Assert.False(pack.destroyDisable);

            Set("Orb - Cancel Checks", "EnableVelocityCheck", false);
            // A 1 s timer keeps the pack protected at 0.9 s and releases it by 1.0 s.
            Set("Orb - Timer", "EnableTimer", true);
            Set("Orb - Timer", "TimerLength", 1f);
            pack = Protected(40f);
            EngineLoop.Run(0.9f);
            Assert.True(pack.destroyDisable);
            EngineLoop.Run(0.1f);
            Assert.False(pack.destroyDisable);
        }
    }
}
