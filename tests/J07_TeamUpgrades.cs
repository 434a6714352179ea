/*
 * Verifies Team Upgrades sharing, where a purchase by player "a" through PunManager is expected to
 * give the same level to teammate "b" on the host. Team builds the two players plus a modded
 * jetpack key. Buy returns both counts, reading a missing entry as 0, and counts carry over
 * between buys within one test.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J07_TeamUpgradesTests : HostTest
    {
        public J07_TeamUpgradesTests(HostFixture host) : base(host) { }

        const string S = "Team Upgrades - Shared";

        // Two players and a modded upgrade key; StatsManager.Start sorts the keys on the first frame.
        static void Team()
        {
            StatsManager.instance.dictionaryOfDictionaries["playerUpgradeJetpack"] = new Dictionary<string, int>();
            GameStandIn.AddPlayer("a", "A");
            GameStandIn.AddPlayer("b", "B", local: false);
            EngineLoop.Step();
        }

        static (int, int) Buy(string key)
        {
            PunManager.instance.UpgradePlayer("a", key, 1);
            var d = StatsManager.instance.dictionaryOfDictionaries[key];
            return (d.GetValueOrDefault("a"), d.GetValueOrDefault("b"));
        }

        [Fact]
        public void A_bought_upgrade_goes_to_every_teammate_once()
        {
            Team();
            Assert.Equal((1, 1), Buy("playerUpgradeSpeed"));
            Assert.Equal((1, 1), Buy("playerUpgradeJetpack"));
        }

        [Fact]
        public void Sharing_follows_its_settings_and_runs_only_on_the_host()
        {
            Team();
            Set(S, "EnableCustomUpgradeSyncing", false);
            // With custom syncing off, the modded jetpack stays with the buyer while the vanilla
            // speed key is still shared.
            Assert.Equal((1, 0), Buy("playerUpgradeJetpack"));
            Assert.Equal((1, 1), Buy("playerUpgradeSpeed"));
            Set(S, "EnableSharedUpgrades", false);
            // With sharing off entirely, speed goes only to "a", giving 2 for the buyer and still
            // 1 for "b".
            Assert.Equal((2, 1), Buy("playerUpgradeSpeed"));
            Set(S, "EnableSharedUpgrades", true);
            PhotonStandIn.EnterRoomAsClient();
            // Even with sharing back on, a client shares nothing, so "a" reaches 3 and "b" stays
            // at 1.
            Assert.Equal((3, 1), Buy("playerUpgradeSpeed"));
        }
    }
}
