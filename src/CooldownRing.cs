/*
 * Draws the parry and grab recharge arcs from cooldown values sampled in Update. Update keeps each
 * cooldown's starting value as the fill denominator and starts a flash timer when a cooldown
 * reaches zero; OnGUI reads those fields and calls Arc for each side.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using BeltaLin.Core;
using Event = UnityEngine.Event;
using EventType = UnityEngine.EventType;

namespace BeltaLin
{
    /// <summary>Two arcs either side of the screen centre: the left fills while
    /// parry recharges, the right while grab does, and each flashes when its
    /// cooldown ends. Drawn in one IMGUI pass, hidden while paused, dead or
    /// when the level is over.</summary>
    internal sealed class CooldownRing : MonoBehaviour
    {
        const float FlashSeconds = 0.56f;
        const int Segments = 28;
        static readonly Color ParryColor = new Color(0.15686275f, 0.5921569f, 1f);
        static readonly Color GrabColor = new Color(1f, 0.83137256f, 0.23137255f);

        float parryFlash = -1f, grabFlash = -1f;
        float parryMax = 3f, grabMax = 2f;
        float lastParry, lastGrab;

        void Update()
        {
            if (!FisterMode.Active || FisterController.Instance == null) { return; }
            Sim s = FisterController.Instance.player.sim;
            float p = s.ParryCooldown(), g = s.GrabCooldown();
            // A rise of more than 0.01 since last frame marks a new cooldown, so its current value
            // becomes the full length for the fill, floored at 0.1 to keep the division finite.
            if (p > lastParry + 0.01f) parryMax = Mathf.Max(0.1f, p);
            if (g > lastGrab + 0.01f) grabMax = Mathf.Max(0.1f, g);
            // A flash starts only on the frame a cooldown crosses from positive to zero or below;
            // -1 means no flash.
            if (lastParry > 0f && p <= 0f) parryFlash = 0f;
            if (lastGrab > 0f && g <= 0f) grabFlash = 0f;
            lastParry = p; lastGrab = g;
            // Unscaled time keeps the flash at the same speed whatever Time.timeScale is.
            float dt = Time.unscaledDeltaTime;
            if (parryFlash >= 0f && (parryFlash += dt) > FlashSeconds) parryFlash = -1f;
            if (grabFlash >= 0f && (grabFlash += dt) > FlashSeconds) grabFlash = -1f;
        }

        static float FlashAlpha(float t)
        {
            // Alpha rises to 0.82 over the first 14% of the flash, falls to 0.24 by 46%, then
            // fades to 0. Example: t = 0.28 gives u = 0.5 and alpha about 0.22.
            float u = t / FlashSeconds;
            if (u < 0.14f) return Mathf.Lerp(0f, 0.82f, u / 0.14f);
            if (u < 0.46f) return Mathf.Lerp(0.82f, 0.24f, (u - 0.14f) / 0.32f);
            return Mathf.Lerp(0.24f, 0f, (u - 0.46f) / 0.54f);
        }

        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || !FisterMode.Active || FisterController.Instance == null) { return; }
            OptionsManager opt = MonoSingleton<OptionsManager>.Instance;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if ((opt != null && opt.paused) || nm == null || nm.dead || nm.levelOver) { return; }

            float h = Screen.height;
            // Sizes follow screen height: at 1080 pixels the radius is about 30.2 and the
            // thickness round(3.78) = 4.
            float r = h * 0.028f;
            float thick = Mathf.Max(2f, Mathf.Round(h * 0.0035f));
            var centre = new Vector2(Screen.width * 0.5f, h * 0.5f);
            Arc(centre, r, thick, 180f, lastParry, parryMax, parryFlash, ParryColor);
            Arc(centre, r, thick, 0f, lastGrab, grabMax, grabFlash, GrabColor);
        }

        /// <summary>Draws a 110-degree arc centred on centreDeg, filled up to the
        /// recharge fraction, or flashing once the cooldown has ended.</summary>
        static void Arc(Vector2 c, float r, float thick, float centreDeg, float cooldown, float max,
                        float flash, Color colour)
        {
            bool recharging = cooldown > 0f;
            if (!recharging && flash < 0f) { return; }
            float fill = recharging ? 1f - Mathf.Clamp01(cooldown / max) : 1f;
            bool left = centreDeg > 90f;
            // GUI y grows downward, so both arcs start below the horizontal: the left one runs
            // from 125 to 235 degrees and the right from 55 down to -55, each filling bottom to
            // top.
            float lo = left ? centreDeg - 55f : centreDeg + 55f;
            float dir = left ? 1f : -1f;
            // Each segment is the arc length over 28 plus 0.6 pixels of overlap to hide gaps; with
            // r = 30.2 that is about 2.67.
            float seg = 2f * Mathf.PI * r * (110f / 360f) / Segments + 0.6f;
            var oldColour = GUI.color;
            for (int i = 0; i < Segments; i++)
            {
                float t = (i + 0.5f) / Segments;
                float alpha;
                if (!recharging) { alpha = FlashAlpha(flash); }
                else { alpha = t <= fill ? 0.90f : 0.22f; }
                Color fillColour = recharging && t > fill
                    ? new Color(0f, 0f, 0f, alpha)
                    : new Color(colour.r, colour.g, colour.b, alpha);
                float deg = lo + dir * 110f * t;
                float rad = deg * Mathf.Deg2Rad;
                var p = c + new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * r;
                GUI.color = fillColour;
                Matrix4x4 old = GUI.matrix;
                // Rotating by the angle plus 90 degrees lays the rect's long side along the
                // tangent; GUI.matrix is restored so the next segment starts unrotated.
                GUIUtility.RotateAroundPivot(deg + 90f, p);
                GUI.DrawTexture(new Rect(p.x - seg / 2f, p.y - thick / 2f, seg, thick), Assets.White);
                GUI.matrix = old;
            }
            GUI.color = oldColour;
        }
    }

}
