/*
 * Checks the damage numbers added to the world-space UI's valueLostList when an enemy is hurt. On
 * the host, Hurt shows the number in the configured size and highlight colour, and a wall fades it
 * out. On a client, HurtRPC shows the number and lowers local health as well. On the host HurtRPC
 * changes nothing, and with ShowEnemyDamage off no number appears. ui is kept per test so its list
 * can be counted.
 */
using NorsaVel.Features;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J27_EnemyDamageNumbersTests : HostTest
    {
        readonly WorldSpaceUIParent ui;
        public J27_EnemyDamageNumbersTests(HostFixture host) : base(host) { ui = GameStandIn.AddWorldSpaceUI(); }

        [Fact]
        public void Hurt_on_the_host_shows_a_damage_number_hidden_behind_a_wall()
        {
            Set("Enemy Damage Display", "DamageFontSize", 30f);
            Set("Enemy Damage Display", "DamageFontHighlightColor", "yellow");
            Set("Enemy Damage Display", "DamageFontColor", "cyan");
            new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            EnemyHealth h = GameStandIn.AddEnemy(new Vector3(4, 0, 0)).Enemy.Health;

            h.Hurt(25, Vector3.forward);
            EngineLoop.Run(0.05f);
            // One hit makes exactly one number, the damage with a minus sign.
            WorldSpaceUIValueLost pop = Assert.Single(ui.valueLostList);
            Assert.Equal("-25", pop.text.text);
            Assert.Equal(30f, pop.text.fontSize);
            // text.color starts at the highlight colour, yellow, while textColor holds the normal
            // colour, cyan.
            Assert.True(pop.text.color == new Color(1, 1, 0, 1));
            Assert.True(pop.textColor == new Color(0, 1, 1, 1));
            CanvasGroup group = pop.GetComponent<CanvasGroup>();
            Assert.Equal(1f, group.alpha);

            // A wall between the camera at the origin and the enemy at x = 4 fades the number
            // fully within 0.2 s, and removing the wall brings it back.
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(2, 0, 0);
            wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 10, 10);
            EngineLoop.Run(0.2f);
            Assert.Equal(0f, group.alpha);
            Object.Destroy(wall);
            EngineLoop.Run(0.2f);
            Assert.Equal(1f, group.alpha);
        }

        [Fact]
        public void HurtRPC_on_a_client_shows_the_number_and_mirrors_health_down_to_zero()
        {
            PhotonStandIn.EnterRoomAsClient();
            EnemyHealth h = GameStandIn.AddEnemy(Vector3.one, health: 50).Enemy.Health;
            EngineLoop.Run(0.05f);

            h.HurtRPC(30, Vector3.forward);
            // A zero-damage hit adds no number, so the list holds only one entry.
            h.HurtRPC(0, Vector3.forward);
            EngineLoop.Run(0.05f);
            // 50 less 30 leaves 20, which the health label shows as 20/50.
            Assert.Equal(20, h.healthCurrent);
            Assert.Equal("-30", Assert.Single(ui.valueLostList).text.text);
            Assert.Equal("20/50", SEH_Manager.HealthUIElements[h].GetComponent<TextMeshProUGUI>().text);

            // A further 30 against the 20 left stops at 0, adds a second number and removes the
            // health label.
            h.HurtRPC(30, Vector3.forward);
            Assert.Equal(0, h.healthCurrent);
            Assert.Equal(2, ui.valueLostList.Count);
            Assert.False(SEH_Manager.HealthUIElements.ContainsKey(h));
        }

        [Fact]
        public void No_number_from_HurtRPC_on_the_host_nor_with_ShowEnemyDamage_off()
        {
            PhotonStandIn.EnterRoomAsMaster();
            EnemyHealth h = GameStandIn.AddEnemy(Vector3.one).Enemy.Health;
            // On the master, HurtRPC leaves health at the full 100.
            h.HurtRPC(10, Vector3.forward);
            Assert.Equal(100, h.healthCurrent);

            Set("Enemy Damage Display", "ShowEnemyDamage", false);
            // Hurt still applies the damage, 100 down to 90, but with the setting off no number is
            // added.
            h.Hurt(10, Vector3.forward);
            EngineLoop.Run(0.05f);
            Assert.Equal(90, h.healthCurrent);
            Assert.Empty(ui.valueLostList);
        }
    }
}
