// Stand-in for the game's enemy classes (not the game's code): written from NorsaVel's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum EnemyState { Spawn, Despawn }

public partial class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public bool HasHealth, HasRigidbody;
    public EnemyRigidbody Rigidbody;
    public Transform CenterTransform, CustomValuableSpawnTransform;
    public EnemyState CurrentState;

    void Awake()
    {
        if (EnemyParent == null) EnemyParent = GetComponentInParent<EnemyParent>();
        if (EnemyParent != null && EnemyParent.Enemy == null) EnemyParent.Enemy = this;
        if (Health == null) Health = GetComponent<EnemyHealth>();
        HasHealth = Health != null;
        if (Rigidbody == null) Rigidbody = GetComponentInChildren<EnemyRigidbody>();
        HasRigidbody = Rigidbody != null;
        if (CenterTransform == null) CenterTransform = transform;
    }
}

public partial class EnemyRigidbody : MonoBehaviour { }
public partial class EnemyGnome : MonoBehaviour { }

public partial class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public int health = 100, healthCurrent, spawnValuableMax = 1, spawnValuableCurrent;
    public bool dead, spawnValuable = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        healthCurrent = health;
        if (enemy == null) enemy = GetComponent<Enemy>();
        if (enemy != null && enemy.Health == null) { enemy.Health = this; enemy.HasHealth = true; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSpawn() { healthCurrent = health; dead = false; }

    // Damage lowers healthCurrent; at 0 the enemy dies and the host despawns it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent -= _damage;
        if (healthCurrent > 0) return;
        DeathRPC();
        if (SemiFunc.IsMasterClientOrSingleplayer() && enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.Despawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining), PunRPC] public void HurtRPC(int _damage, Vector3 _hurtDirection) { }
    [MethodImpl(MethodImplOptions.NoInlining), PunRPC] public void DeathRPC() => dead = true;
    [MethodImpl(MethodImplOptions.NoInlining), PunRPC] public void DeathImpulseRPC() { }
}

public partial class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public Enemy Enemy;
    public Difficulty difficulty;
    public string enemyName;

    void Awake() { if (Enemy == null) Enemy = GetComponentInChildren<Enemy>(true); }

    [MethodImpl(MethodImplOptions.NoInlining), PunRPC]
    public void SpawnRPC()
    {
        if (Enemy == null) return;
        Enemy.gameObject.SetActive(true);
        Enemy.CurrentState = EnemyState.Spawn;
        if (Enemy.Health != null) Enemy.Health.OnSpawn();
    }

    // A dead enemy drops an orb (an EnemyValuable) while spawnValuable allows it and the count is under the max.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        EnemyHealth h = Enemy != null && Enemy.HasHealth ? Enemy.Health : null;
        if (h != null && h.healthCurrent <= 0 && h.spawnValuable && h.spawnValuableCurrent < h.spawnValuableMax)
        {
            Transform at = Enemy.CustomValuableSpawnTransform != null ? Enemy.CustomValuableSpawnTransform
                : Enemy.CenterTransform != null ? Enemy.CenterTransform : Enemy.transform;
            GameObject orb = new GameObject("Enemy Valuable");
            orb.transform.position = at.position;
            orb.AddComponent<Rigidbody>();
            orb.AddComponent<PhysGrabObject>();
            orb.AddComponent<PhysGrabObjectImpactDetector>();
            orb.AddComponent<ValuableObject>();
            orb.AddComponent<EnemyValuable>();
            h.spawnValuableCurrent++;
        }
        DespawnRPC();
    }

    [MethodImpl(MethodImplOptions.NoInlining), PunRPC]
    public void DespawnRPC()
    {
        if (Enemy == null) return;
        Enemy.CurrentState = EnemyState.Despawn;
        Enemy.gameObject.SetActive(false);
    }
}

public partial class EnemyBang : MonoBehaviour
{
    public Enemy enemy;
    // An exploding enemy is removed without a lethal hurt, so the explosion itself does not go through DeathRPC.
    [MethodImpl(MethodImplOptions.NoInlining), PunRPC] public void ExplodeRPC() { }
}

public partial class EnemyValuable : MonoBehaviour
{
    public PhysGrabObjectImpactDetector impactDetector;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() => impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
}
