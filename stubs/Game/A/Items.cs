// Stand-in for the game's item classes and inventory (not the game's code): written from NorsaVel's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class Item : ScriptableObject
{
    public class PrefabRef { public GameObject Prefab; }
    public SemiFunc.itemType itemType;
    public Value value;
    public PrefabRef prefab;
    public bool maxPurchase;
    public int maxPurchaseAmount, maxAmount, maxAmountInShop;
}

public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string instanceName, itemAssetName;
    public bool hasIcon;
    public Sprite icon;

    // Names the instance after its item and makes its inventory icon.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (item != null) itemAssetName = item.name;
        if (string.IsNullOrEmpty(instanceName)) instanceName = itemAssetName + "/" + GetInstanceID();
        SemiIconMaker maker = GetComponentInChildren<SemiIconMaker>(true);
        if (icon == null && maker != null) icon = maker.CreateIconFromRenderTexture();
        hasIcon = icon != null;
    }
}

public partial class SemiIconMaker : MonoBehaviour
{
    public Sprite CreateIconFromRenderTexture() =>
        Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
}

public partial class PropLight : MonoBehaviour { public Light lightComponent; void Awake() { if (lightComponent == null) lightComponent = GetComponent<Light>(); } }

public partial class ItemHealthPack : MonoBehaviour
{
    public int healAmount = 25;
    public bool used;
    public PropLight propLight;
    public MeshRenderer mesh;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (propLight == null) propLight = GetComponentInChildren<PropLight>(true);
        if (mesh == null) mesh = GetComponentInChildren<MeshRenderer>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining), PunRPC] public void UsedRPC() => used = true;
}

public partial class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryLifeInt = 4, batteryBars = 4, currentBars = 4;
    public bool batteryActive, isCharging;

    // Sets the charge in bars; in multiplayer it goes to everyone through the item's view.
    public void BatteryFullPercentChange(int _batteryLifeInt, bool charge)
    {
        PhotonView pv = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && pv != null) pv.RPC(nameof(BatteryFullPercentChangeRPC), RpcTarget.All, _batteryLifeInt, charge);
        else BatteryFullPercentChangeRPC(_batteryLifeInt, charge);
    }

    [PunRPC]
    public void BatteryFullPercentChangeRPC(int _batteryLifeInt, bool charge)
    {
        batteryLifeInt = currentBars = _batteryLifeInt;
        batteryLife = batteryBars > 0 ? _batteryLifeInt * 100f / batteryBars : 0f;
    }
}

public partial class ItemMelee : MonoBehaviour
{
    public float durabilityDrain = 1f;

    // A hit that costs durability drains the weapon's battery by durabilityDrain.
    [MethodImpl(MethodImplOptions.NoInlining), PunRPC]
    public void SwingHitRPC(bool durabilityLoss)
    {
        ItemBattery battery = GetComponent<ItemBattery>();
        if (durabilityLoss && battery != null) battery.batteryLife -= durabilityDrain;
    }
}

public partial class ValuableBoxScreen : MonoBehaviour { public int value; public void SetValue(int _value) => value = _value; }

public partial class ItemValuableBox : MonoBehaviour
{
    public float valueLimit = 1000f;
    public List<PhysGrabObject> validObjectsInBox = new List<PhysGrabObject>();
    public HashSet<PhysGrabObject> tooBigOffenders = new HashSet<PhysGrabObject>(), tooFullOffenders = new HashSet<PhysGrabObject>();
    public ValuableBoxScreen textScreen;

    public float CurrentValue
    {
        get
        {
            float sum = 0f;
            foreach (PhysGrabObject o in validObjectsInBox)
            {
                ValuableObject v = o != null ? o.GetComponent<ValuableObject>() : null;
                if (v != null) sum += v.dollarValueCurrent;
            }
            return sum;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }

    // Keeps the Tiny/Small valuables that fit under valueLimit; the rest are too big or too much.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnObjectsFound(List<PhysGrabObject> foundObjects)
    {
        validObjectsInBox.Clear(); tooBigOffenders.Clear(); tooFullOffenders.Clear();
        foreach (PhysGrabObject o in foundObjects)
        {
            ValuableObject v = o.GetComponent<ValuableObject>();
            if (v == null) continue;
            if (v.volumeType > ValuableVolume.Type.Small) tooBigOffenders.Add(o);
            else if (CurrentValue + v.dollarValueCurrent > valueLimit) tooFullOffenders.Add(o);
            else validObjectsInBox.Add(o);
        }
        UpdateStickyMessage();
        UpdateTextScreen();
    }

    public void UpdateStickyMessage() { }

    // The screen shows how full the box is, in percent of valueLimit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextScreen() { if (textScreen != null) textScreen.SetValue(valueLimit > 0f ? (int)(CurrentValue * 100f / valueLimit) : 0); }
}

public partial class ItemEquippable : MonoBehaviour { }
public partial class BatteryVisualLogic : MonoBehaviour { }

public partial class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<InventorySpot> inventorySpots = new List<InventorySpot>();
    void Awake() => instance = this;
    public List<InventorySpot> GetAllSpots() => inventorySpots;
}

public partial class InventorySpot : MonoBehaviour
{
    public ItemEquippable CurrentItem;
    public Sprite icon;
    public void UpdateUI()
    {
        ItemAttributes a = CurrentItem != null ? CurrentItem.GetComponent<ItemAttributes>() : null;
        icon = a != null ? a.icon : null;
    }
}
