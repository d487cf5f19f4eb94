// Stands in for the host game's input: InputManager and its input source, whose action maps carry
// the game's default bindings (fire on the mouse buttons, punch on F, move on WASD, jump on space,
// slide on left ctrl, dodge on left shift), all enabled at start.
using UnityEngine.InputSystem;

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInputSource InputSource { get; private set; }

    protected override void Awake()
    {
        base.Awake();
        InputSource = new PlayerInputSource();
    }
}

public class PlayerInputSource
{
    public readonly InputActions Actions = new InputActions();
    public InputAction Move { get { return Actions.Movement.Move; } }
}

public class InputActions
{
    public readonly WeaponActions Weapon = new WeaponActions();
    public readonly FistActions Fist = new FistActions();
    public readonly MovementActions Movement = new MovementActions();

    public abstract class ActionSet
    {
        protected readonly InputActionMap map;
        protected ActionSet(string name) { map = new InputActionMap(name); }
        public InputActionMap Get() { return map; }
        protected InputAction Button(string name, string binding)
        {
            InputAction a = map.AddAction(name, InputActionType.Button, binding);
            a.Enable();
            return a;
        }
    }

    public sealed class WeaponActions : ActionSet
    {
        public readonly InputAction PrimaryFire, SecondaryFire;
        public WeaponActions() : base("Weapon")
        {
            PrimaryFire = Button("PrimaryFire", "<Mouse>/leftButton");
            SecondaryFire = Button("SecondaryFire", "<Mouse>/rightButton");
        }
    }

    public sealed class FistActions : ActionSet
    {
        public readonly InputAction Punch;
        public FistActions() : base("Fist") { Punch = Button("Punch", "<Keyboard>/f"); }
    }

    public sealed class MovementActions : ActionSet
    {
        public readonly InputAction Move, Jump, Slide, Dodge;
        public MovementActions() : base("Movement")
        {
            Move = map.AddAction("Move", InputActionType.Value);
            Move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            Move.Enable();
            Jump = Button("Jump", "<Keyboard>/space");
            Slide = Button("Slide", "<Keyboard>/leftCtrl");
            Dodge = Button("Dodge", "<Keyboard>/leftShift");
        }
    }
}
