// Stand-in for REPOLib (not the real library): written from NorsaVel's calls.
using System;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace REPOLib
{
    /// <summary>
    /// Keeps registered prefabs by name in PhotonStandIn and spawns them with Object.Instantiate
    /// outside a room, or PhotonNetwork.Instantiate on the master.
    /// </summary>
    [BepInPlugin("REPOLib", "REPOLib", "4.2.0")]
    public class REPOLibPlugin : BaseUnityPlugin { }

    public static class BundleLoader
    {
        public static void LoadBundle(string path, Action<AssetBundle> onLoaded) => onLoaded?.Invoke(AssetBundle.LoadFromFile(path));
    }
}

namespace REPOLib.Modules
{
    public class PrefabRef
    {
        public GameObject Prefab { get; set; }
        public string PrefabName { get; set; }
    }

    public static class NetworkPrefabs
    {
        public static PrefabRef RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) return null;
            PhotonStandIn.Prefabs[prefab.name] = prefab;
            return new PrefabRef { Prefab = prefab, PrefabName = prefab.name };
        }

        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation)
        {
            if (prefabRef == null) return null;
            if (!PhotonNetwork.InRoom) return UnityEngine.Object.Instantiate(prefabRef.Prefab, position, rotation);
            return PhotonNetwork.IsMasterClient ? PhotonNetwork.Instantiate(prefabRef.PrefabName, position, rotation) : null;
        }
    }
}
