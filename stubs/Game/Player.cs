// Stands in for the host game's player: NewMovement (health, hurt, parry heal, a trivial walk,
// jump, slam and dodge from the game's input actions, gravity, fall state), its ground check and
// CameraController (view angles, camera placed at the head, shakes recorded). The methods the
// plug-in patches are real, not inlined, and called from the frame loop as the game calls them.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GroundCheck : MonoBehaviour
{
    public bool onGround;

    // Ground is level geometry or layer 0 just below the body's collider, not the body itself.
    private void FixedUpdate()
    {
        Collider col = GetComponent<Collider>();
        Vector3 from = col != null ? col.bounds.center : transform.position + Vector3.up * 0.1f;
        float reach = (col != null ? col.bounds.extents.y : 0.1f) + 0.2f;
        onGround = false;
        foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, reach, LayerMaskDefaults.Get(LMD.Environment) | 1, QueryTriggerInteraction.Ignore))
            if (!h.collider.transform.IsChildOf(transform)) { onGround = true; break; }
    }
}

public class NewMovement : MonoSingleton<NewMovement>
{
    private const float WalkSpeed = 15f, JumpSpeed = 8f, DodgeSpeed = 45f, SlamSpeed = 100f;

    public Rigidbody rb;
    public CameraController cc;
    public GroundCheck gc;
    public CapsuleCollider playerCollider;
    public int hp = 100;
    public bool dead, levelOver, activated = true, falling, jumping;
    public float boostCharge = 300f, fallSpeed, hurtInvincibility;
    public int remainingTeleportFrames;

    private Vector2 move;
    private bool jumpHeld, slideHeld, dodgeHeld;

