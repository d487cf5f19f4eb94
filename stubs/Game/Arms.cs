// Stands in for the host game's arms and props: GunControl and FistControl (view models shown and
// hidden), Punch (holding, dropping and placing items, parrying shots), the items and the zones
// they are placed in, breakables and glass. Each keeps what it last did for a host to read.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GunControl : MonoSingleton<GunControl>
{
    public bool activated = true;
    public List<GameObject> allWeapons = new List<GameObject>();
    public GameObject currentWeapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void YesWeapon()
    {
        if (currentWeapon == null && allWeapons.Count > 0) currentWeapon = allWeapons[0];
        if (currentWeapon != null) currentWeapon.SetActive(true);
    }

    public void NoWeapon() { if (currentWeapon != null) currentWeapon.SetActive(false); }
}

public class FistControl : MonoSingleton<FistControl>
{
    public bool activated = true;
    public Punch currentPunch;
    public ItemIdentifier heldObject;

    private void Start() { if (currentPunch == null) currentPunch = GetComponentInChildren<Punch>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void YesFist()
    {
        activated = true;
        if (currentPunch != null) currentPunch.gameObject.SetActive(true);
    }

    public void NoFist()
    {
        activated = false;
        if (currentPunch != null) currentPunch.gameObject.SetActive(false);
    }
}

// Held items hang from `holder`; the fist's heldObject names the same item.
public class Punch : MonoBehaviour
{
    public FistControl fc;
    public Animator anim;
    public Transform holder;
    public ItemIdentifier heldItem;
    // Spawned where a heavy punch lands (its sound).
    public GameObject heavyHit;

    private void Start()
    {
        if (holder == null) holder = transform;
        fc = GetComponentInParent<FistControl>();
        anim = GetComponent<Animator>();
    }

    public void ForceHold(ItemIdentifier item)
    {
        if (heldItem != null) ForceDrop();
        heldItem = item;
        fc.heldObject = item;
        item.pickedUp = true;
        item.transform.SetParent(holder, true);
        SetKinematic(item, true);
        ResetHeldItemPosition();
    }

    public void ForceDrop()
    {
        ItemIdentifier item = heldItem;
        if (item == null) return;
        Release();
        item.transform.SetParent(null, true);
        SetKinematic(item, false);
    }

    // Sets the held item down at the target, at its put-down scale, and tells the zones.
    public void PlaceHeldObject(ItemPlaceZone[] placeZones, Transform target)
    {
        ItemIdentifier item = heldItem;
        if (item == null) return;
        Release();
        item.transform.SetParent(target, false);
        item.transform.localPosition = Vector3.zero;
        item.transform.localRotation = Quaternion.identity;
        item.transform.localScale = item.putDownScale;
        foreach (ItemPlaceZone zone in placeZones) zone.placedItem = item;
    }

    public void ResetHeldItemPosition()
    {
        if (heldItem == null) return;
        heldItem.transform.localPosition = Vector3.zero;
        heldItem.transform.localRotation = Quaternion.identity;
        heldItem.transform.localScale = Vector3.one;
    }

    // A parried shot turns friendly and flies back along the view at twice its speed; the parry
    // heals the player.
    public void ParryProjectile(Projectile p)
    {
        p.friendly = true;
        p.parried = true;
        p.homingType = HomingType.None;
        p.speed *= 2f;
        CameraController cc = MonoSingleton<CameraController>.Instance;
        if (cc != null) p.transform.rotation = Quaternion.Euler(-cc.rotationX, cc.rotationY, 0f);
        if (MonoSingleton<NewMovement>.Instance != null) MonoSingleton<NewMovement>.Instance.Parry();
    }

    private void Release()
    {
        heldItem.pickedUp = false;
        heldItem = null;
        if (fc != null) fc.heldObject = null;
    }

    private static void SetKinematic(ItemIdentifier item, bool on)
    {
        foreach (Rigidbody rb in item.GetComponentsInChildren<Rigidbody>(true)) { rb.isKinematic = on; rb.useGravity = !on; }
    }
}

public class ItemIdentifier : MonoBehaviour
{
    public bool pickedUp, infiniteSource;
    public Vector3 putDownScale = Vector3.one;

    // An infinite source hands out copies and stays where it is.
    public ItemIdentifier CreateCopy()
    {
        ItemIdentifier copy = Instantiate(gameObject, transform.position, transform.rotation).GetComponent<ItemIdentifier>();
        copy.infiniteSource = false;
        return copy;
    }
}

public class ItemPlaceZone : MonoBehaviour
{
    public ItemIdentifier placedItem;
}

public class Breakable : MonoBehaviour
{
    public bool weak, unbreakable, precisionOnly, specialCaseOnly, broken;

    // A broken prop is switched off, so it stops blocking and stays readable.
    public void Break()
    {
        if (broken || unbreakable) return;
        broken = true;
        gameObject.SetActive(false);
    }
}

public class Glass : MonoBehaviour
{
    public bool broken;

    // Shattered glass no longer blocks.
    public void Shatter()
    {
        if (broken) return;
        broken = true;
        foreach (Collider c in GetComponentsInChildren<Collider>()) c.enabled = false;
    }
}
