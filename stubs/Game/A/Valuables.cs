// Stand-in for the game's valuables and valuable spawning (not the game's code): written from NorsaVel's calls.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class Value : ScriptableObject { public float valueMin, valueMax; }
public partial class Durability : ScriptableObject { }
public partial class PhysAudio : ScriptableObject { }

public partial class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal, dollarValueCurrent, audioPresetPitch = 1f;
    public int dollarValueOverride;
    public ValuableVolume.Type volumeType;
    public Durability durabilityPreset;
    public PhysAudio audioPreset;
    public ScriptableObject particleColors;
    public Value valuePreset;
    public PhysAttribute physAttributePreset;

    void Start() { if (SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic(); }

    // The value comes from the override when set, else from the value preset's range.
    public void DollarValueSetLogic()
    {
        if (dollarValueOverride > 0) dollarValueOriginal = dollarValueCurrent = dollarValueOverride;
        else if (valuePreset != null) dollarValueOriginal = dollarValueCurrent = Random.Range(valuePreset.valueMin, valuePreset.valueMax);
    }
}

public partial class NotValuableObject : MonoBehaviour { public bool hasHealth; public int healthCurrent; }
public partial class SurplusValuable : MonoBehaviour { public bool spilled; }
public partial class ValuableCauldronBox : MonoBehaviour { }
public partial class WizardBroomValuable : MonoBehaviour { }
public partial class PropaneTankTrap : MonoBehaviour { public bool trapActive; [MethodImpl(MethodImplOptions.NoInlining)] public void TrapActivate() => trapActive = true; }
public partial class BarrelValuable : MonoBehaviour { public bool exploded; [MethodImpl(MethodImplOptions.NoInlining)] public void Explode() => exploded = true; }
public partial class FlamethrowerValuable : MonoBehaviour { public bool stuck; [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerStuck() => stuck = true; }
public partial class FireExtinguisherValuable : MonoBehaviour { public bool stuck; [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerStuck() => stuck = true; }
public partial class MoneyValuable : MonoBehaviour { public bool burst; [MethodImpl(MethodImplOptions.NoInlining)] public void MoneyBurst() => burst = true; }
public partial class ValuableCocktail : MonoBehaviour { public bool spilled; [MethodImpl(MethodImplOptions.NoInlining)] public void SpillCocktail() => spilled = true; }

public partial class ValuableEgg : MonoBehaviour
{
    public enum State { Intact, Crack1, Crack2, Crack3, Broken }
    public State currentState;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Crack() { if (currentState < State.Broken) currentState++; }
}

public partial class BlenderValuable : MonoBehaviour
{
    public float moneyLerpTime, moneyLerpDuration = 1f, billSoupLerpTime, startLerpDuration = 1f, billSoupLerpDuration = 1f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void StateActive() { }
}

public partial class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public class DebugMeshes { public Mesh tiny, small, medium, big, wide, tall, veryTall; }
    public Type VolumeType;
    public DebugMeshes debugValuableMeshes;
}

public partial class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public int cosmeticWorldObjectDebug, cosmeticWorldObjectTargetAmount, cosmeticWorldObjectExtracted;
    public List<GameObject> cosmeticWorldObjectSetups = new List<GameObject>();
    public PhotonView photonView => GetComponent<PhotonView>();
    void Awake() => instance = this;

    // Host level setup: sorts the volumes by type, rolls one Common cosmetic box, tells the clients the count.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SetupHost()
    {
        List<ValuableVolume>[] _volumes = new List<ValuableVolume>[7];
        for (int i = 0; i < _volumes.Length; i++) _volumes[i] = new List<ValuableVolume>();
        foreach (ValuableVolume v in FindObjectsOfType<ValuableVolume>(false)) _volumes[(int)v.VolumeType].Add(v);
        int[] _volumeIndex = new int[_volumes.Length];
        yield return null;
        if (cosmeticWorldObjectSetups.Count > 0) SpawnCosmeticWorldObject(SemiFunc.Rarity.Common, _volumeIndex, _volumes);
        if (SemiFunc.IsMultiplayer() && photonView != null)
            photonView.RPC("CosmeticWorldObjectTargetSetRPC", RpcTarget.Others, cosmeticWorldObjectTargetAmount);
        VolumesAndSwitchSetup();
    }

    // A box of a rarity goes into the next free volume of the matching type (Common=Tiny ... UltraRare=Big).
    public bool SpawnCosmeticWorldObject(SemiFunc.Rarity _rarity, int[] _volumeIndex, List<ValuableVolume>[] _volumes)
    {
        int t = (int)_rarity;
        if (_volumeIndex[t] >= _volumes[t].Count) return false;
        Transform at = _volumes[t][_volumeIndex[t]++].transform;
        GameObject prefab = t < cosmeticWorldObjectSetups.Count ? cosmeticWorldObjectSetups[t] : null;
        GameObject box = prefab != null ? Instantiate(prefab, at.position, at.rotation) : new GameObject("Cosmetic World Object");
        box.transform.position = at.position;
        if (box.GetComponent<CosmeticWorldObject>() == null) box.AddComponent<CosmeticWorldObject>();
        cosmeticWorldObjectTargetAmount++;
        return true;
    }

    [PunRPC] public void CosmeticWorldObjectTargetSetRPC(int _amount) => cosmeticWorldObjectTargetAmount = _amount;

    // How many cosmetic boxes pay out per level: one more per completed level, at most 5.
    public int CosmeticWorldObjectLevelLoopsClampedGet() => Mathf.Clamp((RunManager.instance != null ? RunManager.instance.levelsCompleted : 0) + 1, 1, 5);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnValuable(GameObject _valuable, ValuableVolume _volume, string _path) => Instantiate(_valuable, _volume.transform.position, _volume.transform.rotation);

    [MethodImpl(MethodImplOptions.NoInlining)] public void VolumesAndSwitchSetup() { }
}

public partial class CosmeticWorldObject : MonoBehaviour
{
    public bool paid;

    // An extracted box pays while fewer than the level's cap have paid.
    [MethodImpl(MethodImplOptions.NoInlining), PunRPC]
    public void ExtractRPC()
    {
        ValuableDirector director = ValuableDirector.instance;
        if (director.cosmeticWorldObjectExtracted < director.CosmeticWorldObjectLevelLoopsClampedGet()) { director.cosmeticWorldObjectExtracted++; paid = true; }
    }
}

public partial class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover }
    public State state;
    public PhysGrabObject target;
    public RectTransform middle, topLeft, topRight, botLeft, botRight;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}
