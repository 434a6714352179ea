/*
 * Covers the Orb Spawning settings on enemy deaths. MaxSpawnAmount sets each enemy's
 * spawnValuableMax, and the per-difficulty probabilities decide whether a kill drops an orb. A
 * separate per-level limit caps orbs from gnomes.
 */
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J15_OrbSpawningTests : HostTest
    {
        public J15_OrbSpawningTests(HostFixture host) : base(host) { }

        [Fact]
        public void The_cap_and_each_difficultys_chance_decide_a_dead_enemys_orb()
        {
            Set("Orb - Spawning", "MaxSpawnAmount", 5);
            Assert.Equal(5, GameStandIn.AddEnemy(Vector3.zero).Enemy.Health.spawnValuableMax);
            Set("Orb - Spawning", "MaxSpawnAmount", 0);
            // A MaxSpawnAmount of 0 means no cap and is stored as int.MaxValue.
            Assert.Equal(int.MaxValue, GameStandIn.AddEnemy(Vector3.zero).Enemy.Health.spawnValuableMax);

            string[] keys = { "SmallSpawnProbability", "MediumSpawnProbability", "LargeSpawnProbability" };
            for (int d = 0; d < 3; d++)
            {
                // Difficulty d gets chance 0 and the other two get 1. A kill at d drops nothing
                // while spawnValuable stays true, and a kill at the next difficulty, wrapping from
                // 2 to 0, drops one.
                foreach (string k in keys) Set("Orb - Spawning", k, k == keys[d] ? 0f : 1f);
                EnemyHealth h = EnemyDrops.Kill(Vector3.zero, (EnemyParent.Difficulty)d);
                Assert.Equal(0, h.spawnValuableCurrent);
                Assert.True(h.spawnValuable);
                Assert.Equal(1, EnemyDrops.Kill(Vector3.zero, (EnemyParent.Difficulty)((d + 1) % 3)).spawnValuableCurrent);
            }
        }

        [Fact]
        public void Only_the_first_gnome_kills_of_a_level_drop_an_orb()
        {
            Set("Orb - Spawning", "GnomeOrbLimitPerLevel", 2);
            // With a limit of 2, the third gnome kill drops nothing, and a new level before the
            // fourth lets it drop again, giving 1, 1, 0, 1. Gnome kills always leave spawnValuable
            // false.
            RunManager.instance.ChangeLevel(true, false);
            var drops = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (i == 3) RunManager.instance.ChangeLevel(false, true);
                EnemyHealth h = EnemyDrops.Kill(Vector3.zero, gnome: true);
                drops[i] = h.spawnValuableCurrent;
                Assert.False(h.spawnValuable);
            }
            Assert.Equal(new[] { 1, 1, 0, 1 }, drops);
        }
    }
}