    // The game's player prefab carries these parts; any the host left out are added here. The
    // capsule's bottom is the feet, 1.5 below the body's centre.
    protected override void Awake()
    {
        base.Awake();
        gameObject.tag = "Player";
        gameObject.layer = 2;
        // The game's physics settings: the player's layers (2, and 15 while invincible) pass through
        // the enemies' (10, 11), whose attack checks reach him, and the items' (22), so a held item
        // never pushes its holder.
        foreach (int mine in new[] { 2, 15 }) { Physics.IgnoreLayerCollision(mine, 10); Physics.IgnoreLayerCollision(mine, 11); Physics.IgnoreLayerCollision(mine, 22); }
        rb = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        rb.useGravity = true;
        playerCollider = GetComponent<CapsuleCollider>();
        if (playerCollider == null)
        {
            playerCollider = gameObject.AddComponent<CapsuleCollider>();
            playerCollider.radius = 0.5f;
            playerCollider.height = 3f;
        }
        gc = GetComponent<GroundCheck>() ?? gameObject.AddComponent<GroundCheck>();
        if (cc == null) cc = MonoSingleton<CameraController>.Instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        hurtInvincibility = Mathf.Max(0f, hurtInvincibility - Time.deltaTime);
        // The dodge meter refills to 300 (three dodges).
        boostCharge = Mathf.Min(300f, boostCharge + 70f * Time.deltaTime);
        HandleInputs();
        CheckLanding();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (hurtInvincibility <= 0f && !levelOver) gameObject.layer = 2;
        if (dead || !activated) return;
        Vector3 walk = Quaternion.Euler(0f, cc != null ? cc.rotationY : transform.eulerAngles.y, 0f) * new Vector3(move.x, 0f, move.y) * WalkSpeed;
        Vector3 v = rb.velocity;
        // Velocity eases toward the walk, so a dodge or a launch carries for a moment.
        Vector3 flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), walk, (gc.onGround ? 100f : 30f) * Time.fixedDeltaTime);
        rb.velocity = new Vector3(flat.x, v.y, flat.z);
        if (!gc.onGround)
        {
            falling = true;
            fallSpeed = Mathf.Min(fallSpeed, v.y);
        }
        TryFloorSnap();
        Cling();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleInputs()
    {
        InputManager im = MonoSingleton<InputManager>.Instance;
        bool canAct = im != null && !dead && activated && (GameStateManager.Instance == null || !GameStateManager.Instance.PlayerInputLocked);
        move = canAct ? im.InputSource.Move.ReadValue<Vector2>() : Vector2.zero;
        InputActions.MovementActions a = canAct ? im.InputSource.Actions.Movement : null;
        // Disabled actions read released, so the game's jump, slide and dodge stop when taken away.
        bool jump = canAct && a.Jump.IsPressed(), slide = canAct && a.Slide.IsPressed(), dodge = canAct && a.Dodge.IsPressed();
        if (jump && !jumpHeld && gc.onGround)
        {
            rb.velocity = new Vector3(rb.velocity.x, JumpSpeed, rb.velocity.z);
            jumping = true;
        }
        if (slide && !slideHeld && !gc.onGround) Slamdown();
        if (dodge && !dodgeHeld && boostCharge >= 100f)
        {
            boostCharge -= 100f;
            Vector3 dir = move.sqrMagnitude > 0.01f ? Quaternion.Euler(0f, cc != null ? cc.rotationY : 0f, 0f) * new Vector3(move.x, 0f, move.y).normalized : transform.forward;
            rb.velocity = new Vector3(dir.x * DodgeSpeed, rb.velocity.y, dir.z * DodgeSpeed);
        }
        jumpHeld = jump;
        slideHeld = slide;
        dodgeHeld = dodge;
    }

    // Pulls the body down onto a floor just below while walking off a step.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryFloorSnap()
    {
        if (gc.onGround || jumping || rb.velocity.y > 0f) return;
        Vector3 feet = rb.position - transform.up * 1.5f;
        if (Physics.Raycast(feet + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 0.6f, LayerMaskDefaults.Get(LMD.Environment) | 1, QueryTriggerInteraction.Ignore))
        {
            rb.position += Vector3.up * (hit.point.y - feet.y);
            rb.velocity = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
        }
    }

    // Walking into a wall in the air slows the fall to a slide.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cling()
    {
        if (gc.onGround || rb.velocity.y >= -5f || move.sqrMagnitude < 0.01f) return;
        Vector3 dir = Quaternion.Euler(0f, cc != null ? cc.rotationY : 0f, 0f) * new Vector3(move.x, 0f, move.y).normalized;
        if (Physics.Raycast(rb.position, dir, playerCollider.radius + 0.3f, LayerMaskDefaults.Get(LMD.Environment) | 1, QueryTriggerInteraction.Ignore))
            rb.velocity = new Vector3(rb.velocity.x, -5f, rb.velocity.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckLanding()
    {
        if (!gc.onGround || !falling) return;
        falling = false;
        jumping = false;
        fallSpeed = 0f;
    }

    // The push of an explosion or a launcher: away from the point at the given speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchFromPoint(Vector3 position, float strength)
    {
        rb.velocity = (rb.position - position).normalized * strength;
        jumping = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Slamdown()
    {
        rb.velocity = new Vector3(0f, -SlamSpeed, 0f);
    }

    // An invincible hit makes the player invincible (layer 15) for half a second, and further
    // invincible hits do nothing then unless they ignore invincibility.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(int damage, bool invincible, float scoreLossMultiplier = 1f, bool explosion = false, bool instablack = false, float hardDamageMultiplier = 0.35f, bool ignoreInvincibility = false)
    {
        if (dead || (invincible && gameObject.layer == 15 && !ignoreInvincibility)) return;
        if (invincible)
        {
            hurtInvincibility = 0.5f;
            gameObject.layer = 15;
        }
        hp = Mathf.Max(0, hp - damage);
        if (hp == 0) dead = true;
    }

    // A parry heals fully and flashes.
    public void Parry(EnemyIdentifier eid = null, string customParryText = "")
    {
        if (dead) return;
        hp = 100;
        if (MonoSingleton<TimeController>.Instance != null) MonoSingleton<TimeController>.Instance.ParryFlash();
        if (MonoSingleton<StyleHUD>.Instance != null) MonoSingleton<StyleHUD>.Instance.AddPoints(100, "parry", null, eid);
    }
}

public class CameraController : MonoSingleton<CameraController>
{
    public Camera cam;
    // rotationX is the pitch (up positive), rotationY the yaw, both in degrees.
    public float rotationX, rotationY, defaultFov = 90f;
    public Quaternion gravityRotation = Quaternion.identity;
    public int shakes;

    protected override void Awake()
    {
        base.Awake();
        cam = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
        cam.fieldOfView = defaultFov;
        if (MonoSingleton<NewMovement>.Instance != null) MonoSingleton<NewMovement>.Instance.cc = this;
    }

    // The head is 1 above the body's centre; the body turns with the view's yaw.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        // The camera owns its view: the FOV comes back from defaultFov each frame, before the plug-in's late update.
        cam.fieldOfView = defaultFov;
        rotationX = Mathf.Clamp(rotationX, -90f, 90f);
        NewMovement nm = MonoSingleton<NewMovement>.Instance;
        if (nm != null)
        {
            nm.transform.rotation = gravityRotation * Quaternion.Euler(0f, rotationY, 0f);
            transform.position = nm.transform.position + gravityRotation * Vector3.up;
        }
        transform.rotation = gravityRotation * Quaternion.Euler(-rotationX, rotationY, 0f);
    }

    public void CameraShake(float shakeAmount)
    {
        shakes++;
    }
}
