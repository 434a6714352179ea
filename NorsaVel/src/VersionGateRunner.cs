/*
 * Update runs every frame. It notices when the client enters or leaves a Photon room and clears
 * per-room state on either change. It publishes the local version once per room, then hands off to
 * the master-side check of every other player or to the client-side check of the host. Master
 * checks add up each actor's wait in _grace and mark judged actors in _resolved, so each player is
 * judged once. Removals and self-departures are sent as a custom event, which OnKickNotice
 * receives after EnsureHooked subscribes it. Both paths go through AnnounceDeparture, which skips
 * repeat actors and queues text for OnGUI to draw.
 */
using System;
using System.Collections.Generic;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

using NorsaVel.Features;

namespace NorsaVel.Features
{
    /// <summary>
    /// Automatic version gate for multiplayer rooms. Every NorsaVel client publishes its version as a
    /// Photon custom player property ("JPVer") on entering a room. The LOBBY HOST enforces that everyone
    /// matches the host's version: anyone on a different NorsaVel version, or without NorsaVel after a
    /// grace period, gets disconnected (Photon CloseConnection). A kick notice event is raised so everyone
    /// in the lobby sees who was removed and why. A client whose host runs another version, or no
    /// NorsaVel at all, leaves the room on its own. The check is skipped outside a multiplayer room.
    /// Controlled by VersionGate.EnforceVersionMatch.
    /// </summary>
    internal sealed class VersionGateRunner : MonoBehaviour
    {
        /// <summary>
        /// Serves as both the master's per-player wait and the client's wait for the host's
        /// property; both compare with &gt;=, so the limit is reached at exactly this many unscaled
        /// seconds.
        /// </summary>
        const float GraceSeconds = 10f;
        // Tolerance before we act on a missing "JPVer" property. PUN propagates each player's custom
        // properties shortly after they join, so without this grace period the master would kick
        // brand-new joiners before their own client has had a chance to publish its JPVer.

        const float NoticeSeconds = 12f;
        /// <summary>
        /// Compared by exact string equality with each peer's property, so any textual difference
        /// counts as a mismatch.
        /// </summary>
        const string LocalVersion = "0.2.37";
        const string VersionKey = "JPVer";
        /// <summary>
        /// Custom event code shared by the sender (RaiseEvent) and the receiver (OnKickNotice);
        /// both sides must use the same value.
        /// </summary>
        const byte KickNoticeEvent = 187;

        /// <summary>
        /// Whether the previous frame was in a room, so Update can detect entering and leaving.
        /// </summary>
        bool _inRoom;
        bool _advertised;          // have we published our version for this room yet?
        float _selfCheckElapsed;   // client: time spent waiting for host to stamp a version
        bool _selfCheckDone;       // client: no further self-check this room
        bool _hooked;              // listening for others' kick notices

        /// <summary>
        /// Master only: unscaled seconds each actor has so far been seen without a version
        /// property, keyed by actor number.
        /// </summary>
        readonly Dictionary<int, float> _grace = new Dictionary<int, float>();
        /// <summary>
        /// Master only: actors already judged, whether matched or kicked; they are skipped until
        /// they leave.
        /// </summary>
        readonly HashSet<int> _resolved = new HashSet<int>();
        /// <summary>
        /// Master only: other actors seen last frame, used to detect who has vanished since.
        /// </summary>
        readonly HashSet<int> _prevOthers = new HashSet<int>();
        /// <summary>
        /// Last non-empty nickname per actor, so a departed actor can still be named after it is
        /// gone from room.Players.
        /// </summary>
        readonly Dictionary<int, string> _otherNames = new Dictionary<int, string>();

        /// <summary>
        /// Static, so notices outlive per-room resets; ShowNotice caps it at four entries.
        /// </summary>
        static readonly List<Notice> _notices = new List<Notice>();
        /// <summary>
        /// Static because the static OnKickNotice handler also writes to it through
        /// AnnounceDeparture; cleared on each room entry and exit.
        /// </summary>
        static readonly HashSet<int> _departureAnnounced = new HashSet<int>();
        /// <summary>
        /// Built lazily inside OnGUI, where GUI.skin can be read.
        /// </summary>
        static GUIStyle _noticeStyle;

        struct Notice
        {
            public string Text;
            public float Until;
        }

        /// <summary>
        /// Each notice lasts NoticeSeconds of unscaled time; a fifth notice drops the oldest, e.g.
        /// A–D plus E leaves B–E.
        /// </summary>
        internal static void ShowNotice(string text)
        {
            try
            {
                _notices.Add(new Notice { Text = text, Until = Time.unscaledTime + NoticeSeconds });
                if (_notices.Count > 4)
                    _notices.RemoveAt(0);
            }
            catch { }
        }

