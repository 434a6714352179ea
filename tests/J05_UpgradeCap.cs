/*
 * Checks Upgrade Cap, where caps are string config entries created when a MainMenuOpen object
 * appears and "-1" means no cap. A cap lowers the effect of upgrade levels above it, while the
 * stats screen still shows the stored count. The first test follows caps set at the menu into a
 * level and onto the stats screen. The second checks the one-time rewrite of old "0" or blank
 * values, and the third covers the separate monster-grab cap.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J05_UpgradeCapTests : HostTest
    {
        public J05_UpgradeCapTests(HostFixture host) : base(host) { }

        const string Caps = "Upgrade Cap - Caps";

        [Fact]
        public void Caps_made_at_the_main_menu_hold_the_effect_in_a_level_and_show_on_the_stats()
        {
            new GameObject("Main Menu").AddComponent<MainMenuOpen>();
            // Opening the main menu creates the cap entries, and the section must then hold 13
            // keys.
            Assert.Equal(13, Config.Keys.Count(k => k.Section == Caps));
            var rm = RunManager.instance;
            // Two level changes move the run into a level before the player is added.
            rm.ChangeLevel(false, true);
            rm.ChangeLevel(false, false);
            var pa = GameStandIn.AddPlayer("me", "Me");
            var pc = PlayerController.instance;
            var sm = StatsManager.instance;
            sm.playerUpgradeSpeed["me"] = 5; sm.playerUpgradeStamina["me"] = 4; sm.playerUpgradeHealth["me"] = 3;
            sm.playerUpgradeTumbleWings["me"] = 2; sm.playerUpgradeLaunch["me"] = 2;
            pa.playerHealth.health = 160;
            // Tumble Wings is capped at "0", which here means zero levels rather than no cap.
            // Launch is left uncapped as a control.
            Set(Caps, "playerUpgradeSpeed", "3"); Set(Caps, "playerUpgradeStamina", "2");
            Set(Caps, "playerUpgradeHealth", "1"); Set(Caps, "playerUpgradeTumbleWings", "0");
            float speed = pc.SprintSpeed;

            EngineLoop.Run(0.5f);
            // Speed 5 capped to 3 removes two levels, expected as exactly 2 less sprint speed.
            // Health 3 capped to 1 gives a max of 120 and pulls the current 160 down to it.
            Assert.Equal(speed - 2f, pc.SprintSpeed);
            Assert.Equal(60f, pc.EnergyStart);
            Assert.Equal(120, pa.playerHealth.maxHealth);
            Assert.Equal(120, pa.playerHealth.health);
            Assert.Equal(0, pa.upgradeTumbleWings);
            Assert.Equal(2, pa.tumble.tumbleLaunch);

            var ui = new GameObject("Stats").AddComponent<StatsUI>();
            ui.Text = new GameObject("Text").AddComponent<TMPro.TextMeshProUGUI>();
            ui.textNumbers = new GameObject("Numbers").AddComponent<TMPro.TextMeshProUGUI>();
            ui.Fetch();
            // Rows come out in alphabetical order. A capped upgrade shows its count with the cap
            // in brackets, as "5(3)", while the uncapped Launch shows only "2".
            Assert.Equal("Health\nLaunch\nSpeed\nStamina\nTumble Wings\n", ui.Text.text);
            Assert.Equal("<b>3(1)</b>\n<b>2</b>\n<b>5(3)</b>\n<b>4(2)</b>\n<b>2(0)</b>\n", ui.textNumbers.text);

            // Setting "-1" lifts the cap, and a single step is enough to bring sprint speed back.
            Set(Caps, "playerUpgradeSpeed", "-1");
            EngineLoop.Step();
            Assert.Equal(speed, pc.SprintSpeed);
        }

        [Fact]
        public void Old_zero_or_blank_caps_are_migrated_to_no_cap_once()
        {
            // Caps is saved here and restored in finally, because OpenMainMenu clears it to force
            // a rebuild and that rebuild must not outlive this test.
            var built = NorsaVel.Features.UpgradeCap.Caps;
            string Cap(string key) { Config.TryGetEntry(Caps, key, out BepInEx.Configuration.ConfigEntry<string> e); return e.Value; }
            void OpenMainMenu() { NorsaVel.Features.UpgradeCap.Caps = null; new GameObject("Main Menu").AddComponent<MainMenuOpen>(); }
            try
            {
                OpenMainMenu();
                // Clearing the migrated flag makes the next menu open run the migration again.
                Set("Upgrade Cap", "_CapZeroSemanticsMigrated", false);
                Set(Caps, "playerUpgradeSpeed", "0"); Set(Caps, "playerUpgradeRange", " "); Set(Caps, "playerUpgradeHealth", "2");
                OpenMainMenu();
                // The old "0" and the blank " " both become "-1" (no cap), while a real cap such
                // as "2" is kept.
                Assert.Equal(new[] { "-1", "-1", "2" }, new[] { Cap("playerUpgradeSpeed"), Cap("playerUpgradeRange"), Cap("playerUpgradeHealth") });
                Set(Caps, "playerUpgradeSpeed", "0");
                OpenMainMenu();
                // Once the migration has run, a new "0" is left alone as a cap of zero.
                Assert.Equal("0", Cap("playerUpgradeSpeed"));
            }
            finally { NorsaVel.Features.UpgradeCap.Caps = built; }
        }

        [Fact]
        public void The_monster_strength_cap_sets_the_grab_target_on_enemies_only_when_set()
        {
            var pa = GameStandIn.AddPlayer("me", "Me");
            StatsManager.instance.playerUpgradeStrength["me"] = 4;
            pa.physGrabber.grabStrength = 1.8f;
            var go = new GameObject("enemy");
            go.AddComponent<Rigidbody>();
            go.AddComponent<EnemyRigidbody>();
            var enemy = go.AddComponent<PhysGrabObject>();

            enemy.GrabStarted(pa.physGrabber);
            // With no monster cap set, grabbing an enemy leaves its override at 1.
            Assert.Equal(1f, enemy.overrideGrabStrength);
            enemy.GrabEnded(pa.physGrabber);

            Set("Upgrade Cap - Monster Grab", "playerUpgradeStrength (monsters)", "1");
            enemy.GrabStarted(pa.physGrabber);
            // With the cap at 1 the override becomes 1.2 / 1.8 ≈ 0.667, scaling the player's 1.8
            // strength down to the expected 1.2. Release puts it back to 1.
            Assert.Equal(1.2f / 1.8f, enemy.overrideGrabStrength, 4);
            enemy.GrabEnded(pa.physGrabber);
            Assert.Equal(1f, enemy.overrideGrabStrength);
        }
    }
}
