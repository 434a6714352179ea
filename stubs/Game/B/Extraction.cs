// Stand-in for the game's ExtractionPoint, RoundDirector, Sound and TruckSafetySpawnPoint (not the game's code): written from NorsaVel's and the companion's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Surplus, Warning, Cancel, Extracting, Complete, TaxReturn }
    public State currentState, stateSetTo;
    public bool isShop;
    public int haulGoal, haulCurrent;
    public float successDelay = 1.5f;
    public Transform surplusSpawnTransform;
    public List<GameObject> haulList = new List<GameObject>();
    public Sound soundButton = new Sound();
    public AnimationCurve buttonPressAnimationCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
    public PhotonView photonView => GetComponent<PhotonView>();

    public void Awake()
    {
        if (transform.Find("Scale") == null) new GameObject("Scale").transform.SetParent(transform, false);
        if (surplusSpawnTransform == null)
        {
            surplusSpawnTransform = new GameObject("Surplus Spawn").transform;
            surplusSpawnTransform.SetParent(transform, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { stateSetTo = currentState; }

    // Applies the requested state; the host runs the haul check, the success step and the extraction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        currentState = stateSetTo;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (currentState == State.Active) HaulChecker();
        else if (currentState == State.Success) StateSet(State.Extracting);
        else if (currentState == State.Extracting)
        {
            if (RoundDirector.instance != null) RoundDirector.instance.extractionPointSurplus = haulCurrent - haulGoal;
            DestroyAllPhysObjectsInHaulList();
            SpawnTaxReturn();
            StateSet(State.Complete);
        }
    }

    // Once the haul goal is met, counts successDelay down and then succeeds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulChecker()
    {
        if (haulCurrent < haulGoal) { successDelay = 1.5f; return; }
        successDelay -= Time.deltaTime;
        if (successDelay <= 0f) StateSet(State.Success);
    }

    public bool StateIs(State state) => currentState == state;

    public void StateSet(State state)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(StateSetRPC), RpcTarget.All, state);
        else StateSetRPC(state);
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSetRPC(State state) { stateSetTo = state; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        foreach (GameObject g in haulList) if (g != null) Destroy(g);
        haulList.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnTaxReturn()
    {
        if (RoundDirector.instance == null || RoundDirector.instance.extractionPointSurplus <= 0 || surplusSpawnTransform == null) return;
        GameObject bag = new GameObject("Surplus Valuable");
        bag.transform.position = surplusSpawnTransform.position;
        bag.transform.rotation = surplusSpawnTransform.rotation;
        bag.AddComponent<SurplusValuable>();
    }
}

public partial class Sound
{
    public void Play(Vector3 position) { }
}

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int extractionPointSurplus;
    public bool extractionPointsFetched;
    public void Awake() { instance = this; }
    public void Update()
    {
        if (!extractionPointsFetched && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated) extractionPointsFetched = true;
    }
}

public partial class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    public void Awake() { instance = this; }
}
