// Stand-in for the game's player classes (not the game's code): written from NorsaVel's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string steamID, playerName;
    public Color color = Color.white;
    public bool isLocal, isSprinting, deadSet, isDisabled;
    public Vector3 rbVelocityRaw, clientPositionCurrent, LastNavmeshPosition;
    public PhysGrabber physGrabber;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public MapToolController mapToolController;
    public PlayerDeathHead playerDeathHead;
    public int upgradeMapPlayerCount, upgradeTumbleWings, upgradeCrouchRest, upgradeTumbleClimb, upgradeDeathHeadBattery;

    // The first avatar becomes the local instance; every avatar joins GameDirector.PlayerList.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (instance == null) { instance = this; isLocal = true; }
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (physGrabber == null) physGrabber = GetComponentInChildren<PhysGrabber>();
        if (playerHealth == null) playerHealth = GetComponentInChildren<PlayerHealth>();
        if (tumble == null) tumble = GetComponentInChildren<PlayerTumble>();
    }

    public void PlayerDeath(int enemyIndex) { deadSet = true; PlayerDeathRPC(enemyIndex); }
    [MethodImpl(MethodImplOptions.NoInlining), PunRPC] public void PlayerDeathRPC(int enemyIndex) => isDisabled = true;
    [MethodImpl(MethodImplOptions.NoInlining), PunRPC] public void ReviveRPC(bool _revivedByTruck) { deadSet = false; isDisabled = false; }
}

public partial class PlayerTumble : MonoBehaviour { public int tumbleLaunch; }

public partial class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public bool healthSet;
    void Start() => healthSet = true;
    public void Heal(int healAmount, bool effect) => health = Mathf.Min(health + healAmount, maxHealth);
}

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public string playerSteamID;
    public float SprintSpeed = 5f, SprintSpeedUpgrades, playerOriginalSprintSpeed = 5f, EnergyStart = 40f, EnergyCurrent = 40f;
    public int JumpExtra;
    void Awake() => instance = this;
}

public partial class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float grabStrength = 1f, throwStrength, grabRange = 4f;
    public PhysGrabObject grabbedPhysGrabObject;
    public PhotonView photonView => GetComponent<PhotonView>();
    void Awake() { if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>(); }

    // Looks 10 m ahead along the grabber's forward; with _grab, grabs the PhysGrabObject hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RayCheck(bool _grab)
    {
        if (!Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, 10f, -1, QueryTriggerInteraction.Ignore)) return;
        PhysGrabObject target = hit.collider.GetComponentInParent<PhysGrabObject>();
        if (_grab && target != null) { grabbedPhysGrabObject = target; target.GrabStarted(this); }
    }

    [PunRPC]
    public void ReleaseObjectRPC(bool physGrabEnded, float _disableTimer, int releaseObjectViewID = -1)
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.GrabEnded(this);
        grabbedPhysGrabObject = null;
    }
}
