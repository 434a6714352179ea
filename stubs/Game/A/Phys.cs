// Stand-in for the game's grabbable-physics classes (not the game's code): written from NorsaVel's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool isEnemy, isMelee, dead;
    public float overrideGrabStrength = 1f;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PhysGrabObjectImpactDetector impactDetector;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        rb = GetComponent<Rigidbody>();
        if (impactDetector == null) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        isEnemy = GetComponent<EnemyRigidbody>() != null;
        isMelee = GetComponent<ItemMelee>() != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void GrabStarted(PhysGrabber player) { if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void GrabEnded(PhysGrabber player) => playerGrabbing.Remove(player);
    [MethodImpl(MethodImplOptions.NoInlining)] public void PhysicsGrabbingManipulation() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OverrideIndestructible(float _time = 0.1f) { if (impactDetector != null) impactDetector.isIndestructible = true; }
    public void ResetIndestructible() { if (impactDetector != null) impactDetector.isIndestructible = false; }
    public void Teleport(Vector3 _position, Quaternion _rotation) { transform.position = _position; transform.rotation = _rotation; }
    public void DestroyPhysGrabObject() { dead = true; Destroy(gameObject); }
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float durability = 100f, fragilityMultiplier = 1f;
    public bool destroyDisable, isIndestructible, inCart, isCart;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public Vector3 previousVelocity;
    public ValuableObject valuableObject;

    void Awake() => Link();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() => Link();
    void Link()
    {
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
        if (physGrabObject != null) physGrabObject.impactDetector = this;
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (valuableObject == null) valuableObject = GetComponent<ValuableObject>();
        isCart = GetComponent<PhysGrabCart>() != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue) => BreakRPC(valueLost, _contactPoint, breakLevel, _loseValue);

    // A value-losing break takes valueLost off the valuable and spills a coin bag's coins.
    [MethodImpl(MethodImplOptions.NoInlining), PunRPC]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        if (!_loseValue) return;
        if (valuableObject != null) valuableObject.dollarValueCurrent -= valueLost;
        SurplusValuable bag = GetComponentInParent<SurplusValuable>();
        if (bag != null) bag.spilled = true;
    }

    // An impact breaks off value in proportion to its force and the object's fragility.
    [MethodImpl(MethodImplOptions.NoInlining)] public void ImpactLight(float force, Vector3 contactPoint) => Impact(force, contactPoint, 0);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ImpactMedium(float force, Vector3 contactPoint) => Impact(force, contactPoint, 1);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ImpactHeavy(float force, Vector3 contactPoint) => Impact(force, contactPoint, 2);
    void Impact(float force, Vector3 contactPoint, int level) { if (!isIndestructible) Break(force * fragilityMultiplier, contactPoint, level, true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool effects = true)
    {
        if (destroyDisable) return;
        if (physGrabObject != null) physGrabObject.dead = true;
        Destroy(gameObject);
    }
}

public partial class PhysGrabObjectComponentInsideBoxChecker : MonoBehaviour
{
    // The box takes Tiny and Small valuables only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MatchesValuableTypeFilter(PhysGrabObject _physGrabObject)
    {
        ValuableObject v = _physGrabObject.GetComponent<ValuableObject>();
        return v != null && v.volumeType <= ValuableVolume.Type.Small;
    }
}

public partial class PhysGrabCart : MonoBehaviour
{
    public enum State { Locked, Handled }
    public State currentState;
    public Rigidbody rb;
    public PhysGrabObjectGrabArea physGrabObjectGrabArea;
    public PhysGrabInCart physGrabInCart;

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObjectGrabArea = GetComponentInChildren<PhysGrabObjectGrabArea>();
        physGrabInCart = GetComponentInChildren<PhysGrabInCart>();
    }

    // A handled cart is pulled toward a point just ahead of the first grabber, at most 5 m/s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CartSteer()
    {
        if (currentState != State.Handled || rb == null || physGrabObjectGrabArea == null || physGrabObjectGrabArea.listOfAllGrabbers.Count == 0) return;
        Transform g = physGrabObjectGrabArea.listOfAllGrabbers[0].transform;
        rb.velocity = Vector3.ClampMagnitude(g.position + g.forward * 1.5f - transform.position, 5f);
    }
}

public partial class PhysGrabObjectGrabArea : MonoBehaviour { public List<PhysGrabber> listOfAllGrabbers = new List<PhysGrabber>(); }
public partial class PhysGrabInCart : MonoBehaviour { }
public partial class PhysAttribute : ScriptableObject { public float mass; }
