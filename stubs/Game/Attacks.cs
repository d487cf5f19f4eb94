// Stands in for the host game's attacks: Projectile (flies along its forward, homes when told,
// hurts the player through NewMovement.GetHurt, and when parried or friendly damages the enemy it
// reaches), SwingCheck2 (a melee swing that hurts the player once per swing) and ParryReceiver
// (a parryable target that counts its parries).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum HomingType { None }

public class Projectile : MonoBehaviour
{
    public float speed = 30f, damage = 25f;
    public bool friendly, parried, unparryable, undeflectable, playerBullet, hittingPlayer;
    public HomingType homingType;
    // The shooter's own kind, which its shots pass through.
    public EnemyType safeEnemyType;
    private Rigidbody rb;
    private bool spent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        rb = GetComponent<Rigidbody>();
        if (rb != null) rb.useGravity = false;
    }

    // Each step the path ahead is checked with a ray, nearest collider first, then the shot moves.
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        NewMovement nm = MonoSingleton<NewMovement>.Instance;
        if (homingType != HomingType.None && !friendly && nm != null)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(nm.transform.position - transform.position), 90f * dt);
        RaycastHit[] hits = Physics.RaycastAll(transform.position, transform.forward, speed * dt, ~0, QueryTriggerInteraction.Collide);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits)
        {
            if (h.collider.transform.IsChildOf(transform)) continue;
            Collided(h.collider);
            if (spent) return;
        }
        if (rb != null) rb.velocity = transform.forward * speed;
        else transform.position += transform.forward * (speed * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Collided(Collider other)
    {
        if (spent) return;
        if (other.gameObject.CompareTag("Player"))
        {
            // Friendly shots pass the player.
            if (friendly) return;
            hittingPlayer = true;
            NewMovement nm = other.GetComponentInParent<NewMovement>();
            if (nm != null) nm.GetHurt(Mathf.RoundToInt(damage), true);
            End();
            return;
        }
        EnemyIdentifierIdentifier limb = other.GetComponent<EnemyIdentifierIdentifier>();
        EnemyIdentifier eid = limb != null ? limb.eid : other.GetComponentInParent<EnemyIdentifier>();
        if (eid != null)
        {
            // Hostile shots pass enemies; corpses let everything through.
            if (eid.dead || !(friendly || parried)) return;
            // Enemy health runs to about a tenth of the player's 100.
            eid.DeliverDamage(eid.gameObject, Vector3.zero, transform.position, damage / 10f, false);
            End();
            return;
        }
        if (!other.isTrigger) End();
    }

    private void End()
    {
        spent = true;
        Destroy(gameObject);
    }
}

public class SwingCheck2 : MonoBehaviour
{
    public EnemyIdentifier eid;
    public int damage = 20;
    public float range = 3f, window = 0.3f;
    // Colliders already struck in this swing.
    public List<Collider> hitColliders = new List<Collider>();
    private float until = -1f;

    private void Start() { if (eid == null) eid = GetComponentInParent<EnemyIdentifier>(); }

    // Starts a swing: for `window` seconds anything within `range` of this transform is struck.
    public void DamageStart()
    {
        hitColliders.Clear();
        until = Time.time + window;
        Sweep();
    }

    private void FixedUpdate() { if (Time.time <= until) Sweep(); }

    private void Sweep()
    {
        if (eid != null && eid.dead) { until = -1f; return; }
        foreach (Collider c in Physics.OverlapSphere(transform.position, range, ~0, QueryTriggerInteraction.Ignore))
            CheckCollision(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckCollision(Collider other)
    {
        if (hitColliders.Contains(other) || !other.gameObject.CompareTag("Player")) return;
        hitColliders.Add(other);
        NewMovement nm = other.GetComponentInParent<NewMovement>();
        if (nm != null) nm.GetHurt(damage, true);
    }
}

public class ParryReceiver : MonoBehaviour
{
    // Parried through the player's own parry, which heals.
    public bool parryHeal;
    public int parries;

    public void Parry() { parries++; }
}
