/*
 * Turns a landed punch or air kick into feedback: a heavy-hit effect at the contact point, a hit
 * stop and a camera shake, all behind the hit stop option, then style points on the HUD. Punch
 * scales these by strength, with fixed stronger values for a critical, while AirKick uses fixed
 * values. Points go out only after EnsureRegistered has registered the mod's style ids on the
 * current HUD instance, and failures are logged as warnings instead of propagating.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace BeltaLin;

/// <summary>
/// The hit itself: the current punch's heavy-hit sound, a hit stop, a camera shake and style points.
/// </summary>
internal static class HitFeel
{
    /// <summary>
    /// The HUD instance the style ids were last registered on; a different instance triggers
    /// registration again.
    /// </summary>
    private static StyleHUD registeredOn;

    internal static void Punch(Vector3 at, float strength, bool critical, EnemyIdentifier eid)
    {
        if (FisterConfig.HitStop.Value)
        {
            try
            {
                var punch = MonoSingleton<FistControl>.Instance != null ? MonoSingleton<FistControl>.Instance.currentPunch : null;
                // The effect only spawns from strength 0.5 up. Lerp clamps strength to 0..1, so
                // 0.5 gives a 0.06 hit stop and a 0.3 shake, while a critical uses 0.2 and 1.
                if (punch != null && punch.heavyHit != null && strength >= 0.5f)
                    Object.Instantiate(punch.heavyHit, at, Quaternion.identity);

                var tc = MonoSingleton<TimeController>.Instance;
                if (tc != null) tc.HitStop(critical ? 0.2f : Mathf.Lerp(0.02f, 0.1f, strength));

                var cam = MonoSingleton<CameraController>.Instance;
                if (cam != null) cam.CameraShake(critical ? 1f : Mathf.Lerp(0.1f, 0.5f, strength));
            }
            catch (System.Exception e)
            {
                FisterPlugin.Log.LogWarning("hit feel: " + e.Message);
            }
        }

        // Points are awarded even when the hit stop option is off.
        Style(strength, critical, eid);
    }

    internal static void AirKick(Vector3 at, EnemyIdentifier eid)
    {
        if (FisterConfig.HitStop.Value)
        {
            try
            {
                var punch = MonoSingleton<FistControl>.Instance != null ? MonoSingleton<FistControl>.Instance.currentPunch : null;
                if (punch != null && punch.heavyHit != null)
                    Object.Instantiate(punch.heavyHit, at, Quaternion.identity);

                MonoSingleton<TimeController>.Instance?.HitStop(0.14f);
                MonoSingleton<CameraController>.Instance?.CameraShake(0.8f);
            }
            catch (System.Exception e)
            {
                FisterPlugin.Log.LogWarning("hit feel: " + e.Message);
            }
        }

        var hud = MonoSingleton<StyleHUD>.Instance;
        if (hud != null)
        {
            EnsureRegistered(hud);
            try { hud.AddPoints(90, "beltalin.airkick", null, eid); }
            catch (System.Exception e) { FisterPlugin.Log.LogWarning("style: " + e.Message); }
        }
    }

    private static void EnsureRegistered(StyleHUD hud)
    {
        if (registeredOn == hud)
            return;
        registeredOn = hud;
        Register(hud, "beltalin.jab", "");
        Register(hud, "beltalin.punch", "PUNCH");
        Register(hud, "beltalin.haymaker", "<color=orange>HAYMAKER</color>");
        Register(hud, "beltalin.airkick", "<color=#00ffffff>AIR KICK</color>");
    }

    private static void Style(float strength, bool critical, EnemyIdentifier eid)
    {
        var hud = MonoSingleton<StyleHUD>.Instance;
        if (hud == null) return;
        EnsureRegistered(hud);

        try
        {
            // Tiers are checked top down: a critical gives 150 under an id not registered here;
            // otherwise 0.95 and up is a haymaker (60), 0.3 and up a punch (25), and anything
            // lower a jab (5), so 0.4 gives 25.
            if (critical) hud.AddPoints(150, "ultrakill.criticalpunch", null, eid);
            else if (strength >= 0.95f) hud.AddPoints(60, "beltalin.haymaker", null, eid);
            else if (strength >= 0.3f) hud.AddPoints(25, "beltalin.punch", null, eid);
            else hud.AddPoints(5, "beltalin.jab", null, eid);
        }
        catch (System.Exception e) { FisterPlugin.Log.LogWarning("style: " + e.Message); }
    }

    private static void Register(StyleHUD hud, string id, string name)
    {
        // An ArgumentException is taken as the id already existing, so the remaining registrations
        // still run.
        try { hud.RegisterStyleItem(id, name); }
        catch (System.ArgumentException) { /* already registered */ }
    }
}
