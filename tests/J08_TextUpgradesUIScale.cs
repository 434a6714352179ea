/*
 * Checks that StatsUI.Fetch sets both upgrade text objects to the configured scale as an absolute
 * value instead of multiplying the current one. Fetching twice at 0.8 must leave 0.8, not 0.64,
 * and setting 1 must return both objects to unit scale.
 */
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J08_TextUpgradesUIScaleTests : HostTest
    {
        public J08_TextUpgradesUIScaleTests(HostFixture host) : base(host) { }

        [Fact]
        public void Stats_fetch_draws_the_upgrade_text_at_the_set_scale_without_compounding()
        {
            GameStandIn.AddPlayer("me", "Me");
            // One upgraded player gives Fetch a row to draw.
            StatsManager.instance.playerUpgradeSpeed["me"] = 2;
            var ui = new GameObject("Stats").AddComponent<StatsUI>();
            ui.Text = new GameObject("Text").AddComponent<TMPro.TextMeshProUGUI>();
            ui.textNumbers = new GameObject("Numbers").AddComponent<TMPro.TextMeshProUGUI>();

            Set("Upgrades UI", "TextUpgradesUIScale", 0.8f);
            ui.Fetch();
            ui.Fetch();
            Assert.Equal(Vector3.one * 0.8f, ui.Text.transform.localScale);
            Assert.Equal(Vector3.one * 0.8f, ui.textNumbers.transform.localScale);
            Set("Upgrades UI", "TextUpgradesUIScale", 1f);
            ui.Fetch();
            Assert.Equal(Vector3.one, ui.Text.transform.localScale);
            Assert.Equal(Vector3.one, ui.textNumbers.transform.localScale);
        }
    }
}
