/*
 * Carries one gameplay event: its type, world position and direction, a strength and a value, two
 * flags, and a kind code.
 */
namespace BeltaLin.Core
{
    public sealed class Event
    {
        public EventType type;
        public Vec3 position = new Vec3();
        public Vec3 direction = new Vec3();
        public float strength;
        public float value;
        public bool critical;
        public bool flag;
        /// <summary>
        /// The punch and parry codes reuse 0 to 3, so kind is read against type.
        /// </summary>
        public const int PUNCH_NORMAL = 0;
        public const int PUNCH_TAP = 1;
        public const int PUNCH_CRITICAL_DASH = 2;
        public const int PUNCH_ROCKET = 3;
        public const int PARRY_STANDING = 0;
        public const int PARRY_GROUND = 1;
        public const int PARRY_SURFACE = 2;
        public const int PARRY_RAGDOLL_WALL = 3;
        public int kind;
        public override string ToString()
        {
            // Builds a one-line summary of every field for logging; the vectors use their own
            // ToString.
            return type + " s=" + strength + " v=" + value + " flag=" + flag + " kind=" + kind + " crit=" + critical + " pos=" + position + " dir=" + direction;
        }
    }
}
