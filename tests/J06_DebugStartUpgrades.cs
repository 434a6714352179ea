/*
 * Covers the Debug start settings, which on entering a level raise chosen upgrades, heal the
 * player and set the run's level, all on the host only. StartLevel sets the debug values, enters a
 * level with a worn player who already has Launch at 5, and runs 2 s so the level-start work can
 * happen.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J06_DebugStartUpgradesTests : HostTest
    {
        public J06_DebugStartUpgradesTests(HostFixture host) : base(host) { }

        PlayerAvatar StartLevel()
        {
            Set("Debug", "StartTumbleWings", 2);
            Set("Debug", "StartTumbleLaunch", 2);
            Set("Debug", "StartAtLevel", 5);
            RunManager.instance.ChangeLevel(false, true);
            RunManager.instance.ChangeLevel(false, false);
            var pa = GameStandIn.AddPlayer("me", "Me");
            StatsManager.instance.playerUpgradeLaunch["me"] = 5;
            pa.playerHealth.health = 30;
            EngineLoop.Run(2f);
            return pa;
        }

        [Fact]
        public void Level_start_raises_the_set_upgrades_heals_to_full_and_forces_the_run_level()
        {
            var pa = StartLevel();
            var sm = StatsManager.instance;
            Assert.Equal(2, sm.playerUpgradeTumbleWings["me"]);
            // Launch is already 5, above the StartTumbleLaunch of 2, so it stays at 5 rather than
            // being lowered.
            Assert.Equal(5, sm.playerUpgradeLaunch["me"]);
            Assert.Equal(100, pa.playerHealth.health);
            // StartAtLevel 5 is expected as 4 levels completed, in both the run manager and the
            // run stats.
            Assert.Equal(4, RunManager.instance.levelsCompleted);
            Assert.Equal(4, sm.runStats["level"]);
            RunManager.instance.ChangeLevel(true, false); // clears the once-per-level grant flag for other tests
        }

        [Fact]
        public void A_client_neither_grants_nor_forces_the_level()
        {
            PhotonStandIn.EnterRoomAsClient();
            var pa = StartLevel();
            // As a client, no tumble wings entry is created at all, health stays at 30 and no
            // levels count as completed.
            Assert.False(StatsManager.instance.playerUpgradeTumbleWings.ContainsKey("me"));
            Assert.Equal(30, pa.playerHealth.health);
            Assert.Equal(0, RunManager.instance.levelsCompleted);
        }
    }
}
