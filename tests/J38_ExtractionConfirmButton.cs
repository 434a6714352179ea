/*
 * Checks the extraction point confirm button. On the host, each non-shop extraction point gets a
 * ConfirmButton, recorded in EPCB_ExtractionPointPatch.ConfirmButtons and placed at the point's
 * Scale child. The button's visible part shows while the point is active. Reaching the haul goal
 * does not finish extraction until the button is pushed, and a push before the goal or during the
 * countdown cancels. The last test runs the host with and without the asset bundle and checks the
 * logged lines.
 */
using com.github.valrovia.ExtractionPointConfirmButton.MonoBehaviours;
using NorsaVel.Features;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J38_ExtractionConfirmButtonTests : HostTest
    {
        public J38_ExtractionConfirmButtonTests(HostFixture host) : base(host) { }

        static ExtractionPoint Point(bool shop = false)
        {
            var go = new GameObject("Extraction Point") { transform = { position = new Vector3(5f, 0f, 5f) } };
            go.AddComponent<PhotonView>();
            var ep = go.AddComponent<ExtractionPoint>();
            ep.isShop = shop;
            // A Scale child at local (0, 1, 2) under a point at (5, 0, 5) puts the button at (5,
            // 1, 7).
            ep.transform.Find("Scale").localPosition = new Vector3(0f, 1f, 2f);
            ep.haulGoal = 100;
            // The button is spawned only after this frame.
            EngineLoop.Step();
            return ep;
        }

        static bool Shown(ConfirmButton b) => b.transform.Find("Object").gameObject.activeSelf;

        [Fact]
        public void The_host_spawns_a_button_at_each_point_and_extraction_waits_for_its_push_after_the_goal()
        {
            Assert.True(ExtractionPointConfirmButton.PrefabReady);
            ExtractionPoint ep = Point();
            ConfirmButton button = EPCB_ExtractionPointPatch.ConfirmButtons[ep];
            Assert.Equal(new Vector3(5f, 1f, 7f), button.transform.position);
            Assert.False(Shown(button));
            ep.StateSet(ExtractionPoint.State.Active);
            Assert.True(Shown(button));

            ep.haulCurrent = 100;
            // After 3 s at the goal the state is still Active, so the push is required.
            EngineLoop.Run(3f);
            Assert.Equal(ExtractionPoint.State.Active, ep.stateSetTo);
            button.OnClick();
            // Within 1.9 s of the push the point completes with successDelay 0, and the button
            // hides with white emission. Another 0.2 s brings successDelay back to 1.5.
            EngineLoop.Run(1.9f);
            Assert.Equal(0f, ep.successDelay);
            Assert.Equal(ExtractionPoint.State.Complete, ep.currentState);
            Assert.False(Shown(button));
            Assert.Equal(Color.white, button.transform.Find("Object/ButtonVisual").GetComponent<MeshRenderer>().material.GetColor("_EmissionColor"));
            EngineLoop.Run(0.2f);
            Assert.Equal(1.5f, ep.successDelay);
        }

        [Fact]
        public void A_push_short_of_the_goal_or_in_the_countdown_cancels_and_shops_and_clients_get_no_button()
        {
            ExtractionPoint ep = Point();
            ConfirmButton button = EPCB_ExtractionPointPatch.ConfirmButtons[ep];
            ep.StateSet(ExtractionPoint.State.Active);
            EngineLoop.Step();
            button.OnClick();
            // A push with haul 0, below the goal of 100, sets Cancel.
            Assert.Equal(ExtractionPoint.State.Cancel, ep.stateSetTo);

            ep.haulCurrent = 100;
            ep.StateSet(ExtractionPoint.State.Success);
            EngineLoop.Step();
            button.OnClick();
            // A push during the Success countdown cancels as well.
            Assert.Equal(ExtractionPoint.State.Cancel, ep.stateSetTo);

            // A shop point gets no button, and no point gets one when running as a client.
            Assert.False(EPCB_ExtractionPointPatch.ConfirmButtons.ContainsKey(Point(shop: true)));
            PhotonStandIn.EnterRoomAsClient();
            Assert.False(EPCB_ExtractionPointPatch.ConfirmButtons.ContainsKey(Point()));
        }

        [Fact]
        public void The_bundle_is_read_beside_the_plugin_in_the_game_folder_and_without_it_NorsaVel_still_loads()
        {
            // Builds the path the host is expected to search, under the temp folder and keyed by
            // run name and process ID.
            static string Bundle(string name) => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "norsavel-" + name + "-" + System.Environment.ProcessId,
                "BepInEx", "plugins", "extractionpointconfirmbutton_assets");
            Assert.Contains($"Loading asset bundle from \"{Bundle("bundle")}\"", J02_HostGateTests.RunHostWith(Host, "bundle", ""));
            // This run must log the missing bundle path and still report that NorsaVel loaded.
            string output = J02_HostGateTests.RunHostWith(Host, "nobundle", "", "extractionpointconfirmbutton_assets");
            Assert.Contains($"AssetBundle not found at \"{Bundle("nobundle")}\"", output);
            Assert.Contains("NorsaVel v0.2.37 loaded.", output);
        }
    }
}
