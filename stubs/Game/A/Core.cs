// Stand-in for the game's SemiFunc and run managers (not the game's code): written from NorsaVel's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static partial class SemiFunc
{
    public enum Rarity { Common }
    /// <summary>
    /// Only three item types exist here, at the game's own values; the game's enum has more
    /// members.
    /// </summary>
    public enum itemType { drone = 0, item_upgrade = 3, healthPack = 8 }

    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();
    public static bool IsNotMasterClient() => IsMultiplayer() && !IsMasterClient();

    static bool LevelIs(System.Func<RunManager, Level> pick)
    {
        RunManager r = RunManager.instance;
        return r != null && r.levelCurrent != null && r.levelCurrent == pick(r);
    }
    public static bool RunIsShop() => LevelIs(r => r.levelShop);
    public static bool RunIsLobby() => LevelIs(r => r.levelLobby);
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static void StatSetRunLevel(int _level) => StatsManager.instance.runStats["level"] = _level;

    public static string PlayerGetSteamID(PlayerAvatar _player) => _player.steamID;
    public static string PlayerGetName(PlayerAvatar _player) => _player.playerName;
    public static Color PlayerGetColorMain(PlayerAvatar _player) => _player.color;

    [MethodImpl(MethodImplOptions.NoInlining)] public static void PlayerDamagingPlayerHost(PlayerAvatar _attacker, PlayerAvatar _victim) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void PlayerShopKeeperPhysObjectHitPlayerHost(PlayerAvatar _attacker, PlayerAvatar _victim) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void PlayerCarryThrustHost(PlayerAvatar _carrier, PlayerAvatar _victim) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void PlayerVehicleImpactHitPlayerHost(PlayerAvatar _driver, PlayerAvatar _victim) { }
}

public partial class Level : ScriptableObject { }

public partial class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    public Level levelCurrent, levelShop, levelLobby;
    public List<Level> levels = new List<Level>();
    void Awake() => instance = this;

    // A finished level leads to the shop (or the lobby when failed), the shop to the lobby, the lobby to the next level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        Level next = SemiFunc.RunIsLevel() ? (_levelFailed ? levelLobby : levelShop)
            : SemiFunc.RunIsShop() ? levelLobby
            : levels.Count > 0 ? levels[levelsCompleted % levels.Count] : null;
        UpdateLevel(next != null ? next.name : "", _completedLevel ? levelsCompleted + 1 : levelsCompleted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(string _levelName, int _levelsCompleted)
    {
        levelsCompleted = _levelsCompleted;
        levelCurrent = new List<Level>(levels) { levelShop, levelLobby }.Find(l => l != null && l.name == _levelName);
    }
}

public partial class GameDirector : MonoBehaviour
{
    public enum gameState { Main }
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState = gameState.Main;
    public bool outroStart;
    void Awake() => instance = this;
}

public partial class StatsManager : MonoBehaviour
{
    public class LocalizedName { public string text; public string GetLocalizedString() => text; }
    public class UpgradeInfo { public string displayName; public LocalizedName displayNameLocalized; }

    public static StatsManager instance;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public Dictionary<string, int> playerUpgradeSpeed = new(), playerUpgradeStrength = new(), playerUpgradeThrow = new(),
        playerUpgradeRange = new(), playerUpgradeStamina = new(), playerUpgradeExtraJump = new(), playerUpgradeHealth = new(),
        playerUpgradeMapPlayerCount = new(), playerUpgradeTumbleWings = new(), playerUpgradeCrouchRest = new(),
        playerUpgradeTumbleClimb = new(), playerUpgradeDeathHeadBattery = new(), playerUpgradeLaunch = new(),
        itemsPurchased = new(), runStats = new();
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, UpgradeInfo> upgradesInfo = new Dictionary<string, UpgradeInfo>();

    // Every Dictionary<string,int> field is listed in dictionaryOfDictionaries under its own name.
    void Awake()
    {
        instance = this;
        foreach (var f in typeof(StatsManager).GetFields())
            if (f.FieldType == typeof(Dictionary<string, int>)) dictionaryOfDictionaries[f.Name] = (Dictionary<string, int>)f.GetValue(this);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }

    public Dictionary<string, int> FetchPlayerUpgrades(string _steamID)
    {
        var r = new Dictionary<string, int>();
        foreach (var kv in dictionaryOfDictionaries)
            if (kv.Key.StartsWith("playerUpgrade")) r[kv.Key] = kv.Value.GetValueOrDefault(_steamID);
        return r;
    }
    public void ItemPurchase(string _itemName) => itemsPurchased[_itemName] = itemsPurchased.GetValueOrDefault(_itemName) + 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemRemove(string instanceName)
    {
        string key = instanceName.Split('/')[0];
        if (itemsPurchased.TryGetValue(key, out int n) && n > 0) itemsPurchased[key] = n - 1;
    }
}

