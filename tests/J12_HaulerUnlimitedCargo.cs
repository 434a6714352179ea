/*
 * Covers the Hauler UnlimitedCargo setting on ItemValuableBox and its inside-box checker. Valuable
 * builds a valuable of a chosen size and dollar value, and Box builds a box with its screen. A
 * step of the engine loop applies the setting to the box's valueLimit, after which OnObjectsFound
 * sorts the candidates into valid items and offenders.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J12_HaulerUnlimitedCargoTests : HostTest
    {
        public J12_HaulerUnlimitedCargoTests(HostFixture host) : base(host) { }

        static PhysGrabObject Valuable(ValuableVolume.Type type, float dollars)
        {
            var go = new GameObject("v", typeof(PhysGrabObject), typeof(ValuableObject));
            var v = go.GetComponent<ValuableObject>();
            v.volumeType = type;
            v.dollarValueCurrent = dollars;
            return go.GetComponent<PhysGrabObject>();
        }

        static ItemValuableBox Box()
        {
            var box = new GameObject("box", typeof(ItemValuableBox)).GetComponent<ItemValuableBox>();
            box.textScreen = new GameObject("screen", typeof(ValuableBoxScreen)).GetComponent<ValuableBoxScreen>();
            return box;
        }

        [Fact]
        public void Host_box_takes_any_valuable_at_any_total_shows_dollars_and_off_restores_vanilla()
        {
            var box = Box();
            var big = Valuable(ValuableVolume.Type.Big, 5000f);
            // The list holds a big valuable, a small one and a plain prop with no ValuableObject.
            var found = new List<PhysGrabObject> { big, Valuable(ValuableVolume.Type.Small, 300f), new GameObject("prop", typeof(PhysGrabObject)).GetComponent<PhysGrabObject>() };
            EngineLoop.Step();
            // One step is needed for the limit to be raised to 1e9.
            Assert.Equal(1e9f, box.valueLimit);
            box.OnObjectsFound(found);
            // Both valuables are accepted whatever their size and total, and the prop is not
            // counted. The screen shows the dollar total, 5000 + 300 = 5300.
            Assert.Equal(2, box.validObjectsInBox.Count);
            Assert.Empty(box.tooBigOffenders);
            Assert.Empty(box.tooFullOffenders);
            Assert.Equal(5300, box.textScreen.value);

            Set("Hauler", "UnlimitedCargo", false);
            EngineLoop.Step();
            // With the setting off, the limit falls back to 1000 and the big valuable is reported
            // as too big. The screen is expected to read 30 in this mode.
            Assert.Equal(1000f, box.valueLimit);
            box.OnObjectsFound(found);
            Assert.Contains(big, box.tooBigOffenders);
            Assert.Equal(30, box.textScreen.value);
        }

        [Fact]
        public void Only_a_hosts_box_checker_passes_any_valuable()
        {
            PhysGrabObjectComponentInsideBoxChecker Checker() => new GameObject("checker", typeof(PhysGrabObjectComponentInsideBoxChecker)).GetComponent<PhysGrabObjectComponentInsideBoxChecker>();
            var inBox = Checker();
            inBox.transform.SetParent(Box().transform, false);
            var loose = Checker();
            var big = Valuable(ValuableVolume.Type.Big, 5000f);
            // Only a checker parented under a box passes the big valuable. A loose checker does
            // not, and neither does a boxed checker on a client.
            Assert.True(inBox.MatchesValuableTypeFilter(big));
            Assert.False(loose.MatchesValuableTypeFilter(big));
            PhotonStandIn.EnterRoomAsClient();
            Assert.False(inBox.MatchesValuableTypeFilter(big));
        }
    }
}