        void OnGUI()
        {
            if (_notices.Count == 0) return;
            try
            {
                float now = Time.unscaledTime;
                // Expired notices are pruned here at draw time, not in Update.
                _notices.RemoveAll(n => n.Until <= now);
                if (_notices.Count == 0) return;

                if (_noticeStyle == null)
                {
                    _noticeStyle = new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontSize = 18,
                        fontStyle = FontStyle.Bold,
                        wordWrap = true
                    };
                    _noticeStyle.normal.textColor = new Color(1f, 0.85f, 0.2f);
                }

                // The box is at most 720 px wide and keeps 20 px margins on narrow screens, e.g.
                // Screen.width 600 gives width 560 and x 20.
                float width = Mathf.Min(720f, Screen.width - 40f);
                float x = (Screen.width - width) / 2f;
                float y = 80f;
                foreach (var n in _notices)
                {
                    // Height fits the wrapped text inside 12 px side padding plus 8 px top and
                    // bottom padding; each box is followed by an 8 px gap.
                    float height = _noticeStyle.CalcHeight(new GUIContent(n.Text), width - 24f) + 16f;
                    Color prev = GUI.color;
                    // A white texture tinted through GUI.color draws the translucent backdrop; the
                    // previous color is restored so the label is not tinted.
                    GUI.color = new Color(0f, 0f, 0f, 0.72f);
                    GUI.DrawTexture(new Rect(x, y, width, height), Texture2D.whiteTexture);
                    GUI.color = prev;
                    GUI.Label(new Rect(x + 12f, y + 8f, width - 24f, height - 16f), n.Text, _noticeStyle);
                    y += height + 8f;
                }
            }
            catch { }
        }

        void Update()
        {
            bool inRoom;
            // Any exception while reading InRoom counts as not being in a room.
            try { inRoom = PhotonNetwork.InRoom; }
            catch { inRoom = false; }

            if (!inRoom)
            {
                // Resets only when going from in-room to out of room, not on every frame spent
                // outside rooms.
                if (_inRoom) ResetState();
                return;
            }

            // Retried on each in-room frame until NetworkingClient exists; the subscription then
            // stays across rooms.
            EnsureHooked();
            // Runs once when entering a room, so nothing from a previous room carries over.
            if (!_inRoom)
            {
                _inRoom = true;
                _advertised = false;
                _grace.Clear();
                _resolved.Clear();
                _prevOthers.Clear();
                _otherNames.Clear();
                _departureAnnounced.Clear();
                _selfCheckElapsed = 0f;
                _selfCheckDone = false;
            }

            // Retried every frame until publishing completes without throwing.
            if (!_advertised)
                _advertised = TryAdvertiseVersion();

            // A null config entry means enforcement is off; the version is still published, so a
            // host can check this client either way.
            bool enforce = VersionGate.EnforceVersionMatch != null && VersionGate.EnforceVersionMatch.Value;
            if (!enforce) return;

            // The role is checked every frame, so a client that becomes master switches to master
            // checks on a later frame.
            if (PhotonNetwork.IsMasterClient)
                TickMasterChecks();
            else
                TickClientSelfCheck();
        }

        /// <summary>
        /// Clears all per-room state; _hooked is kept so the event handler is never added twice.
        /// </summary>
        void ResetState()
        {
            _inRoom = false;
            _advertised = false;
            _grace.Clear();
            _resolved.Clear();
            _prevOthers.Clear();
            _otherNames.Clear();
            _departureAnnounced.Clear();
            _selfCheckElapsed = 0f;
            _selfCheckDone = false;
        }