public partial class StatsUI : MonoBehaviour
{
    public TMPro.TextMeshProUGUI Text, textNumbers;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fetch()
    {
        string names = "", nums = "";
        foreach (var kv in StatsManager.instance.FetchPlayerUpgrades(PlayerController.instance.playerSteamID))
            if (kv.Value > 0) { names += kv.Key + "\n"; nums += "<b>" + kv.Value + "</b>\n"; }
        Text.text = names;
        textNumbers.text = nums;
    }
}

public partial class PunManager : MonoBehaviour
{
    public static PunManager instance;
    void Awake() => instance = this;

    // A bought upgrade: raises the player's count for that upgrade key by _amount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int UpgradePlayer(string _steamID, string _upgradeKey, int _amount)
    {
        Dictionary<string, int> d = StatsManager.instance.dictionaryOfDictionaries[_upgradeKey];
        return d[_steamID] = d.GetValueOrDefault(_steamID) + _amount;
    }
}

public partial class BuildManager : MonoBehaviour
{
    public class Version { public string title; }
    public static BuildManager instance;
    public Version version;
    void Awake() => instance = this;
}

public partial class MainMenuOpen : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

// Stand-in-only control surface for the host and the tests.
public static partial class GameStandIn
{
    static readonly List<GameObject> made = new List<GameObject>();
    static GameObject Make(string name) { var g = new GameObject(name); made.Add(g); return g; }
    static Level NewLevel(string name) { var l = ScriptableObject.CreateInstance<Level>(); l.name = name; return l; }

    public static void Reset()
    {
        foreach (GameObject g in made) if (g != null) Object.Destroy(g);
        made.Clear();
        PlayerAvatar.instance = null; PlayerController.instance = null; StatsManager.instance = null; RunManager.instance = null;
        GameDirector.instance = null; PunManager.instance = null; BuildManager.instance = null; ValuableDirector.instance = null;
        WorldSpaceUIParent.instance = null; Inventory.instance = null;
    }

    // The managers of a level, no players: RunIsLevel() is true afterwards.
    public static GameObject StartEmptyLevel()
    {
        Reset();
        GameObject go = Make("Game Managers");
        go.AddComponent<BuildManager>().version = new BuildManager.Version { title = "v0.4.4.3" };
        go.AddComponent<StatsManager>();
        go.AddComponent<PunManager>();
        go.AddComponent<GameDirector>();
        RunManager rm = go.AddComponent<RunManager>();
        rm.levels.Add(NewLevel("Level - Stand-in"));
        rm.levelShop = NewLevel("Level - Shop");
        rm.levelLobby = NewLevel("Level - Lobby");
        rm.levelCurrent = rm.levels[0];
        return go;
    }

    // A player avatar (with PhysGrabber, PlayerHealth, PlayerTumble); the local one also carries the PlayerController.
    public static PlayerAvatar AddPlayer(string steamID, string name, bool local = true, Vector3 position = default)
    {
        PlayerAvatar prev = PlayerAvatar.instance;
        GameObject go = Make(name);
        go.transform.position = position;
        PlayerAvatar pa = go.AddComponent<PlayerAvatar>();
        pa.steamID = steamID; pa.playerName = name; pa.isLocal = local;
        pa.physGrabber = go.AddComponent<PhysGrabber>();
        pa.physGrabber.playerAvatar = pa;
        pa.playerHealth = go.AddComponent<PlayerHealth>();
        pa.tumble = go.AddComponent<PlayerTumble>();
        PlayerAvatar.instance = local ? pa : prev;
        if (local) { PlayerController pc = go.AddComponent<PlayerController>(); pc.playerAvatarScript = pa; pc.playerSteamID = steamID; }
        return pa;
    }

    // An EnemyParent with a child "Enable" carrying Enemy + EnemyHealth (despawning deactivates only the child).
    public static EnemyParent AddEnemy(Vector3 position, EnemyParent.Difficulty difficulty = EnemyParent.Difficulty.Difficulty1, int health = 100)
    {
        GameObject go = Make("Enemy");
        go.transform.position = position;
        EnemyParent ep = go.AddComponent<EnemyParent>();
        ep.difficulty = difficulty; ep.enemyName = "Enemy";
        GameObject body = new GameObject("Enable");
        body.transform.SetParent(go.transform, false);
        Enemy e = body.AddComponent<Enemy>();
        EnemyHealth h = body.AddComponent<EnemyHealth>();
        h.health = h.healthCurrent = health;
        ep.Enemy = e; e.EnemyParent = ep; e.Health = h; e.HasHealth = true; e.CenterTransform = body.transform; h.enemy = e;
        return ep;
    }
}
