/*
 * Checks the enemy health labels held in SEH_Manager.HealthUIElements, keyed by EnemyHealth. A
 * live enemy gets a current/max text in the configured size and colour that follows it and hides
 * by range and behind walls. The entry is removed on death, explosion or despawn, and no labels
 * exist while ShowEnemyHealth is off. Enemy builds the body the label height is measured from, and
 * Label returns null when the entry is missing or its object is destroyed.
 */
using NorsaVel.Features;
using TMPro;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J26_EnemyHealthLabelsTests : HostTest
    {
        /// <summary>
        /// Adds the world-space UI that the labels are expected to appear in.
        /// </summary>
        public J26_EnemyHealthLabelsTests(HostFixture host) : base(host) { GameStandIn.AddWorldSpaceUI(); }

        // An enemy whose rigidbody carries a 2 m high body and a large trigger volume.
        static EnemyHealth Enemy(Vector3 at)
        {
            Enemy e = GameStandIn.AddEnemy(at).Enemy;
            var body = new GameObject("Rigidbody");
            body.transform.SetParent(e.transform, false);
            e.Rigidbody = body.AddComponent<EnemyRigidbody>();
            // The solid box is 2 m high and centred on the enemy, so its top is 1 m above the
            // enemy's position.
            body.AddComponent<BoxCollider>().size = new Vector3(1, 2, 1);
            body.AddComponent<SphereCollider>().radius = 5f;
            body.GetComponent<SphereCollider>().isTrigger = true;
            return e.Health;
        }

        static TextMeshProUGUI Label(EnemyHealth h) =>
            SEH_Manager.HealthUIElements.TryGetValue(h, out var ui) && ui != null ? ui.GetComponent<TextMeshProUGUI>() : null;

        [Fact]
        public void A_live_enemy_gets_a_current_max_label_that_follows_it()
        {
            Set("Enemy Health Display", "HealthFontSize", 20f);
            // The colour is given by name; cyan is expected as (0, 1, 1, 1).
            Set("Enemy Health Display", "HealthFontColor", "cyan");
            GameStandIn.AddPlayer("1", "me");
            EnemyHealth h = Enemy(new Vector3(3, 0, 0));
            h.healthCurrent = 35;
            // 35 of the default 100 health, shown as 35/100.
            EngineLoop.Run(0.1f);

            TextMeshProUGUI text = Label(h);
            Assert.Equal("35/100", text.text);
            Assert.Equal(20f, text.fontSize);
            Assert.True(text.color == new Color(0, 1, 1, 1));
            // One step after the move, the label is expected over the new position.
            h.enemy.transform.position = new Vector3(6, 0, 2);
            EngineLoop.Step();
            // 0.15 above the top of the solid body; the trigger volume is left out.
            Assert.True(text.transform.position == new Vector3(6, 1.15f, 2));
        }

        [Fact]
        public void The_label_hides_beyond_range_and_behind_a_wall_unless_through_walls()
        {
            GameStandIn.AddPlayer("1", "me");
            // The camera sits 1 m low, so its ray to the label passes through the enemy's body.
            new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>().transform.position = Vector3.down;
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(2, 0, 0);
            // A thin wall at x = 2 stands between the camera near the origin and the enemy at x =
            // 4.
            wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 10, 10);
            TextMeshProUGUI text = Label(Enemy(new Vector3(4, 0, 0)));
            EngineLoop.Run(0.1f);
            // While HealthThroughWalls keeps its starting value, the wall doesn't hide the label.
            Assert.Equal(1f, text.alpha);

            Set("Enemy Health Display", "HealthThroughWalls", false);
            EngineLoop.Run(0.2f);
            Assert.Equal(0f, text.alpha);
            // Off the raycast's layers the wall hides nothing, nor does the enemy's own body.
            wall.layer = LayerMask.NameToLayer("Player");
            EngineLoop.Run(0.2f);
            Assert.Equal(1f, text.alpha);

            // The enemy at x = 4 is more than 3 m from the origin, so the shorter range hides the
            // label.
            Set("Enemy Health Display", "HealthShowRange", 3f);
            EngineLoop.Step();
            Assert.Equal(0f, text.alpha);
        }

        [Fact]
        public void The_label_goes_on_death_explosion_despawn_and_ShowHealth_off()
        {
            // Four enemies, one for each removal path: death RPC, death impulse RPC, explosion and
            // despawn.
            EnemyHealth dead = Enemy(Vector3.zero), impulse = Enemy(Vector3.one), blown = Enemy(Vector3.up), gone = Enemy(Vector3.right);
            EnemyBang bang = blown.gameObject.AddComponent<EnemyBang>();
            bang.enemy = blown.enemy;
            EngineLoop.Run(0.1f);
            // Kept to show that the label object itself is destroyed, not just dropped from the
            // dictionary.
            TextMeshProUGUI first = Label(dead);

            dead.DeathRPC();
            impulse.DeathImpulseRPC();
            bang.ExplodeRPC();
            gone.enemy.EnemyParent.Despawn();
            // Entries go as soon as each call runs, but the label object is only gone after the
            // next step.
            foreach (EnemyHealth h in new[] { dead, impulse, blown, gone })
                Assert.False(SEH_Manager.HealthUIElements.ContainsKey(h));
            EngineLoop.Step();
            Assert.True(first == null);

            // Respawning the despawned enemy gives it a fresh label at full health.
            gone.enemy.EnemyParent.SpawnRPC();
            EngineLoop.Run(0.1f);
            Assert.Equal("100/100", Label(gone).text);

            Set("Enemy Health Display", "ShowEnemyHealth", false);
            // An enemy added after the setting is off gets no label, and the respawned enemy's
            // label is removed too.
            EnemyHealth late = Enemy(Vector3.back);
            EngineLoop.Run(0.1f);
            Assert.Null(Label(gone));
            Assert.Null(Label(late));
        }
    }
}
