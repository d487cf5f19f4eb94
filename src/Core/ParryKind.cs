namespace BeltaLin.Core
{
    // Int constants, not an enum: they travel in the int Event.kind.
    public static class ParryKind
    {
        // Aerial is what Defense passes for a parried enemy attack, and that answer is the parry jump:
        // with no jump key it is, beside the ground-punch hop, how John reaches ledges (hence
        // ParryJumpLaunch's "keep >= 0.8"). Receivers and kick redirects name Projectile outright.
        public const int Aerial = 0;
        public const int Ground = 1;        // rebound off a wall or the floor in flight, or a railing reverse
        public const int Wall = 2;          // a ragdolled John parrying off a wall or the floor
        public const int Projectile = 3;    // no launch
    }
}
