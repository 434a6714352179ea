// Stand-in for the game's HurtCollider, ParticlePrefabExplosion and ItemVehicle (not the game's code): written from NorsaVel's calls.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HurtCollider : MonoBehaviour
{
    public bool deathPit, physDestroy, ColliderIsBox;
    public BoxCollider BoxCollider;
    public SphereCollider SphereCollider;
    public Collider Collider;
    public LayerMask LayerMask;

    public void Awake()
    {
        Collider = GetComponent<Collider>();
        BoxCollider = Collider as BoxCollider;
        SphereCollider = Collider as SphereCollider;
        ColliderIsBox = BoxCollider != null;
    }

    public void Start() { StartCoroutine(ColliderCheck()); }

    // Each frame: with physDestroy, destroys the physics objects inside its collider.
    public IEnumerator ColliderCheck()
    {
        while (true)
        {
            if (physDestroy && Collider != null)
                foreach (Collider c in Physics.OverlapBox(Collider.bounds.center, Collider.bounds.extents, Quaternion.identity,
                             LayerMask, QueryTriggerInteraction.Collide))
                {
                    PhysGrabObject p = c.GetComponentInParent<PhysGrabObject>();
                    if (p != null && !p.dead && p.impactDetector != null) p.impactDetector.DestroyObject();
                }
            yield return null;
        }
    }
}

public partial class ParticlePrefabExplosion : MonoBehaviour { }

public partial class ItemVehicle : MonoBehaviour
{
    public class Seat { public PlayerAvatar seatedPlayer; }
    public Seat[] seats = new Seat[0];
    public ItemBattery itemBattery;
    public PhysGrabObject physGrabObject;
    public ItemValuableBox valuableBox;
    public GameObject[] destructionStates = new GameObject[0];
    public int currentDestructionState;
    public bool isFullyDestroyed, valuableBoxExplosionPending;

    public void Awake()
    {
        itemBattery = GetComponent<ItemBattery>();
        physGrabObject = GetComponent<PhysGrabObject>();
        valuableBox = GetComponentInChildren<ItemValuableBox>();
    }

    public void Update() { if (SemiFunc.IsMasterClientOrSingleplayer()) UpdateDestructionState(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDestructionState()
    {
        if (itemBattery == null || destructionStates.Length == 0) return;
        int s = GetDestructionStateFromBattery();
        if (s != currentDestructionState) ChangeDestructionState(s);
    }

    // Full battery is state 0, an empty one the last (wrecked) state.
    public int GetDestructionStateFromBattery()
    {
        int last = destructionStates.Length - 1;
        return Mathf.Clamp(Mathf.RoundToInt((1f - itemBattery.batteryLife / 100f) * last), 0, last);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeDestructionState(int _stateIndex)
    {
        currentDestructionState = _stateIndex;
        isFullyDestroyed = _stateIndex == destructionStates.Length - 1;
        valuableBoxExplosionPending = isFullyDestroyed;
    }

    public void ClearSeat(int seatIndex) { seats[seatIndex].seatedPlayer = null; }
}
