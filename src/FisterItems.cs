using UnityEngine;

namespace BeltaLin
{
    // Interrogator items held in the fist: the held item is parented under a holder that is
    // placed at the hand every frame, and goes back to the native punch holder when the mode ends.
    internal static class FisterItems
    {
        private const int ItemLayer = 22;

        private static GameObject holder; // our parent for the held item, placed at the hand
        /// <summary>
        /// Compared in LateFrame: when the held item changes, its scale is read again before it is
        /// parented.
        /// </summary>
        private static ItemIdentifier scaledFor;  // whose scale is captured (re-captured on a new item)

        internal static ItemIdentifier Held
        {
            // Held item lives on FistControl, not the punch.
            get { FistControl fc = MonoSingleton<FistControl>.Instance; return fc != null ? fc.heldObject : null; }
        }

        /// <summary>
        /// Returns the current punch with its fc and anim links filled in if unset, or null when
        /// there is no fist or punch. Every native hold, drop and place call goes through it.
        /// </summary>
        private static Punch ArmPunch()
        {
            FistControl fc = MonoSingleton<FistControl>.Instance;
            if (fc == null || fc.currentPunch == null) return null;
            Punch p = fc.currentPunch;
            if (p.fc == null) p.fc = fc;
            if (p.anim == null) p.anim = p.GetComponent<Animator>();
            return p;
        }

        // Place, throw or grab, the interrogator's one button. Returns true once the press is used.
        internal static bool TryUse(Vector3 head, Vector3 aim, Vector3 hand)
        {
            Punch p = ArmPunch();
            if (p == null) return false;
            ItemIdentifier held = Held;

            float reach = 5f * Units.S;
            // Triggers are included so placement zones are found. The capsule runs from the head
            // along the aim for the full reach, with radius 1.2.
            Collider[] cols = Physics.OverlapCapsule(head, head + aim * reach, 1.2f, 1 << ItemLayer, QueryTriggerInteraction.Collide);
            Transform placeTarget = null;   // a placement zone (when holding)
            Transform grabTarget = null;    // a free item (when not holding)
            float best = float.MaxValue, bestGrab = float.MaxValue;
            foreach (Collider c in cols)
            {
                if (c == null) continue;
                Transform t = c.transform;
                float d = Vector3.Distance(head, c.bounds.center);

                // Only the candidate nearest the head, measured to its bounds centre, wins. Zones
                // count only while holding and free items only while empty-handed.
                if (held != null && t.GetComponents<ItemPlaceZone>().Length > 0 && d < best) { placeTarget = t; best = d; }
                ItemIdentifier id = t.GetComponent<ItemIdentifier>();
                if (held == null && id != null && !id.pickedUp && d < bestGrab) { grabTarget = t; bestGrab = d; }
            }

            if (held != null)
            {
                if (placeTarget != null)
                {
                    p.PlaceHeldObject(placeTarget.GetComponents<ItemPlaceZone>(), placeTarget);
                    FisterPlugin.Log.LogInfo("item placed in " + placeTarget.name);
                    return true;
                }
                // With no zone in reach the press throws, and it counts as used even when Throw
                // keeps the item.
                Throw(p, held, aim, hand);
                return true;
            }

            if (grabTarget != null)
            {
                ItemIdentifier target = grabTarget.GetComponent<ItemIdentifier>();
                // An infinite source stays where it is, and a copy of it is what gets held.
                if (target.infiniteSource) target = target.CreateCopy();
                // Captured before ForceHold, so this is the scale the item had in the world.
                heldWorldScale = target.transform.lossyScale;
                scaledFor = target;
                p.ForceHold(target);
                FisterPlugin.Log.LogInfo("item picked up: " + target.name);
                return true;
            }
            return false;
        }

        private static void Throw(Punch punch, ItemIdentifier held, Vector3 aim, Vector3 hand)
        {
            Rigidbody[] bodies = held.GetComponentsInChildren<Rigidbody>();
            // With no rigidbody the item stays held and ForceDrop is not called.
            if (bodies == null || bodies.Length == 0) return; // nothing to throw, keep it
            punch.ForceDrop();
            held.transform.position = hand + aim;
            // A thrown prop keeps the world scale it was picked up with.
            held.transform.localScale = heldWorldScale;
            // Every body gets the same push: the aim tilted up by 0.1, times 5000. With aim
            // (0,0,1) the force is (0, 500, 5000).
            foreach (Rigidbody rb in bodies) rb.AddForce((aim + Vector3.up * 0.1f) * 5000f);
            FisterPlugin.Log.LogInfo("item thrown: " + held.name);
        }

        // The held prop follows the fist: the holder is moved to the hand and the item is
        // parented under it.
        internal static void LateFrame(Vector3 hand, Quaternion facing)
        {
            ItemIdentifier iid = Held;
            if (iid == null)
            {
                // With nothing held the holder is only hidden and kept for the next item.
                if (holder != null && holder.activeSelf) holder.SetActive(false);
                return;
            }

            if (holder == null)
            {
                holder = new GameObject("FisterItemHolder");
                // The holder outlives scene loads, so one object serves the whole session.
                Object.DontDestroyOnLoad(holder);
            }
            holder.SetActive(true);
            holder.transform.SetPositionAndRotation(hand, facing);
            // Reparenting and layer changes happen once per item. After that, only the holder
            // moves.
            if (iid.transform.parent != holder.transform)
            {
                if (scaledFor != iid)
                {
                    // An item held without going through TryUse takes its putDownScale, or 1 if
                    // that is zero.
                    heldWorldScale = iid.putDownScale != Vector3.zero ? iid.putDownScale : Vector3.one;
                    scaledFor = iid;
                }
                iid.transform.SetParent(holder.transform, false);
                iid.transform.localPosition = Vector3.zero;
                iid.transform.localRotation = Quaternion.identity;
                iid.transform.localScale = heldWorldScale;
                // Every child, inactive ones included, moves to the item layer.
                foreach (Transform t in iid.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ItemLayer;
            }
        }

        // Hands the held item back to the native punch holder.
        internal static void ReturnToArm()
        {
            Punch p = ArmPunch();
            ItemIdentifier iid = Held;
            if (p == null || iid == null || p.holder == null) return;
            // World position is kept through the reparent, and ResetHeldItemPosition then sets the
            // native pose.
            iid.transform.SetParent(p.holder, true);
            p.heldItem = iid;
            p.ResetHeldItemPosition();
        }

        private static Vector3 heldWorldScale = Vector3.one;
    }
}
