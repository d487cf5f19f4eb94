/*
 * Converts between the sim's z-up frame and Unity's y-up frame by swapping y and z. Positions are
 * also scaled by S. The body-centre helpers move between the feet and a point 0.8 sim units above
 * them.
 */
using UnityEngine;

namespace BeltaLin
{
    // Conversions between sim space (z up) and Unity space (y up).
    internal static class Units
    {
        internal const float V1Height = 3.5f;
        internal const float DrawnHeight = 2.9665f;
        internal const float S = V1Height / DrawnHeight;                                               // 1.1798 u per sim unit
        internal const float BodyCentre = 0.8f;
        internal const float AvatarOrigin = 1f;
        internal const float FeetBelowTransform = 1.5f;

        // Direction conversions are pure axis swaps; position conversions also apply scale.
        internal static Vector3 DirToUnity(Core.Vec3 v) { return new Vector3(v.x, v.z, v.y); }
        internal static Core.Vec3 DirToSim(Vector3 v) { return new Core.Vec3(v.x, v.z, v.y); }

        internal static Vector3 PosToUnity(Core.Vec3 v) { return new Vector3(v.x * S, v.z * S, v.y * S); }
        internal static Core.Vec3 PosToSim(Vector3 v) { return new Core.Vec3(v.x / S, v.z / S, v.y / S); }

        internal static Core.Vec3 BodyCentreFromFeet(Vector3 feet)
        {
            // Adds 0.8 × S Unity units, which after dividing by S puts the centre 0.8 sim units
            // above the feet.
            return PosToSim(feet + Vector3.up * (BodyCentre * S));
        }

        internal static Vector3 FeetFromBodyCentre(Core.Vec3 centre)
        {
            // Exact inverse of BodyCentreFromFeet.
            return PosToUnity(centre) - Vector3.up * (BodyCentre * S);
        }

        /// <summary>
        /// Only converts degrees to radians; no sign flip or offset is applied, so yaw's zero and
        /// direction are the same in both spaces.
        /// </summary>
        internal static float SimYaw(float unityYawDegrees) { return unityYawDegrees * Mathf.Deg2Rad; }
        internal static float UnityYaw(float simYaw) { return simYaw * Mathf.Rad2Deg; }
    }
}