        /// <summary>
        /// Returns false only when an exception is thrown, so Update tries again next frame.
        /// </summary>
        bool TryAdvertiseVersion()
        {
            try
            {
                Player local = PhotonNetwork.LocalPlayer;
                var props = new ExitGames.Client.Photon.Hashtable();
                props.Add(VersionKey, LocalVersion);
                local.SetCustomProperties(props);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[VersionGate] failed to publish version: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Works in three passes: collect the current other actors and their names, handle actors
        /// who vanished since last frame, then judge each unresolved player once its version
        /// appears or its grace time runs out.
        /// </summary>
        void TickMasterChecks()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.Players == null) return;

            var players = new List<Player>(room.Players.Values);
            var others = new HashSet<int>();
            foreach (var p in players)
            {
                if (p == null || p.IsLocal) continue;
                others.Add(p.ActorNumber);
                if (!string.IsNullOrEmpty(p.NickName))
                    _otherNames[p.ActorNumber] = p.NickName;
            }

            foreach (int actor in new List<int>(_prevOthers))
            {
                if (others.Contains(actor)) continue;
                // Logs only for actors who were neither judged nor announced, e.g. a player who
                // left 3 s after joining without a JPVer; kicked players are already in _resolved.
                if (!_resolved.Contains(actor) && !_departureAnnounced.Contains(actor))
                {
                    string name = _otherNames.TryGetValue(actor, out var known) && !string.IsNullOrEmpty(known)
                        ? known
                        : "Player #" + actor;
                    Plugin.Log.LogInfo("[VersionGate] " + name + " left the lobby before their NorsaVel version could be verified — they were NOT removed by NorsaVel (left on their own or the connection dropped).");
                }
                // Drops tracking for the departed actor so these collections don't keep past
                // players.
                _grace.Remove(actor);
                _resolved.Remove(actor);
                _otherNames.Remove(actor);
            }

            // Becomes the comparison set for the next frame.
            _prevOthers.Clear();
            foreach (int actor in others)
                _prevOthers.Add(actor);

            foreach (var p in players)
            {
                if (p == null || p.IsLocal || _resolved.Contains(p.ActorNumber)) continue;

                if (TryGetVersion(p, out string version))
                {
                    // Any string other than exactly LocalVersion, e.g. "0.2.36", is announced and
                    // then kicked, so the announcement is raised before the connection is closed.
                    if (version != LocalVersion)
                    {
                        AnnounceVersionKick(p, version);
                        Kick(p);
                    }
                    // Matched or kicked, the actor is marked resolved so it is not checked again.
                    _resolved.Add(p.ActorNumber);
                    _grace.Remove(p.ActorNumber);
                }
                else
                {
                    // Adds this frame's unscaled delta to the stored wait; at 60 fps about 600
                    // frames without a JPVer reach GraceSeconds. The timer only advances on frames
                    // where this client is master.
                    float waited = (_grace.TryGetValue(p.ActorNumber, out float prev) ? prev : 0f) + Time.unscaledDeltaTime;
                    if (waited >= GraceSeconds)
                    {
                        AnnounceVersionKick(p, null);
                        Kick(p);
                        _resolved.Add(p.ActorNumber);
                        _grace.Remove(p.ActorNumber);
                    }
                    else
                    {
                        _grace[p.ActorNumber] = waited;
                    }
                }
            }
        }

        /// <summary>
        /// Decides once per room: a host version that differs means leave at once; a matching one
        /// ends the check; a host still without a version after GraceSeconds also means leave.
        /// </summary>
        void TickClientSelfCheck()
        {
            if (_selfCheckDone) return;

            Player host = PhotonNetwork.MasterClient;
            if (host != null && TryGetVersion(host, out string hostVersion))
            {
                if (hostVersion != LocalVersion)
                {
                    Plugin.Log.LogWarning("[VersionGate] Host runs NorsaVel " + hostVersion + ", we have " + LocalVersion + " — leaving.");
                    ShowNotice("You left the lobby — NorsaVel version mismatch\n(host " + hostVersion + "   •   you " + LocalVersion + ")");
                    // Broadcast before leaving, while still in the room; the host version goes
                    // second and our own third, the order OnKickNotice reads.
                    BroadcastSelfLeave(hostVersion);
                    SafeLeaveRoom();
                }
                _selfCheckDone = true;
                return;
            }

            _selfCheckElapsed += Time.unscaledDeltaTime;
            if (_selfCheckElapsed >= GraceSeconds)
            {
                // No kick-notice event is raised in this branch, only a local log and notice.
                if (host == null || !TryGetVersion(host, out _))
                {
                    Plugin.Log.LogWarning("[VersionGate] Host has no NorsaVel — leaving.");
                    ShowNotice("You left the lobby — the host isn't running NorsaVel");
                    SafeLeaveRoom();
                }
                _selfCheckDone = true;
            }
        }

