/*
 * Checks the host gate, which carries the host's settings to clients through Photon event 189. As
 * master the plug-in sends its settings shortly after a change and again about every 3 s; as a
 * client it takes only the master's snapshot and then locks, relabels or hides MenuLib elements.
 * Tests drive time through EngineLoop and read or inject events through PhotonStandIn, and
 * RunHostWith starts a separate host process for cases set in the .cfg.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MenuLib;
using NorsaVel.Features;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorsaVel.Tests
{
    public class J02_HostGateTests : HostTest, IDisposable
    {
        // A driver tick offline drops host values that an earlier client session left behind.
        public J02_HostGateTests(HostFixture host) : base(host) => EngineLoop.Run(0.6f);

        /// <summary>
        /// Re-implementing IDisposable sends xUnit's dispose call here first: it leaves the room,
        /// ticks the driver offline, then calls the base Dispose, which restores touched settings.
        /// </summary>
        void IDisposable.Dispose() { PhotonStandIn.Reset(); EngineLoop.Run(0.6f); Dispose(); }

        /// <summary>
        /// Counts sent events with code 189, the ones carrying settings lines.
        /// </summary>
        static int Snapshots() => PhotonStandIn.Sent.Count(e => e.Code == 189);

        [Fact]
        public void Host_sends_a_changed_setting_at_once_and_resends_every_3_s()
        {
            PhotonStandIn.EnterRoomAsMaster();
            // Steps up to 240 frames until the first snapshot after joining goes out, then clears
            // the list so only the send caused by the change is counted.
            for (int i = 0; i < 240 && Snapshots() == 0; i++) EngineLoop.Step();
            PhotonStandIn.Sent.Clear();

            Set("Unbreakable Valuables", "DamageMultiplier", 2f);
            EngineLoop.Run(0.55f);
            var sent = Assert.Single(PhotonStandIn.Sent, e => e.Code == 189);
            // The content is newline-separated lines, each section, key and value joined by
            // U+001F, so the changed value appears as a whole line.
            Assert.Contains("Unbreakable Valuables\u001FDamageMultiplier\u001F2", ((string)sent.Content).Split('\n'));

            PhotonStandIn.Sent.Clear();
            // No snapshot in the next 2.7 s but one in the 0.6 s after pins the periodic resend to
            // that window.
            EngineLoop.Run(2.7f);
            Assert.Equal(0, Snapshots());
            EngineLoop.Run(0.6f);
            Assert.Equal(1, Snapshots());
        }

        [Fact]
        public void Client_takes_the_masters_snapshot_and_ignores_another_actors()
        {
            PhotonStandIn.EnterRoomAsClient(masterActor: 1, localActor: 2);
            var cargo = HaulerUnlimitedCargo.UnlimitedCargo;
            // Actor 3 is not the master, so its snapshot is ignored and the local true still takes
            // effect.
            PhotonStandIn.Deliver(189, "Hauler\u001FUnlimitedCargo\u001Ffalse", 3);
            Assert.True(HostGate.Effective(cargo));
            // The same line from master actor 1 makes the effective value false while the local
            // ConfigEntry keeps true.
            PhotonStandIn.Deliver(189, "Hauler\u001FUnlimitedCargo\u001Ffalse", 1);
            Assert.False(HostGate.Effective(cargo));
            Assert.True(cargo.Value);
        }

        [Fact]
        public void MenuLib_elements_of_a_client_are_locked_or_hidden()
        {
            PhotonStandIn.EnterRoomAsClient();
            PhotonStandIn.Deliver(189, "Hauler\u001FUnlimitedCargo\u001Ftrue", 1);
            var page = new GameObject("page").transform;
            // A host-gated toggle, a local-only slider and a toggle that clients hide.
            var cargo = MenuAPI.CreateREPOToggle("Unlimited Cargo", page);
            var local = MenuAPI.CreateREPOSlider("Health Font Size", page);
            var mute = MenuAPI.CreateREPOToggle("Mute Audio While Paused", page);
            EngineLoop.Step();
            EngineLoop.Step();

            Assert.False(cargo.GetComponent<Toggle>().interactable);
            Assert.False(cargo.enabled);
            // A locked element is greyed and its label shows the host's value, ON from the
            // delivered true.
            Assert.Equal(new Color(0.55f, 0.55f, 0.6f, 0.65f), cargo.labelTMP.color);
            Assert.Equal("Unlimited Cargo   (host: ON)", cargo.labelTMP.text);
            Assert.True(local.GetComponent<Slider>().interactable);
            Assert.Equal("Health Font Size", local.labelTMP.text);
            // This element is hidden by deactivating its GameObject rather than locked.
            Assert.False(mute.gameObject.activeSelf);
        }

        // Runs the host in another game folder whose .cfg already holds the given lines, less the removed plug-in files, and returns its output.
        internal static string RunHostWith(HostFixture host, string name, string cfg, params string[] removed)
        {
            // The process id in the folder name keeps separate runs apart; any old folder is
            // deleted first.
            string game = Path.Combine(Path.GetTempPath(), "norsavel-" + name + "-" + Environment.ProcessId);
            if (Directory.Exists(game)) Directory.Delete(game, true);
            // Layout restores the fixture's root afterwards, so the in-process host keeps its own
            // paths.
            host.Layout(game);
            // Written after Layout, so the given lines are what the new host finds in its .cfg
            // when it starts.
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "minotro.repo.norsavel.cfg"), cfg);
            foreach (string file in removed) File.Delete(Path.Combine(game, "BepInEx", "plugins", file));
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" \"{game}\"")
            { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            // Reads all output before waiting for exit, so a full output pipe cannot block the
            // child process.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void DisableHostGateDriver_in_the_cfg_creates_no_driver()
        {
            string output = RunHostWith(Host, "nodriver", "[Debug]\nDisableHostGateDriver = true\n");
            Assert.Contains("[HostGate] driver DISABLED via Debug/DisableHostGateDriver", output);
            Assert.Contains("NorsaVel v0.2.37 loaded.", output);
        }
    }
}
