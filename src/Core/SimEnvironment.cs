namespace BeltaLin.Core
{
    // What the world measured around John for one tick (FisterPlayer.BuildEnv), in sim units, z up.
    public sealed class SimEnvironment
    {
        public Vec3 position = new Vec3();              // body centre
        public bool dead;
        public float gravity = -9.82f;
        public float groundClearance;                   // feet to the ground below
        public Vec3 groundNormal = new Vec3(0f, 0f, 1f);
        public bool groundSupport;
        // A surface John is about to run into along his velocity. The vectors stay non-null so a
        // reader of lastEnv can test them without a contact.
        public bool contact;
        public Vec3 contactNormal = new Vec3();
        public Vec3 contactPoint = new Vec3();
    }
}