        /// <summary>
        /// True only when JPVer exists and is a string; a non-string value counts as no version, so
        /// the master treats it like a missing mod once the grace period ends.
        /// </summary>
        static bool TryGetVersion(Player p, out string version)
        {
            version = null;
            if (p == null || p.CustomProperties == null) return false;
            if (p.CustomProperties.TryGetValue(VersionKey, out object value) && value is string s)
            {
                version = s;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless this client is master at call time; a failed CloseConnection is
        /// logged, not rethrown, and the caller still marks the actor resolved.
        /// </summary>
        static void Kick(Player p)
        {
            if (!PhotonNetwork.IsMasterClient || p == null) return;
            try
            {
                PhotonNetwork.CloseConnection(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[VersionGate] kick failed: " + e.Message);
            }
        }

        /// <summary>
        /// Payload order is name, host version, their version, selfLeft=false, actor, matching the
        /// indexes OnKickNotice reads.
        /// </summary>
        void AnnounceVersionKick(Player p, string detectedVer)
        {
            if (p == null) return;
            string name = string.IsNullOrEmpty(p.NickName) ? "Player #" + p.ActorNumber : p.NickName;
            string theirVer = string.IsNullOrEmpty(detectedVer) ? "no NorsaVel" : detectedVer;
            // The local announcement records the actor in _departureAnnounced, so the departure
            // pass won't announce it again.
            AnnounceDeparture(p.ActorNumber, name, LocalVersion, theirVer, false);
            try
            {
                var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                object[] payload = { name, LocalVersion, theirVer, false, p.ActorNumber };
                PhotonNetwork.RaiseEvent(KickNoticeEvent, payload, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[VersionGate] announce failed: " + e.Message);
            }
        }

        /// <summary>
        /// Falls back to actor 0 when there is no local player; selfLeft=true lets receivers accept
        /// the notice even though it does not come from the master.
        /// </summary>
        void BroadcastSelfLeave(string hostVer)
        {
            try
            {
                Player local = PhotonNetwork.LocalPlayer;
                int actor = local != null ? local.ActorNumber : 0;
                string name = local != null && !string.IsNullOrEmpty(local.NickName) ? local.NickName : "Player #" + actor;
                var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                object[] payload = { name, hostVer, LocalVersion, true, actor };
                PhotonNetwork.RaiseEvent(KickNoticeEvent, payload, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[VersionGate] self-leave announce failed: " + e.Message);
            }
        }

        static void AnnounceDeparture(int actor, string name, string hostVer, string theirVer, bool selfLeft)
        {
            // Add returns false for an actor already announced, so a duplicate event, or a local
            // plus a remote path, yields a single notice.
            if (!_departureAnnounced.Add(actor)) return;

            // The literal "no NorsaVel" marks a player without the mod. It is the same text
            // AnnounceVersionKick substitutes for a missing version.
            bool noMod = string.Equals(theirVer, "no NorsaVel", StringComparison.OrdinalIgnoreCase);
            // The log and on-screen texts carry the same facts in slightly different wording.
            string logVerb = selfLeft ? "left the lobby" : "was removed from the lobby";
            Plugin.Log.LogWarning(noMod
                ? "[VersionGate] " + name + " " + logVerb + " — no NorsaVel installed (host is running " + hostVer + ")."
                : "[VersionGate] " + name + " " + logVerb + " — NorsaVel version mismatch. Host version: " + hostVer + ", " + name + "'s version: " + theirVer + ".");

            string verb = selfLeft ? "left" : "was removed";
            ShowNotice(noMod
                ? name + " " + verb + " — no NorsaVel installed\n(host is running NorsaVel " + hostVer + ")"
                : name + " " + verb + " — NorsaVel version mismatch\n(host " + hostVer + "   •   " + name + " " + theirVer + ")");
        }

        /// <summary>
        /// If NetworkingClient is null or throws, _hooked stays false and Update retries next
        /// frame.
        /// </summary>
        void EnsureHooked()
        {
            if (_hooked) return;
            try
            {
                if (PhotonNetwork.NetworkingClient == null) return;
                PhotonNetwork.NetworkingClient.EventReceived += OnKickNotice;
                _hooked = true;
            }
            catch { }
        }

        static void OnKickNotice(EventData ev)
        {
            // Every Photon event passes through this handler, so other codes return at once.
            if (ev.Code != KickNoticeEvent) return;
            try
            {
                var data = ev.CustomData as object[];
                // At least three fields are required; a missing fourth or fifth defaults to
                // selfLeft=false and the sender's actor number.
                if (data == null || data.Length < 3) return;

                string name = data[0] as string ?? "A player";
                string hostVer = data[1] as string ?? "?";
                string theirVer = data[2] as string ?? "?";
                bool selfLeft = data.Length >= 4 && data[3] is bool left && left;
                int actor = data.Length >= 5 && data[4] is int a ? a : ev.Sender;
                bool fromMaster = PhotonNetwork.MasterClient != null && ev.Sender == PhotonNetwork.MasterClient.ActorNumber;

                // Removal notices are accepted only from the current master; self-leave notices
                // come from the leaver and are accepted from any sender.
                if (!selfLeft && !fromMaster) return;
                AnnounceDeparture(actor, name, hostVer, theirVer, selfLeft);
            }
            catch { }
        }

        /// <summary>
        /// Unsubscribes the static handler so it does not stay attached to the networking client
        /// after this component is gone.
        /// </summary>
        void OnDestroy()
        {
            if (!_hooked) return;
            try
            {
                PhotonNetwork.NetworkingClient.EventReceived -= OnKickNotice;
            }
            catch { }
            _hooked = false;
        }

        /// <summary>
        /// Exceptions are logged, not rethrown, so the calling check still marks itself done.
        /// </summary>
        static void SafeLeaveRoom()
        {
            try
            {
                PhotonNetwork.LeaveRoom(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[VersionGate] leave failed: " + e.Message);
            }
        }
    }
}
