// Stands in for the host game's enemies: the identifier (health, damage, death into a falling
// corpse), the shared Enemy body (knockback and its recovery), the per-type scripts the plug-in
// patches (Zombie and Machine walk at the player, Drone hovers toward it), the tracker of live
// enemies, the enemy types the plug-in names and the boss bar marker.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public enum EnemyType { Filth, Stray, Drone, Cerberus, Swordsmachine, Streetcleaner, Statue, Mannequin, Turret, V2, V2Second, Enrager, Spider }

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    // With an Enemy on the object its health is the real one and this mirrors it.
    public float health = 1f;
    public bool dead, isBoss, bigEnemy, flying, useBrakes = true;
    public string hitter;
    public Drone drone;
    public Spider spider;

    // Parts are looked up at Start, so the host may add the components in any order.
    private void Start()
    {
        drone = GetComponent<Drone>();
        spider = GetComponent<Spider>();
        if (MonoSingleton<EnemyTracker>.Instance != null) MonoSingleton<EnemyTracker>.Instance.enemies.Add(this);
    }

    private void OnDestroy()
    {
        if (MonoSingleton<EnemyTracker>.Instance != null) MonoSingleton<EnemyTracker>.Instance.enemies.Remove(this);
    }

    public Transform GetCenter() { return transform; }

    // The multiplier is the damage; the force pushes a body that is not kinematic.
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier = 0f, GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false, bool fromExplosion = false)
    {
        if (dead) return;
        Enemy e = GetComponent<Enemy>();
        if (e != null) health = e.health -= multiplier;
        else health -= multiplier;
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null && !rb.isKinematic && force != Vector3.zero) rb.AddForce(force, ForceMode.Impulse);
        if (health <= 0f) Death();
    }

    // The corpse drops: scripts and navigation stop and the body falls under gravity.
    public void Death()
    {
        if (dead) return;
        dead = true;
        Enemy e = GetComponent<Enemy>();
        if (e != null)
        {
            if (e.script != null) e.script.enabled = false;
            if (e.nma != null) e.nma.enabled = false;
        }
        foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>())
        {
            rb.isKinematic = false;
            rb.useGravity = true;
        }
    }
}

// On a limb collider, names the enemy it belongs to.
public class EnemyIdentifierIdentifier : MonoBehaviour
{
    public EnemyIdentifier eid;

    private void Start() { if (eid == null) eid = GetComponentInParent<EnemyIdentifier>(); }
}

public class Spider : MonoBehaviour
{
    public Enemy spider;

    private void Start() { if (spider == null) spider = GetComponent<Enemy>(); }
}

public class Enemy : MonoBehaviour
{
    public float health, originalHealth;
    public Rigidbody Rigidbody;
    public GroundCheck gc;
    public NavMeshAgent nma;
    // The type's own behaviour (Zombie, Machine), found at Start when not set.
    public MonoBehaviour script;
    public bool knockedBack, noFallDamage, isStatue;
    public float knockBackCharge;
    private EnemyIdentifier eid;

    private void Start()
    {
        eid = GetComponent<EnemyIdentifier>();
        Rigidbody = GetComponent<Rigidbody>();
        nma = GetComponent<NavMeshAgent>();
        gc = GetComponent<GroundCheck>() ?? gameObject.AddComponent<GroundCheck>();
        if (health <= 0f) health = eid.health;
        originalHealth = health;
        eid.health = health;
        if (script == null) script = GetComponent<Zombie>();
        if (script == null) script = GetComponent<Machine>();
    }

    // The body's middle: its collider's centre.
    public Vector3 travellerPosition
    {
        get { Collider c = GetComponent<Collider>(); return c != null ? c.bounds.center : transform.position; }
    }

    public bool IsStatue() { return isStatue; }

    public bool IsSpider() { return eid.enemyType == EnemyType.Spider; }

    public bool CanBeKnockedBack() { return !isStatue && !eid.dead && Rigidbody != null; }

    public void KnockBack(Vector3 force)
    {
        if (!CanBeKnockedBack()) return;
        knockedBack = true;
        knockBackCharge = Mathf.Max(knockBackCharge, 0.5f);
        if (nma != null) nma.enabled = false;
        Rigidbody.isKinematic = false;
        // Enemies are heavy: the knockback impulse gives a tenth of its size as speed.
        Rigidbody.AddForce(force / 10f, ForceMode.VelocityChange);
    }

    // A knocked-back enemy recovers once its charge has run out on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (eid.dead || !knockedBack) return;
        knockBackCharge = Mathf.Max(0f, knockBackCharge - Time.fixedDeltaTime);
        if (knockBackCharge > 0f || !gc.onGround) return;
        knockedBack = false;
        if (nma != null) nma.enabled = true;
    }

    // The walk of the ground types: straight at the player, stopping within reach.
    internal void Chase(float speed, float reach)
    {
        NewMovement nm = MonoSingleton<NewMovement>.Instance;
        if (eid.dead || knockedBack || !gc.onGround || Rigidbody == null || nm == null) return;
        Vector3 to = nm.transform.position - transform.position;
        to.y = 0f;
        Vector3 v = to.magnitude > reach ? to.normalized * speed : Vector3.zero;
        Rigidbody.velocity = new Vector3(v.x, Rigidbody.velocity.y, v.z);
        if (to.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(to);
    }
}

public class Zombie : MonoBehaviour
{
    public float speed = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { GetComponent<Enemy>().Chase(speed, 2.5f); }
}

public class Machine : MonoBehaviour
{
    public float speed = 6f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { GetComponent<Enemy>().Chase(speed, 3f); }
}

public class Drone : MonoBehaviour
{
    public Rigidbody rb;
    public float speed = 6f;
    private EnemyIdentifier eid;

    private void Start()
    {
        eid = GetComponent<EnemyIdentifier>();
        rb = GetComponent<Rigidbody>();
        if (rb != null) rb.useGravity = false;
    }

    // Closes to 12 units of a point 3 above the player; with brakes on it eases to that speed,
    // with them off it drifts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        NewMovement nm = MonoSingleton<NewMovement>.Instance;
        if (rb == null || eid.dead || nm == null || !eid.useBrakes) return;
        Vector3 to = nm.transform.position + Vector3.up * 3f - rb.position;
        Vector3 want = to.magnitude > 12f ? to.normalized * speed : Vector3.zero;
        rb.velocity = Vector3.MoveTowards(rb.velocity, want, 20f * Time.fixedDeltaTime);
    }
}

public class EnemyTracker : MonoSingleton<EnemyTracker>
{
    // Every enemy that started, dead ones included, until it is destroyed.
    public readonly List<EnemyIdentifier> enemies = new List<EnemyIdentifier>();
}

// Its presence marks a boss.
public class BossHealthBar : MonoBehaviour { }
