// Stand-in for Photon Realtime's players, room and event options (not Photon's code): written from NorsaVel's calls.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>
    /// Keeps state in memory only: SetCustomProperties writes CustomProperties at once, where
    /// Photon sends the change through the server first.
    /// </summary>
    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public bool IsLocal;
        public Hashtable CustomProperties = new Hashtable();

        public Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null) return false;
            foreach (var kv in propertiesToSet)
            {
                if (kv.Value == null) CustomProperties.Remove(kv.Key);
                else CustomProperties[kv.Key] = kv.Value;
            }
            return true;
        }
    }

    public class Room
    {
        public Dictionary<int, Player> Players = new Dictionary<int, Player>();
    }

    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public void Fire(EventData ev) => EventReceived?.Invoke(ev);
    }
}
