/*
 * Checks that with ExtraBoxesPerLevel at 5 the host spawns the extra cosmetic boxes before it
 * sends the target count, and that all but one of them pay on extraction.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J25_ExtraCosmeticBoxesTests : HostTest
    {
        public J25_ExtraCosmeticBoxesTests(HostFixture host) : base(host) { }

        [Fact]
        public void The_host_spawns_extra_boxes_before_it_sends_the_count_and_they_all_pay_but_one()
        {
            Set("Cosmetic Boxes", "ExtraBoxesPerLevel", 5);
            PhotonStandIn.EnterRoomAsMaster();
            var director = new GameObject("Valuable Director", typeof(PhotonView)).AddComponent<ValuableDirector>();
            // Gives one box prefab per rarity 0 to 3 and six volumes of each matching type, enough
            // room for every box.
            for (int r = 0; r < 4; r++)
            {
                director.cosmeticWorldObjectSetups.Add(EngineLoop.CreatePrefab("Box " + (SemiFunc.Rarity)r));
                for (int i = 0; i < 6; i++) new GameObject("Volume").AddComponent<ValuableVolume>().VolumeType = (ValuableVolume.Type)r;
            }
            director.StartCoroutine(director.SetupHost());
            EngineLoop.Step();

            CosmeticWorldObject[] boxes = Object.FindObjectsOfType<CosmeticWorldObject>();
            // Six boxes are one plus the five extra, and the RPC sends 6, so the count is sent
            // only after the extras exist.
            Assert.Equal(6, boxes.Length);
            Assert.Equal(new object[] { 6 }, PhotonStandIn.Rpcs.Single(c => c.MethodName == "CosmeticWorldObjectTargetSetRPC").Parameters);
            foreach (var box in boxes) box.ExtractRPC();
            Assert.Equal(5, boxes.Count(b => b.paid)); // the vanilla cap at level 1 is one box
        }
    }
}
