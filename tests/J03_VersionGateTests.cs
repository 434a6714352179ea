/*
 * Checks the version gate, which publishes the plug-in version as the JPVer player property. As
 * master the plug-in closes players with another version at once and players with no version after
 * a grace period; as a client it leaves a host with another version only while EnforceVersionMatch
 * is on. Each removal sends event 187 with the name, host version, player version, a flag true
 * when a client leaves, and the actor number, and shows an on-screen label.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J03_VersionGateTests : HostTest, IDisposable
    {
        public J03_VersionGateTests(HostFixture host) : base(host) { }

        // One long offline frame lets the runner prune its on-screen notices.
        void IDisposable.Dispose() { PhotonStandIn.Reset(); EngineLoop.Step(30f); Dispose(); }

        static Hashtable Ver(string v) => new Hashtable { { "JPVer", v } };
        /// <summary>
        /// Requires exactly one event 187 to have been sent and returns its content as an array.
        /// </summary>
        static object[] Notice() => (object[])Assert.Single(PhotonStandIn.Sent, e => e.Code == 187).Content;

        [Fact]
        public void Host_publishes_its_version_and_kicks_mismatched_and_unmodded_players()
        {
            PhotonStandIn.EnterRoomAsMaster();
            var old = PhotonStandIn.AddRemotePlayer(2, "Old", Ver("0.2.36"));
            var bare = PhotonStandIn.AddRemotePlayer(3, "Bare");
            PhotonStandIn.AddRemotePlayer(4, "Same", Ver("0.2.37"));
            EngineLoop.Step();

            Assert.Equal("0.2.37", PhotonNetwork.LocalPlayer.CustomProperties["JPVer"]);
            // Only the mismatched player is closed on the first frame; the player without JPVer is
            // still waiting out its grace period.
            Assert.Equal(new[] { old }, PhotonStandIn.Closed);
            Assert.Equal(new object[] { "Old", "0.2.37", "0.2.36", false, 2 }, Notice());
            Assert.Contains(EngineLoop.GuiRecords, r => r.Kind == "Label"
                && r.Text == "Old was removed — NorsaVel version mismatch\n(host 0.2.37   •   Old 0.2.36)");

            PhotonStandIn.Sent.Clear();
            // Bare survives 9.5 s and is closed in the next 0.6 s, placing the end of the grace in
            // that window, while Old is not closed a second time.
            EngineLoop.Run(9.5f);
            Assert.Equal(new[] { old }, PhotonStandIn.Closed);
            EngineLoop.Run(0.6f);
            Assert.Equal(new[] { old, bare }, PhotonStandIn.Closed);
            Assert.Equal(new object[] { "Bare", "0.2.37", "no NorsaVel", false, 3 }, Notice());
        }

        [Fact]
        public void Client_leaves_a_host_with_another_version_only_while_enforcing()
        {
            Set("Version Gate", "EnforceVersionMatch", false);
            PhotonStandIn.EnterRoomAsClient(masterActor: 1, localActor: 2, nick: "Me");
            PhotonNetwork.MasterClient.SetCustomProperties(Ver("0.2.1"));
            // With enforcement off the client still publishes its version but stays in the room
            // and sends no notice.
            EngineLoop.Run(0.5f);
            Assert.Equal("0.2.37", PhotonNetwork.LocalPlayer.CustomProperties["JPVer"]);
            Assert.False(PhotonStandIn.LeftRoom);
            Assert.DoesNotContain(PhotonStandIn.Sent, e => e.Code == 187);

            Set("Version Gate", "EnforceVersionMatch", true);
            // Turning enforcement on acts on the next frame, with no rejoin needed.
            EngineLoop.Step();
            Assert.True(PhotonStandIn.LeftRoom);
            Assert.Equal(new object[] { "Me", "0.2.1", "0.2.37", true, 2 }, Notice());
        }

        [Fact]
        public void DisableVersionGate_in_the_cfg_creates_no_runner()
        {
            string output = J02_HostGateTests.RunHostWith(Host, "nogate", "[Debug]\nDisableVersionGate = true\n");
            Assert.Contains("[VersionGate] DISABLED via Debug/DisableVersionGate this session.", output);
            Assert.Contains("NorsaVel v0.2.37 loaded.", output);
        }
    }
}
