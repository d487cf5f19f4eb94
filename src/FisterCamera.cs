using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BeltaLin
{
    // Third-person camera that sits behind and above the player. It replaces the camera's view
    // matrix outright, so the placement is idempotent (no compounding between frames).
    internal static class FisterCamera
    {
        internal const float PivotAboveHead = 1.25f;
        internal const float HeadAboveFeet = 2.3f;
        internal const float ScreenFraction = 0.2f;

        internal static bool HasFollow;

        // The point the camera follows, at the player's feet.
        internal static Vector3 FollowFeet;

        // Offset added to the camera's position on top of the computed vantage.
        internal static Vector3 Shake;

        internal static float FovPush;

        private static bool overriding;
        private static float smoothedDistance;
        private static Camera mainCam;
        private static bool hooked;

        // The vantage: where the camera circles and looks, and where it sits on the sphere around it.
        internal static Vector3 Pivot { get; private set; }
        internal static Vector3 ViewPosition { get; private set; }
        internal static Quaternion ViewRotation { get; private set; }
        internal static float Distance { get; private set; }

        // How far the camera keeps from the pivot, as a function of the vertical field of view.
        internal static float DistanceFor(float verticalFov)
        {
            // Example: at a 60° field of view tan(30°) ≈ 0.577, so 2.6 / (0.4 × 0.577) ≈ 11.3; at
            // 90° it is 2.6 / 0.4 = 6.5. The result is held to 4..12.
            return Mathf.Clamp(2.6f / (0.4f * Mathf.Tan(verticalFov * 0.5f * Mathf.Deg2Rad)), 4f, 12f);
        }

        // The body's opacity, lowered as the camera comes close to it.
        internal static float BodyAlpha { get; private set; } = 1f;

        internal static void Apply(CameraController cc)
        {
            Camera cam = cc.cam;
            if (cam == null) return;

            RestoreTransform(); // always hand back a camera we left moved
            if (!FisterMode.Active || !HasFollow)
            {
                // A set worldToCameraMatrix stays in force until reset, so leaving the mode must
                // hand the matrix back to the transform.
                if (overriding) { cam.ResetWorldToCameraMatrix(); overriding = false; }
                return;
            }

            // Yaw turns about the gravity-relative up axis, then pitch about the yawed right axis.
            // The rotationX sign is flipped.
            Quaternion rot = cc.gravityRotation
                * Quaternion.AngleAxis(cc.rotationY, Vector3.up)
                * Quaternion.AngleAxis(-cc.rotationX, Vector3.right);
            Vector3 up = cc.gravityRotation * Vector3.up;

            // Only the environment stops the camera.
            int layers = LayerMaskDefaults.Get(LMD.Environment);

            float near = cam.nearClipPlane;
            // The whole near slab has to fit in the gap to the nearest geometry - so its radius is the
            // one out to the near plane's corner, not just its centre.
            float nearVert = near * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Example: near 0.3, 60° lens, 16:9 aspect gives nearVert ≈ 0.173 and a corner radius
            // ≈ 0.463, so slab ≈ 0.51. It is never under 0.25.
            float slab = Mathf.Max(0.25f,
                Mathf.Sqrt(near * near + nearVert * nearVert * (1f + cam.aspect * cam.aspect)) + 0.05f);
            Vector3 head = FollowFeet + up * (HeadAboveFeet * Units.S);

            // Raise the pivot above the head, but stop short of any ceiling in the way.
            const float pivotReach = PivotAboveHead * Units.S;
            Vector3 pivot = head + up * pivotReach;
            if (Physics.SphereCast(head, slab, up, out RaycastHit hit, pivotReach, layers, QueryTriggerInteraction.Ignore))
                pivot = head + up * Mathf.Max(0f, hit.distance - 0.05f);

            // How far out the camera sits follows the lens (see DistanceFor).
            float desired = DistanceFor(cam.fieldOfView) * Units.S;
            // Sweep the whole near slab back from the pivot, so no wall cuts into the view.
            Vector3 dir = rot * Vector3.back;
            float hitDist = desired;
            if (Physics.SphereCast(pivot, slab, dir, out RaycastHit h2, desired, layers, QueryTriggerInteraction.Ignore))
                hitDist = Mathf.Max(0.15f, h2.distance - 0.05f);
            // Moving in toward a wall is immediate; moving back out is eased exponentially.
            // unscaledDeltaTime, so the easing keeps running while the game's time scale is 0;
            // clamped so one hung frame does not throw the camera out at once.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // A value of 0 means nothing has been placed yet, so the camera snaps to the hit.
            if (smoothedDistance <= 0f || hitDist < smoothedDistance) smoothedDistance = hitDist;
            else smoothedDistance = Mathf.Min(hitDist, Mathf.Lerp(smoothedDistance, hitDist, 1f - Mathf.Exp(-3f * dt)));
            float distance = smoothedDistance;

            // Opacity is 0.35 at 0.8 or nearer and 1 at 2.6 or farther. At 1.7 it is 0.675.
            BodyAlpha = Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(0.8f, 2.6f, distance));
            // Shake is added after the sweep, so it is not held back by walls.
            Vector3 pos = pivot + dir * distance + Shake;

            Pivot = pivot;
            ViewPosition = pos;
            ViewRotation = rot;
            Distance = distance;

            // The view matrix mirrors camera-space z; only the rotation is scaled, so the
            // translation stays correct.
            cam.worldToCameraMatrix = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(pos, rot, Vector3.one).inverse;
            overriding = true;
            // This is remembered so the render callbacks act on this camera alone.
            mainCam = cam;
            Hook();
        }

        private static void Hook()
        {
            // The static events are subscribed once and never removed. They fire for every camera.
            if (hooked) return;
            hooked = true;
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
        }

        // The camera is moved to its vantage before culling and handed back after rendering,
        // so nothing else in the game sees it moved.
        private static bool moved;
        private static Vector3 savedLocalPos;
        private static Quaternion savedLocalRot;
        private static ParticleSystemRenderer[] heat;     // the heat-wave renderers
        private static float[] heatMax;                   // their maxParticleSize, as authored

        private static void OnPreCull(Camera cam)
        {
            // The moved flag stops a second pre-cull from overwriting the saved pose before it is
            // restored.
            if (cam == null || cam != mainCam || !overriding || moved || !FisterMode.Active) return;
            Transform t = cam.transform;
            savedLocalPos = t.localPosition; savedLocalRot = t.localRotation;
            // This is the same pose, shake included, that the view matrix was built from.
            t.SetPositionAndRotation(ViewPosition, ViewRotation);
            moved = true;
            TameHeatWaves(true);
        }

        private static void OnPostRender(Camera cam)
        {
            if (cam == mainCam) RestoreTransform();
        }

        // Heat-wave particles distort the view; while the camera is moved their size is capped.
        private static int heatScene = -1;
        internal static float HeatWaveMaxSize = 0.06f;

        private static void TameHeatWaves(bool tame)
        {
            // Scene teardown destroys these renderers; any failure just drops the cached list.
            try
            {
                int handle = SceneManager.GetActiveScene().handle;
                if (tame)
                {
                    // The list is rescanned only when it is empty or the active scene changed.
                    if (heat == null || heatScene != handle)
                    {
                        heatScene = handle;
                        List<ParticleSystemRenderer> found = new List<ParticleSystemRenderer>();
                        // FindObjectsOfTypeAll also returns assets and inactive objects. IsValid
                        // on the scene drops those outside any scene.
                        foreach (ParticleSystemRenderer p in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
                            if (p != null && p.gameObject.scene.IsValid() && p.sharedMaterial != null && p.sharedMaterial.shader != null && p.sharedMaterial.shader.name.Contains("HeatWave")) found.Add(p);
                        heat = found.ToArray();
                        heatMax = new float[heat.Length];
                        for (int i = 0; i < heat.Length; i++) heatMax[i] = heat[i].maxParticleSize;
                    }
                }
                if (heat == null) return;
                for (int i = 0; i < heat.Length; i++)
                    if (heat[i] != null) heat[i].maxParticleSize = tame ? Mathf.Min(heatMax[i], HeatWaveMaxSize) : heatMax[i];
            }
            catch (System.Exception) { heat = null; }
        }

        // Puts the camera's transform back where it was before the vantage was applied.
        internal static void RestoreTransform()
        {
            if (!moved) return;
            moved = false;
            TameHeatWaves(false);
            if (mainCam != null)
            {
                mainCam.transform.localPosition = savedLocalPos;
                mainCam.transform.localRotation = savedLocalRot;
            }
        }
    }
}
