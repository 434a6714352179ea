// Stand-in-only control surface for the Photon stand-in (not Photon's code): written for the host and tests to drive NorsaVel's network calls.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class SentEvent
    {
        public byte Code;
        public object Content;
        public RaiseEventOptions Options;
    }

    public class RpcCall
    {
        public int ViewID;
        public string MethodName;
        public RpcTarget Target;
        public object[] Parameters;
    }

    public static class PhotonStandIn
    {
        public static List<SentEvent> Sent = new List<SentEvent>();
        public static List<RpcCall> Rpcs = new List<RpcCall>();
        public static List<Player> Closed = new List<Player>();
        public static bool LeftRoom;
        public static Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static void Reset()
        {
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.MasterClient = null;
            PhotonNetwork.LocalPlayer = new Player(-1, "", true);
            Sent.Clear();
            Rpcs.Clear();
            Closed.Clear();
            LeftRoom = false;
        }

        public static void EnterRoomAsMaster(string nick = "Host")
        {
            Enter(new Player(1, nick, true), null);
        }

        public static void EnterRoomAsClient(int masterActor = 1, int localActor = 2, string nick = "Client")
        {
            Enter(new Player(localActor, nick, true), new Player(masterActor, "Host", false));
        }

        static void Enter(Player local, Player master)
        {
            PhotonNetwork.CurrentRoom = new Room();
            PhotonNetwork.LocalPlayer = local;
            PhotonNetwork.MasterClient = master ?? local;
            PhotonNetwork.CurrentRoom.Players[local.ActorNumber] = local;
            if (master != null) PhotonNetwork.CurrentRoom.Players[master.ActorNumber] = master;
        }

        public static Player AddRemotePlayer(int actorNumber, string nickName, Hashtable props = null)
        {
            if (!PhotonNetwork.InRoom) throw new System.InvalidOperationException("PhotonStandIn: enter a room before adding players");
            var p = new Player(actorNumber, nickName, false);
            p.SetCustomProperties(props);
            PhotonNetwork.CurrentRoom.Players[actorNumber] = p;
            return p;
        }

        public static void Deliver(byte code, object content, int senderActor)
        {
            PhotonNetwork.NetworkingClient.Fire(new EventData { Code = code, Sender = senderActor, CustomData = content });
        }
    }
}
