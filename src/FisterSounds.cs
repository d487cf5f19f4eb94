/*
 * Sets audio loops from the Sim state every frame. Calling a loop with volume 0 is how it is
 * silenced.
 */
using UnityEngine;
using BeltaLin.Core;

namespace BeltaLin
{
    internal static class FisterSounds
    {
        private static float screamTime;

        internal static void UpdateLoops(Sim sim)
        {
            if (sim.IsOverchargeDashCharging() || sim.IsOverchargeDashing())
            {
                // Overcharge volume and pitch follow charge progress: progress 0.5 gives volume
                // 0.70 and pitch 1.12.
                float progress = Sim.RailingTuningProgress(sim.IsOverchargeDashing() ? sim.OverchargeDashLaunchChargeTime() : sim.ChargeTime());
                FisterAudio.Loop("overcharge-dash-loop", Mathf.Lerp(0.22f, 1.18f, progress), Mathf.Lerp(0.78f, 1.46f, progress));
            }
            else
            {
                FisterAudio.Loop("overcharge-dash-loop", 0f, 1f);
            }

            // The scream rises in pitch the longer the dive lasts.
            if (sim.IsRocketPunchDiving() || sim.IsAirKickDashing())
            {
                screamTime += Time.deltaTime;
                // After 1.1 s of diving, t is 0.5 and the pitch is 1.385. The pitch stops rising
                // at 2.2 s.
                FisterAudio.Loop("groundpoundscream", 1f, Mathf.Lerp(0.92f, 1.85f, Mathf.Clamp01(screamTime / 2.2f)));
                return;
            }
            screamTime = 0f;
            FisterAudio.Loop("groundpoundscream", 0f, 1f);
        }
    }
}
