// Stand-in for the game's level classes (LevelGenerator, LevelPoint, RoomVolume, RoomVolumeCheck, AssetManager, ValuablePropSwitch; not the game's code): written from NorsaVel's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public LevelPoint LevelPathTruck;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone() { Generated = true; }
}

public partial class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public RoomVolume Room;
}

// A room's trigger volume, on the "RoomVolume" layer.
public partial class RoomVolume : MonoBehaviour
{
    public bool Truck, Extraction, Explored;

    public void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("RoomVolume");
        if (GetComponent<Collider>() == null) gameObject.AddComponent<BoxCollider>().isTrigger = true;
    }

    public void SetExplored() { Explored = true; }
}

// Keeps the list of room volumes that its object's position is inside.
public partial class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

    public void Update()
    {
        CurrentRooms.Clear();
        foreach (Collider c in Physics.OverlapBox(transform.position, Vector3.one * 0.1f, Quaternion.identity,
                     LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide))
        {
            RoomVolume r = c.GetComponentInParent<RoomVolume>();
            if (r != null && !CurrentRooms.Contains(r)) CurrentRooms.Add(r);
        }
    }
}

public partial class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public Vector3 physDisabledPosition;
    public void Awake() { instance = this; }
}

public partial class ValuablePropSwitch : MonoBehaviour { }
