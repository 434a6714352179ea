// Stand-in for Photon's ExitGames.Client.Photon types (not Photon's code): written from NorsaVel's calls.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }
}
