/*
 * Checks how a dropped pack looks and how its state crosses the network. While protected, its
 * body, plus emission and prop light are white and its icon is replaced; once grabbed they turn
 * grey, gold and yellow. The master sends the protected state as event 188 to the other players,
 * and a client applies it only from actor 1, which this test takes to be the master.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J18_EnemyPackLookTests : HostTest
    {
        public J18_EnemyPackLookTests(HostFixture host) : base(host) { }

        /// <summary>
        /// Body colour of an unprotected pack, which a client's copy also keeps until the master's
        /// event arrives.
        /// </summary>
        static readonly Color Grey = new Color(0.30f, 0.31f, 0.35f);

        [Fact]
        public void A_tracked_pack_is_white_while_protected_then_grey_and_gold_with_a_new_icon()
        {
            EnemyDrops.Pack("Pack", 25);
            EnemyDrops.Kill(Vector3.zero);
            ItemHealthPack pack = Object.FindObjectOfType<ItemHealthPack>();
            // The icon is read before the 0.05 s run, so the later NotSame shows it was replaced
            // during that run.
            EngineLoop.Step();
            Sprite icon = pack.GetComponent<ItemAttributes>().icon;
            EngineLoop.Run(0.05f);
            // The same Material objects are checked again after the grab, so the grey and gold
            // look must be set on these instances rather than on new ones.
            Material[] m = pack.mesh.materials;
            Light light = pack.propLight.lightComponent;
            // Index 0 is the body and index 1 the green plus material built by EnemyDrops.Pack,
            // here emitting white at intensity 10.
            Assert.True(m[0].color == Color.white && m[1].GetColor("_EmissionColor") == Color.white * 10f && light.color == Color.white);
            Assert.NotSame(icon, pack.GetComponent<ItemAttributes>().icon);

            pack.GetComponent<PhysGrabObject>().GrabStarted(GameStandIn.AddPlayer("1", "P").physGrabber);
            EngineLoop.Step();
            Assert.True(m[0].color == Grey && m[1].GetColor("_EmissionColor") == new Color(1f, 0.8f, 0f) * 2f && light.color == new Color(1f, 0.85f, 0.2f));
            // The emission map's pixel changes too, from the green set in EnemyDrops.Pack to a
            // yellow tone.
            Assert.True(((Texture2D)m[1].GetTexture("_EmissionMap")).GetPixel(0, 0) == new Color(0.8f, 0.8f, 0.2f));
        }

        [Fact]
        public void The_protected_state_goes_out_as_event_188_and_is_taken_from_the_master_only()
        {
            // Registers the pack prefab under the path used by the Photon instantiate call;
            // finally removes it so later tests don't find it.
            PhotonStandIn.Prefabs["Items/Pack"] = EnemyDrops.Pack("Pack", 25).prefab.Prefab;
            try
            {
                PhotonStandIn.EnterRoomAsMaster();
                EnemyDrops.Kill(Vector3.zero);
                EngineLoop.Run(0.05f);
                // Exactly one code 188 event goes out, holding the pack's view ID and true,
                // addressed to everyone but the sender.
                SentEvent sent = Assert.Single(PhotonStandIn.Sent, e => e.Code == 188);
                int id = Object.FindObjectOfType<ItemHealthPack>().GetComponent<PhotonView>().ViewID;
                Assert.Equal(new object[] { id, true }, (object[])sent.Content);
                Assert.Equal(ReceiverGroup.Others, sent.Options.Receivers);

                PhotonStandIn.Reset();
                PhotonStandIn.EnterRoomAsClient();
                // Carries the same marker string as the spawn data in J23, with 0 in place of a
                // value.
                GameObject copy = PhotonNetwork.Instantiate("Items/Pack", Vector3.zero, Quaternion.identity, 0, new object[] { "NorsaVelSISL", 0 });
                EngineLoop.Run(0.05f);
                Material body = copy.GetComponentInChildren<MeshRenderer>().materials[0];
                var on = new object[] { copy.GetComponent<PhotonView>().ViewID, true };
                // The third argument is the sender's actor number: from actor 3 the event is
                // ignored and the body stays grey, while from actor 1 it turns white.
                PhotonStandIn.Deliver(188, on, 3);
                Assert.True(body.color == Grey);
                PhotonStandIn.Deliver(188, on, 1);
                Assert.True(body.color == Color.white);
            }
            finally { PhotonStandIn.Prefabs.Remove("Items/Pack"); }
        }
    }
}
