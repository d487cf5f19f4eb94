using BeltaLin.Core;
using UnityEngine;

namespace BeltaLin.Body
{
    /// <summary>
    /// One frame of John's posture. Angles are Euler degrees and lengths sim units, in his own frame:
    /// x to his right, y up, z forward.
    /// </summary>
    internal sealed class Pose
    {
        // The part order of body.txt; the animator moves parts by these indices.
        internal const int Pelvis = 0, Torso = 1, ArmR = 2, ArmL = 4, Head = 6, LegR = 7, LegL = 8, Count = 9;

        internal readonly Vector3[] rot = new Vector3[Count];    // each part's turn about its pivot
        internal readonly Vector3[] offset = new Vector3[Count]; // each pivot moved off its rest place
        internal Vector3 root;   // the pelvis moved off the avatar origin
        internal float turn;     // heading relative to the view yaw, radians
        internal float flash;    // damage flash, 1 fading to 0
        internal float glow;     // charge-ready glow, 1 fading to 0
        /// <summary>Where the limp body lies (sim body centre); null while he stands at the player.</summary>
        internal Vec3 centre;

        internal void CopyFrom(Pose p)
        {
            p.rot.CopyTo(rot, 0);
            p.offset.CopyTo(offset, 0);
            root = p.root; turn = p.turn; flash = p.flash; glow = p.glow; centre = p.centre;
        }
    }

    /// <summary>What the animator is told each frame besides the Sim; positions are sim space (z up).</summary>
    internal sealed class PoseInput
    {
        internal float dt, time, yaw, pitch;
        internal Vec3 velocity, position;
        internal bool forceRagdoll;
        internal bool hasGround;
        internal float groundZ;
        internal bool hasWall;
        internal Vec3 wallPoint, wallNormal;
    }
}
