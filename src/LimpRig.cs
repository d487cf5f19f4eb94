/*
 * Switches an enemy between an animated and a physics-driven pose using the joints already in its
 * hierarchy. For builds the rig from the root body. Enter saves each bone's kinematic and gravity
 * flags and the pelvis's local pose, turns off the animator and sets the bones loose with one
 * shared velocity. Tick steers the pelvis by hand each frame, and Exit puts back what Enter saved.
 * The active flag gates all three, so a repeated Enter or Exit does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BeltaLin;

/// <summary>
/// Drives an enemy's own jointed skeleton as a limp rig: while active the animator is off and
/// the bones are dynamic; on exit the bones and the animator are restored.
/// </summary>
internal sealed class LimpRig
{
    private readonly List<Rigidbody> bones = new List<Rigidbody>();
    private readonly List<bool> savedKinematic = new List<bool>();
    private readonly List<bool> savedGravity = new List<bool>();
    private readonly List<Collider> boneColliders = new List<Collider>();
    private readonly List<Collider> rootColliders = new List<Collider>();
    private Rigidbody pelvis;
    private Quaternion pelvisLocal;
    private Vector3 pelvisLocalPos;
    private float hipHeight;
    private float drop;
    private Animator anim;
    private Vector3 tiltAxis = Vector3.right;
    private float tilt;
    internal bool active;

    internal static string Describe(LimpRig r)
    {
        return r != null ? r.bones.Count + " bones, root " + r.pelvis.name : "none";
    }

    /// <summary>
    /// Collects the jointed bones under the root and picks as pelvis the unjointed body that
    /// the most bones connect to. Returns null when the skeleton is too small.
    /// </summary>
    internal static LimpRig For(EnemyIdentifier eid, Rigidbody rootRb)
    {
        if (rootRb == null) return null;
        var joints = rootRb.GetComponentsInChildren<Joint>(true);
        if (joints.Length < 4) return null;

        var rig = new LimpRig();
        var all = new HashSet<Rigidbody>();
        var links = new Dictionary<Rigidbody, int>();
        // A bone is the body carrying a joint; the root, and joints linked to the root or to
        // nothing, are skipped. A linked body with no joint of its own is a pelvis candidate,
        // counted once per joint pointing at it.
        foreach (var j in joints)
        {
            var bone = j.GetComponent<Rigidbody>();
            var link = j.connectedBody;
            if (bone == null || bone == rootRb || link == null || link == rootRb) continue;
            all.Add(bone);
            if (link.GetComponent<Joint>() == null)
                links[link] = links.TryGetValue(link, out int c) ? c + 1 : 1;
        }
        // Strict > keeps the first body enumerated when counts tie. The pelvis has no Joint, so it
        // is never in bones, and Enter and Exit leave its physics flags alone.
        foreach (var kv in links)
            if (rig.pelvis == null || kv.Value > links[rig.pelvis]) rig.pelvis = kv.Key;
        if (rig.pelvis == null || all.Count < 4) return null;

        rig.bones.AddRange(all);
        foreach (var b in rig.bones)
            foreach (var c in b.GetComponents<Collider>())
                if (!c.isTrigger) rig.boneColliders.Add(c);
        // Only solid colliders are kept, for IgnoreRoot to switch collisions between bones and the
        // root body.
        foreach (var c in rootRb.GetComponents<Collider>())
            if (!c.isTrigger) rig.rootColliders.Add(c);
        rig.anim = rootRb.GetComponentInChildren<Animator>();
        return rig;
    }

    private void IgnoreRoot(bool ignore)
    {
        foreach (var bone in boneColliders)
            foreach (var root in rootColliders)
                if (bone != null && root != null)
                    Physics.IgnoreCollision(bone, root, ignore);
    }

    internal void Enter(Vector3 velocity)
    {
        if (active) return;
        active = true;
        tilt = 0f;
        drop = 0f;
        pelvisLocal = pelvis.transform.localRotation;
        pelvisLocalPos = pelvis.transform.localPosition;
        // Height of the pelvis above the enemy's root transform, floored at 0; Tick uses it to set
        // how far the pelvis may sink.
        hipHeight = Mathf.Max(0f, pelvis.transform.position.y - FindRoot(pelvis.transform).position.y);
        if (anim != null) anim.enabled = false;
        IgnoreRoot(true);
        savedKinematic.Clear();
        savedGravity.Clear();
        foreach (var bone in bones)
        {
            // A missing bone is saved as kinematic without gravity, so both lists stay aligned
            // with bones by index.
            savedKinematic.Add(bone == null || bone.isKinematic);
            savedGravity.Add(bone != null && bone.useGravity);
            if (bone == null) continue;
            bone.isKinematic = false;
            bone.useGravity = true;
            bone.interpolation = RigidbodyInterpolation.Interpolate;
            bone.velocity = velocity;
        }
    }

    /// <summary>Tilts the pelvis toward the direction of travel and lowers it while grounded.</summary>
    internal void Tick(Vector3 velocity, bool grounded, float dt)
    {
        if (!active || pelvis == null) return;

        var flat = Vector3.ProjectOnPlane(velocity, Vector3.up);
        // The axis only changes above 1 unit/s of horizontal speed and otherwise keeps its last
        // value. Airborne tilt is 25 + 2 x speed, capped at 80 (45 degrees at speed 10); on the
        // ground it is 80, approached at 240 degrees per second.
        if (flat.sqrMagnitude > 1f) tiltAxis = Vector3.Cross(Vector3.up, flat.normalized);
        float wantTilt = grounded ? 80f : Mathf.Min(80f, 25f + flat.magnitude * 2f);
        tilt = Mathf.MoveTowards(tilt, wantTilt, 240f * dt);

        var t = pelvis.transform;
        // The tilt is applied on top of the parent's current rotation times the saved local
        // rotation, so it stays relative to the body the pelvis hangs from.
        var parentRot = t.parent != null ? t.parent.rotation * pelvisLocal : pelvisLocal;
        t.rotation = Quaternion.AngleAxis(tilt, tiltAxis) * parentRot;

        // drop reaches 1 after about a third of a second on the ground and returns to 0 twice as
        // fast in the air. The pelvis sits drop x (hipHeight - 0.4) below its saved spot, so a hip
        // height of 1.2 gives 0.8 at full drop and 0.4 or less gives none.
        drop = Mathf.MoveTowards(drop, grounded ? 1f : 0f, (grounded ? 3f : 6f) * dt);
        var want = t.parent != null ? t.parent.TransformPoint(pelvisLocalPos) : pelvisLocalPos;
        t.position = want - Vector3.up * (drop * Mathf.Max(0f, hipHeight - 0.4f));
    }

    private static Transform FindRoot(Transform t)
    {
        var eid = t.GetComponentInParent<EnemyIdentifier>();
        return eid != null ? eid.transform : t.root;
    }

    internal void Exit()
    {
        if (!active) return;
        active = false;
        for (int i = 0; i < bones.Count; i++)
        {
            var bone = bones[i];
            if (bone == null) continue;
            // Hand them back dead still, as the game had them.
            bone.velocity = Vector3.zero;
            // If fewer flags were saved than there are bones, a bone defaults to kinematic without
            // gravity.
            bone.isKinematic = i < savedKinematic.Count ? savedKinematic[i] : true;
            bone.useGravity = i < savedGravity.Count && savedGravity[i];
        }
        if (pelvis != null)
        {
            pelvis.transform.localRotation = pelvisLocal;
            pelvis.transform.localPosition = pelvisLocalPos;
        }
        IgnoreRoot(false);
        if (anim != null) anim.enabled = true;
    }

    /// <summary>
    /// Stops driving the rig without restoring it and lets the pelvis fall freely under gravity.
    /// </summary>
    internal void HandToDeath()
    {
        // Clears active without restoring anything, so a later Exit returns at once.
        active = false;
        if (pelvis != null) { pelvis.isKinematic = false; pelvis.useGravity = true; }
    }
}
