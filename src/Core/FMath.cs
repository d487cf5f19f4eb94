/*
 * Float wrappers over System.Math, plus helpers that map yaw and pitch in radians to directions in
 * the sim's z-up space, where yaw 0 faces +y and positive yaw turns toward +x.
 */
using System;

namespace BeltaLin.Core
{
    public sealed class FMath
    {
        public const float PI = (float)Math.PI;

        private FMath() { }

        public static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// Max is applied after Min, so lo wins when lo is greater than hi.
        /// </summary>
        public static float Clamp(float v, float lo, float hi) { return Math.Max(lo, Math.Min(hi, v)); }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        public static float Smoothstep01(float v)
        {
            float t = Clamp01(v);
            // The cubic 3t² − 2t³ maps 0.5 to 0.5 and 0.25 to 0.15625, with zero slope at both
            // ends.
            return t * t * (3f - 2f * t);
        }

        public static float Sin(float a) { return (float)Math.Sin(a); }
        public static float Cos(float a) { return (float)Math.Cos(a); }
        public static float Sqrt(float a) { return (float)Math.Sqrt(a); }
        /// <summary>
        /// Squares are taken in double, so large inputs do not overflow before the root.
        /// </summary>
        public static float Hypot(float a, float b) { return (float)Math.Sqrt((double)a * a + (double)b * b); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Pow(float a, float b) { return (float)Math.Pow(a, b); }
        public static float Exp(float a) { return (float)Math.Exp(a); }
        public static float Acos(float a) { return (float)Math.Acos(a); }

        public static Vec3 YawForward(float yaw) { return new Vec3(Sin(yaw), Cos(yaw), 0f); }
        /// <summary>
        /// Forward turned a quarter turn clockwise seen from above; yaw 0 gives (1, 0, 0).
        /// </summary>
        public static Vec3 YawRight(float yaw) { return new Vec3(Cos(yaw), -Sin(yaw), 0f); }

        public static Vec3 AimDirection(float yaw, float pitch)
        {
            float c = Cos(pitch);
            // Unit length for any angles; a pitch of π/2 points straight up at (0, 0, 1).
            return new Vec3(Sin(yaw) * c, Cos(yaw) * c, Sin(pitch));
        }

        /// <summary>
        /// Result lies in (−π, π]; for example, 3π/2 becomes −π/2.
        /// </summary>
        public static float WrapAngle(float a) { return Atan2(Sin(a), Cos(a)); }
    }
}
