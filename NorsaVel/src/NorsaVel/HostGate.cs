using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVel
{
    /// Host-authoritative settings: flagged config entries sync a snapshot from host/solo to remote clients,
    /// apply their values over the synced entries, and grey the in-game UI. Single host gate, fail-safe.
    /// MenuLib is used only for greying; sync works without it.
    internal static class HostGate
    {
        /// <summary>
        /// Sender and receiver must use the same code. Photon reserves codes from 200 up, so custom
        /// event codes stay below that.
        /// </summary>
        private const byte SyncEventCode = 189;
        /// <summary>
        /// Splits section from key inside an entry id, and key from value on each snapshot line.
        /// Section and key names must not contain it.
        /// </summary>
        private const char Sep = '\u001F';
        /// <summary>
        /// Without changes, the host resends every 3 s, so a player who joins late gets host values
        /// within about that long.
        /// </summary>
        private const float HeartbeatSeconds = 3f;
        private static readonly List<ConfigEntryBase> HostOnlyEntries = new List<ConfigEntryBase>();
        private static readonly HashSet<string> HostOnlyLabels = new HashSet<string>();
        // Labels that should hide outright (not grey) while a multiplayer session is live.
        private static readonly HashSet<string> SpOnlyLabels = new HashSet<string>();
        private static readonly Dictionary<string, string> HostValues = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> HostOnlyByLabel = new Dictionary<string, string>();
        private static bool _eventHooked;
        private static bool _dirty = true;
        private static float _heartbeat;

        /// <summary>
        /// If the game state can't be read, this counts as host, so local values stay in effect.
        /// </summary>
        internal static bool IsHostOrSolo() { try { return SemiFunc.IsMasterClientOrSingleplayer(); } catch { return true; } }
        /// <summary>
        /// If the game state can't be read, this is not a remote client, so Effective falls back to
        /// the local value.
        /// </summary>
        internal static bool IsRemoteClient() { try { return SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient(); } catch { return false; } }

        internal static ConfigEntry<T> BindHostOnly<T>(ConfigFile cfg, string section, string key, T defaultValue, string description,
            AcceptableValueBase acceptableValues = null)
        {
            var desc = acceptableValues != null
                ? new ConfigDescription(description, acceptableValues)
                : new ConfigDescription(description, null);
            var entry = cfg.Bind(section, key, defaultValue, desc);
            HostOnlyEntries.Add(entry);
            string label = FixNaming(key); // human-readable key (matches what MenuLib shows to players)
            HostOnlyLabels.Add(label);
            // If two keys give the same label, the later one wins.
            HostOnlyByLabel[label] = EntryId(entry); // lets the lock read the host's value back to show beside the label
            // A local edit forces a broadcast on the next tick instead of waiting for the
            // heartbeat.
            entry.SettingChanged += (_, __) => _dirty = true;
            return entry;
        }

        internal static T Effective<T>(ConfigEntry<T> entry)
        {
            string raw;
            // Synced values are used only while this is a remote client. A value that fails to
            // convert falls through to the local entry.
            if (IsRemoteClient() && HostValues.TryGetValue(EntryId(entry), out raw))
            {
                try { return (T)TomlTypeConverter.ConvertToValue(raw, typeof(T)); }
                catch { }
            }
            return entry.Value;
        }

        internal static bool IsHostOnlyLabel(string label) => label != null && HostOnlyLabels.Contains(label);

        // Label whose menu element should be hidden (set inactive) - not greyed - whenever a multiplayer session
        // exists. Must be called before the menu page builds.
        internal static void RegisterSpOnlyLabel(string key)
        {
            if (!string.IsNullOrEmpty(key)) SpOnlyLabels.Add(FixNaming(key));
        }

        private static bool IsInMultiplayer() { try { return SemiFunc.IsMultiplayer(); } catch { return false; } }

        private static string FixNaming(string input)
        {
            // Labels must match what MenuLib shows, because UILockPostfix compares them with the
            // factory's first argument. Example: "ShowEnemyHealth" becomes "Show Enemy Health",
            // and "HUDScale" becomes "HUD Scale".
            input = Regex.Replace(input, "([a-z])([A-Z])", "$1 $2");
            input = Regex.Replace(input, "([A-Z])([A-Z][a-z])", "$1 $2");
            input = Regex.Replace(input, @"\s+", " ");
            // Rejoins spaced initials, so "U. S." becomes "U.S.".
            input = Regex.Replace(input, @"([A-Z]\.)\s([A-Z]\.)", "$1$2");
            return input.Trim();
        }

        /// <summary>
        /// Example: section "Better Map" and key "ShowEnemies" give "Better Map", then U+001F, then
        /// "ShowEnemies".
        /// </summary>
        private static string EntryId(ConfigEntryBase e) => e.Definition.Section + Sep + e.Definition.Key;

        internal static void Init(Harmony harmony, bool createDriver)
        {
            if (createDriver)
            {
                // Runtime driver on a persistent, hidden GameObject.
                var go = new GameObject("NorsaVelHostGate");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                go.AddComponent<HostGateDriver>();
            }
            else
            {
                // DIAGNOSTIC switch (Debug/DisableHostGateDriver): no host-config sync / tint receiving this session.
                Plugin.Log.LogWarning("[HostGate] driver DISABLED via Debug/DisableHostGateDriver — no host-config sync / tint receiver this session.");
            }
            // This runs even when the driver is disabled, so the menu hooks are still installed.
            TryPatchConfigUI(harmony);
        }

        // Players edit values in REPOConfig / MenuLib directly, so the grey-out must apply there too. MenuLib owns
        // every element factory (MenuLib.MenuAPI.CreateREPO*), so we Postfix every matching overload once at plugin load.
        private static void TryPatchConfigUI(Harmony harmony)
        {
            try
            {
                Type api = AccessTools.TypeByName("MenuLib.MenuAPI");
                if (api == null) { Plugin.Log.LogInfo("[HostGate] MenuLib not present; host-only settings won't be greyed (still host-authoritative)."); return; }
                var lockPostfix = new HarmonyMethod(typeof(HostGate).GetMethod("UILockPostfix", BindingFlags.Static | BindingFlags.NonPublic));
                int patched = 0;
                // Every public static overload with these names is patched, and each overload adds
                // to the logged count.
                foreach (MethodInfo mi in api.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (mi.Name == "CreateREPOSlider" || mi.Name == "CreateREPOInputField" || mi.Name == "CreateREPOToggle")
                    {
                        harmony.Patch(mi, postfix: lockPostfix);
                        patched++;
                    }
                }
                Plugin.Log.LogInfo($"[HostGate] hooked {patched} REPOConfig element factories for host-only greying.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostGate] config-UI patch failed: " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                HookEventIfNeeded();
                NorsaVel.Features.HealthPackTintSync.EnsureHooked(); // host item-tint sync
                if (IsHostOrSolo())
                {
                    // Values received while this was a client are dropped once this instance is
                    // host or solo.
                    if (HostValues.Count > 0) HostValues.Clear(); // host's own effective values authoritative locally
                    if (IsInRoom())
                    {
                        // The step is HostGateDriver.Interval, the time between ticks. With a 3 s
                        // heartbeat, that means a broadcast every sixth tick.
                        _heartbeat -= HostGateDriver.Interval;
                        // _dirty clears only after a broadcast inside a room, so changes made
                        // outside a room are sent after joining.
                        if (_dirty || _heartbeat <= 0f) { BroadcastSnapshot(); _dirty = false; _heartbeat = HeartbeatSeconds; }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostGate] tick: " + e.Message); }
        }

        private static bool IsInRoom() { try { return PhotonNetwork.InRoom; } catch { return false; } }

        private static void HookEventIfNeeded()
        {
            // Subscribes only once. Until NetworkingClient exists, each tick tries again.
            if (_eventHooked) return;
            try
            {
                if (PhotonNetwork.NetworkingClient == null) return;
                PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
                _eventHooked = true;
            }
            catch { /* networking not up yet; retry next tick */ }
        }

        private static void BroadcastSnapshot()
        {
            // With no host-only entries registered, no event is raised.
            if (HostOnlyEntries.Count == 0) return;
            var sb = new StringBuilder();
            foreach (var e in HostOnlyEntries)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(EntryId(e)).Append(Sep).Append(e.GetSerializedValue());
            }
            // The snapshot goes to Others only, so the host never applies its own snapshot.
            var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(SyncEventCode, sb.ToString(), opts, SendOptions.SendReliable);
        }

        private static void OnPhotonEvent(EventData ev)
        {
            if (ev.Code != SyncEventCode) return;
            try
            {
                // Only snapshots from the current master client are applied.
                if (PhotonNetwork.MasterClient != null && ev.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
                if (!IsRemoteClient()) return;
                string data = ev.CustomData as string;
                if (string.IsNullOrEmpty(data)) return;
                ApplySnapshot(data);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostGate] event: " + e.Message); }
        }

        private static void ApplySnapshot(string blob)
        {
            foreach (string line in blob.Split('\n'))
            {
                // The limit of 3 keeps any separator inside the value as part of kv[2]. kv[0] +
                // Sep + kv[1] rebuilds the EntryId. Entries are merged in and never removed.
                string[] kv = line.Split(new char[] { Sep }, 3);
                if (kv.Length < 3) continue;
                HostValues[kv[0] + Sep + kv[1]] = kv[2];
            }
        }

        // MenuLib element-factory postfix: every host-only setting element builds greyed-inactive (coroutine: after Awake).
        // Reflection only, so no compile-time MenuLib reference is needed.
        private static void UILockPostfix(object[] __args, object __result)
        {
            try
            {
                // The factory's first argument is taken as the label.
                if (__result == null || __args == null || __args.Length == 0) return;
                var label = __args[0] as string;
                var element = __result as UnityEngine.MonoBehaviour;
                if (element == null) return;

                // Settings that are meaningful only in solo play hide outright the moment a multiplayer connection exists,
                // so players aren't shown no-op toggles.
                if (label != null && SpOnlyLabels.Contains(label) && IsInMultiplayer())
                {
                    // The coroutine runs on the element itself, so it stops if the element is
                    // destroyed first.
                    element.StartCoroutine(HideAfterStart(element));
                    return;
                }

                // Greying applies only to remote clients in a multiplayer session.
                if (IsHostOrSolo() || !IsRemoteClient()) return; // hosts/solo clients edit their own values
                if (!IsHostOnlyLabel(label)) return;
                element.StartCoroutine(LockAfterStart(element, label));
            }
            catch { /* UI locking is cosmetic; never break menu creation */ }
        }

        private static IEnumerator HideAfterStart(UnityEngine.MonoBehaviour element)
        {
            yield return null;
            yield return null; // beat the element's own Awake so its components' initial interactable state doesn't re-enable us
            if (element != null) element.gameObject.SetActive(false);
        }

        private static IEnumerator LockAfterStart(UnityEngine.MonoBehaviour element, string label)
        {
            yield return null; // let the slider/input/toggle Awake wire up before we disable it
            yield return null; // and beat REPOConfig's async page population (which enables widgets after creation)
            if (element == null) yield break;
            try
            {
                // Grey label text.
                Color grey = new Color(0.55f, 0.55f, 0.6f, 0.65f);
                foreach (var tmp in element.GetComponentsInChildren<TextMeshProUGUI>(true)) tmp.color = grey;
                // Disable the interactive value widget(s) by name so the player can't edit them.
                foreach (var mb in element.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
                {
                    string n = mb.GetType().Name;
                    // Widgets are matched by type name, because MenuLib types are not referenced
                    // at compile time.
                    if (n == "REPOSlider" || n == "REPOInputField" || n == "REPOToggle" || n == "REPOElement")
                        mb.enabled = false;
                }
                // Belt & suspenders: reflectively drive `interactable` to false on every component that has it.
                foreach (var sel in element.GetComponentsInChildren<UnityEngine.Behaviour>(true))
                {
                    var prop = sel.GetType().GetProperty("interactable");
                    // Only writable bool properties named interactable are set. Any failure on one
                    // component is ignored.
                    if (prop != null && prop.PropertyType == typeof(bool) && prop.CanWrite)
                    {
                        try { prop.SetValue(sel, false); } catch { }
                    }
                }
                ShowHostValueOnLabel(element, label);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostGate] lock: " + e.Message); }
        }

        // Show the host's own (synced) value beside the host-controlled setting's label so players can read it
        // without opening the (now-disabled) control. No-op until the host's snapshot arrives.
        private static void ShowHostValueOnLabel(UnityEngine.MonoBehaviour element, string label)
        {
            if (label == null) return;
            string id;
            if (!HostOnlyByLabel.TryGetValue(label, out id)) return;
            string raw;
            // With no snapshot yet, the label stays unchanged. It is written once at lock time, so
            // later snapshots don't refresh it.
            if (!HostValues.TryGetValue(id, out raw)) return;
            Type t = element.GetType();
            object labelObj = t.GetField("labelTMP")?.GetValue(element) ?? t.GetProperty("labelTMP")?.GetValue(element);
            var tmp = labelObj as TextMeshProUGUI;
            if (tmp == null) return;
            // Example: "Show Enemies   (host: ON)".
            tmp.text = label + "   (host: " + PrettyValue(raw) + ")";
        }

        // Booleans are serialized as true/false; show them as ON/OFF.
        private static string PrettyValue(string serialized)
        {
            if (string.Equals(serialized, "true", StringComparison.OrdinalIgnoreCase)) return "ON";
            if (string.Equals(serialized, "false", StringComparison.OrdinalIgnoreCase)) return "OFF";
            return serialized;
        }
    }

    internal sealed class HostGateDriver : MonoBehaviour
    {
        /// <summary>
        /// HostGate.Tick lowers its heartbeat by this same 0.5 s per call.
        /// </summary>
        internal const float Interval = 0.5f;
        private float _timer;
        private void Update()
        {
            // The timer starts at 0, so the first Update ticks right away.
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = Interval;
            HostGate.Tick();
        }
    }

}
