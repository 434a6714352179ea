// Stand-in for Photon PUN's network, views and RPCs (not Photon's code): written from NorsaVel's calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; internal set; } = new Player(-1, "", true);
        public static Player MasterClient { get; internal set; }
        public static Room CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;

        /// <summary>
        /// Only appends the event to PhotonStandIn.Sent, where PUN would send it to other clients;
        /// sendOptions is ignored.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            PhotonStandIn.Sent.Add(new SentEvent { Code = eventCode, Content = eventContent, Options = raiseEventOptions });
            return true;
        }

        /// <summary>
        /// Removes the player from the room at once and records it in PhotonStandIn.Closed, whereas
        /// PUN asks the server to disconnect that player.
        /// </summary>
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient || kickPlayer == null || kickPlayer.IsLocal) return false;
            if (!CurrentRoom.Players.Remove(kickPlayer.ActorNumber)) return false;
            PhotonStandIn.Closed.Add(kickPlayer);
            return true;
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            CurrentRoom = null;
            MasterClient = null;
            PhotonStandIn.LeftRoom = true;
            return true;
        }

        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);

        /// <summary>
        /// Clones prefabs registered in PhotonStandIn.Prefabs rather than loading them from
        /// Resources, and adds a PhotonView when the prefab has none.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom || !PhotonStandIn.Prefabs.TryGetValue(prefabName, out GameObject prefab) || prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView pv = go.GetComponent<PhotonView>();
            if (pv == null) pv = go.AddComponent<PhotonView>();
            pv.InstantiationData = data;
            return go;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        static int _lastId;
        int _viewId;

        public object[] InstantiationData;

        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId != 0 && Views.TryGetValue(_viewId, out PhotonView old) && ReferenceEquals(old, this)) Views.Remove(_viewId);
                _viewId = value;
                if (value == 0) return;
                Views[value] = this;
                _lastId = Math.Max(_lastId, value);
            }
        }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;

        /// <summary>
        /// Gives a view with no ID, or with an ID another view holds, the next number above the
        /// highest seen; in PUN, IDs are set in the scene or allocated on instantiation.
        /// </summary>
        public void Awake()
        {
            PhotonView taken = _viewId == 0 ? null : Find(_viewId);
            if (_viewId == 0 || (taken != null && !ReferenceEquals(taken, this))) ViewID = _lastId + 1;
            else ViewID = _viewId;
        }

        public void OnDestroy() => ViewID = 0;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            PhotonStandIn.Rpcs.Add(new RpcCall { ViewID = ViewID, MethodName = methodName, Target = target, Parameters = parameters });
            bool here = target == RpcTarget.All || target == RpcTarget.AllBuffered
                || (target == RpcTarget.MasterClient && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient));
            if (!here) return;
            foreach (MonoBehaviour c in gameObject.GetComponents<MonoBehaviour>())
            {
                for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = FindRpc(t, methodName, parameters, out object[] args);
                    if (m == null) continue;
                    m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args, null);
                    break;
                }
            }
        }

        static MethodInfo FindRpc(Type t, string name, object[] given, out object[] args)
        {
            args = null;
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (m.Name != name || !m.IsDefined(typeof(PunRPC), true)) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (given.Length > ps.Length) continue;
                object[] a = new object[ps.Length];
                bool fits = true;
                for (int i = 0; i < ps.Length && fits; i++)
                {
                    if (i < given.Length)
                    {
                        a[i] = given[i];
                        fits = given[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(given[i]);
                    }
                    else if (ps[i].HasDefaultValue) a[i] = ps[i].DefaultValue;
                    else fits = false;
                }
                if (fits) { args = a; return m; }
            }
            return null;
        }
    }
}
