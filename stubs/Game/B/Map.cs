// Stand-in for the game's map classes (Map, MapLayer, MapCustom, MapBacktrack, MapToolController, PlayerDeathHead; not the game's code): written from NorsaVel's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    public int PlayerLayer;
    public float Scale = 1f;
    public Transform OverLayerParent, PlayerGraphicTransform;
    public List<MapLayer> Layers = new List<MapLayer>();

    public void Awake()
    {
        Instance = this;
        if (OverLayerParent == null)
        {
            OverLayerParent = new GameObject("Over Layer").transform;
            OverLayerParent.SetParent(transform, false);
        }
        if (Layers.Count == 0)
        {
            MapLayer l = new GameObject("Layer 0").AddComponent<MapLayer>();
            l.transform.SetParent(transform, false);
            l.positionMin = float.NegativeInfinity;
            Layers.Add(l);
        }
    }

    // The layer with the highest floor at or below y.
    public MapLayer GetLayerParent(float y)
    {
        MapLayer best = null;
        foreach (MapLayer l in Layers)
            if (l != null && l.positionMin <= y && (best == null || l.positionMin > best.positionMin)) best = l;
        return best != null ? best : Layers[0];
    }

    // Creates the map icon of a MapCustom at its flattened, scaled position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCustom(MapCustom mapCustom, Sprite sprite, Color color)
    {
        MapCustomEntity e = new GameObject("Map Custom " + mapCustom.name).AddComponent<MapCustomEntity>();
        e.transform.SetParent(OverLayerParent, false);
        Vector3 p = mapCustom.transform.position;
        e.transform.position = new Vector3(p.x, 0f, p.z) * Scale + OverLayerParent.position;
        e.spriteRenderer = e.gameObject.AddComponent<SpriteRenderer>();
        e.spriteRenderer.sprite = sprite;
        e.spriteRenderer.color = color;
        mapCustom.mapCustomEntity = e;
    }
}

public partial class MapLayer : MonoBehaviour
{
    public int layer;
    public float positionMin;
}

public partial class MapCustom : MonoBehaviour
{
    public Sprite sprite;
    public Color color = Color.white;
    public MapCustomEntity mapCustomEntity;

    public void Start() { Add(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Add()
    {
        if (mapCustomEntity == null && Map.Instance != null) Map.Instance.AddCustom(this, sprite, color);
    }
}

public partial class MapCustomEntity : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
}

public partial class MapBacktrack : MonoBehaviour
{
    public GameObject pointPrefab;
    public int amount;
    public float spacing, pointWait;
}

public partial class MapBacktrackPoint : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
    public bool animating;

    // Shows the point, dimmed when it is on another map layer than the player.
    public void Show(bool sameLayer)
    {
        if (spriteRenderer == null) return;
        spriteRenderer.enabled = true;
        Color c = spriteRenderer.color;
        c.a = sameLayer ? 1f : 0.5f;
        spriteRenderer.color = c;
    }
}

public partial class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    public bool Active;
    public void Awake() { if (instance == null) instance = this; }
}

public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}
