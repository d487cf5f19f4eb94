/*
 * Drives John each frame as a Unity component. Update reads the toggle key and decides whether the
 * mode should be on: it is off once the level is over and in the gated scenes. It then syncs the
 * mode and, while the mode is active, samples input into the player and plays the landing and
 * damage sounds. OnCameraLateUpdate runs after V1's camera update; it poses and draws the body,
 * applies shake and field of view, and places the camera. A scene load resets the player,
 * animator, input copies, sound loops and world state. An exception while switching modes or
 * drawing goes through Fail, which turns the mode off and shows the error on screen.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using BeltaLin.Body;
using BeltaLin.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace BeltaLin
{
    /// <summary>
    /// Persistent driver: switches between John and V1, samples input each frame and places John's body
    /// and the camera after V1's camera update.
    /// </summary>
    internal sealed class FisterController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if more than one instance is created, the last one wins.
        /// </summary>
        internal static FisterController Instance;
        internal readonly FisterPlayer player = new FisterPlayer();
        internal readonly PoseAnimator anim = new PoseAnimator();
        internal BodyRenderer body;
        internal Pose lastPose;
        /// <summary>
        /// The player's wish for the mode. The toggle key flips it and Fail clears it; the mode is
        /// only requested while this is set and the level is not over.
        /// </summary>
        internal bool wanted;

        internal NewMovement Player => MonoSingleton<NewMovement>.Instance;
        float animTime, shake, airTime;
        /// <summary>
        /// -1 means there is no reading yet, so the first frame of a scene is never taken as
        /// damage.
        /// </summary>
        int lastHp = -1;
        bool grabWasDown, itemPress;
        /// <summary>
        /// World point of the right hand from the last drawn pose; the next frame's item use and
        /// item placement start from it.
        /// </summary>
        Vector3 lastHand;
        string lastGatedScene;
        string failure;
        /// <summary>
        /// Measured in unscaled time, so the message still expires while the game is paused or time
        /// is frozen.
        /// </summary>
        float failureUntil;

        void Awake()
        {
            Instance = this;
            wanted = FisterConfig.StartEnabled.Value;
            Fx.Instance = gameObject.AddComponent<Fx>();
            gameObject.AddComponent<CooldownRing>();
        }

        void OnEnable() { SceneManager.sceneLoaded += OnSceneLoaded; }
        void OnDisable() { SceneManager.sceneLoaded -= OnSceneLoaded; }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            FisterPlugin.Log.LogInfo("scene loaded: " + scene.name);
            player.Reset();
            anim.Reset();
            FisterInput.Invalidate();
            FisterAudio.StopLoops();
            FisterWorld.ReleaseAll();
            ParryReturn.Clear();
            lastHp = -1;
        }

        void FixedUpdate()
        {
            // V1's own transform goes back before the physics step
            FisterCamera.RestoreTransform();
            FisterWorld.FixedTick();
            ParryReturn.FixedTick();
        }

        /// <summary>
        /// Keeps the strongest request instead of adding them up; PlaceBodyAndCamera lowers it by 3
        /// per unscaled second, so a shake of 1 fades out in about a third of a second.
        /// </summary>
        internal void AddShake(float intensity) { shake = Mathf.Max(shake, intensity); }

        void Update()
        {
            // put V1's own transform back first
            FisterCamera.RestoreTransform();
            var kb = Keyboard.current;
            // The toggle is read even in gated scenes, and the wish carries over into the next
            // level.
            if (kb != null && kb[FisterConfig.ToggleKey.Value].wasPressedThisFrame) wanted = !wanted;
            var nm = Player;
            bool live = nm != null && nm.isActiveAndEnabled && nm.rb != null;
            bool wasActive = FisterMode.Active;
            bool levelOver = live && nm.levelOver;
            var scene = SceneHelper.CurrentScene;
            bool gated = scene == "Intro" || scene == "Tutorial" || scene == "Main Menu" || scene == "Bootstrap" || scene == "Credits";
            if (gated && scene != lastGatedScene)
            {
                lastGatedScene = scene;
                FisterPlugin.Log.LogInfo("BeltaLin stays off in " + scene + " (V1's own sequence)");
            }
            // Gated scenes are handled like a finished level, so the mode is never requested
            // there.
            levelOver |= gated;
            if (levelOver && FisterMode.Active) FisterPlugin.Log.LogInfo("level over: handing the end sequence to V1 until the next level");
            // If syncing throws, a second attempt with the mode off tries to give V1 back its
            // controls; if that also fails, the error is only logged.
            try { FisterMode.Sync(live ? nm : null, wanted && !levelOver); }
            catch (Exception e)
            {
                Fail("switching modes failed", e);
                try { FisterMode.Sync(live ? nm : null, false); }
                catch (Exception e2) { FisterPlugin.Log.LogError("restoring V1 failed: " + e2); }
            }
            // Runs only on the frame the mode turns on.
            if (FisterMode.Active && !wasActive)
            {
                // load the assets now rather than in the middle of the level
                Assets.PreloadAll();
                // each switch into the mode starts from a fresh state
                player.Reset();
                anim.Reset();
            }
            // While inactive, every frame hides the body, drops the camera follow and silences
            // loops.
            if (!FisterMode.Active)
            {
                if (body != null) body.Visible = false;
                FisterCamera.HasFollow = false;
                FisterAudio.StopLoops();
                return;
            }
            SampleInput(nm);
            UpdateFeedback(nm);
        }

        void SampleInput(NewMovement nm)
        {
            var cc = nm.cc;
            // no button gestures while the game is paused or frozen
            var options = MonoSingleton<OptionsManager>.Instance;
            // A default State has every button up and zero movement, so held buttons read as
            // released while paused.
            FisterInput.State state = options != null && (options.paused || options.frozen)
                ? default : FisterInput.Read();
            bool grabNow = state.grab;
            // a fresh grab press without the fist first tries the item in view
            if (grabNow && !grabWasDown && !state.fist && cc != null)
            {
                var origin = nm.transform.position + nm.transform.up * 1.4f;
                var dir = Quaternion.Euler(-cc.rotationX, cc.rotationY, 0f) * Vector3.forward;
                itemPress = FisterItems.TryUse(origin, dir, lastHand);
            }
            grabWasDown = grabNow;
            // a press used on an item must not also read as a grab
            if (itemPress)
            {
                if (grabNow) state.grab = false;
                else itemPress = false;
            }
            player.buttons.Update(state.fist, state.parry, state.grab, Time.timeAsDouble);
            player.move = state.move;
            if (cc != null)
            {
                player.yaw = Units.SimYaw(cc.rotationY);
                player.pitch = cc.rotationX * Mathf.Deg2Rad;
            }
        }

        void UpdateFeedback(NewMovement nm)
        {
            var sim = player.sim;
            // airTime is the time spent off the ground; landing after at least 0.28 s in the air
            // plays a footstep.
            if (!sim.IsGrounded()) airTime += Time.deltaTime;
            else
            {
                if (airTime >= 0.28f) FisterAudio.Play("footstep", FisterPlayer.Feet(nm), 0.5f);
                airTime = 0f;
            }
            // A drop of at least one health point since the last frame flashes and plays the hurt
            // sound; healing does nothing.
            if (lastHp >= 0 && lastHp - nm.hp >= 1)
            {
                anim.TriggerDamageFlash();
                FisterAudio.Play("damage-taken", FisterPlayer.Feet(nm), 0.8f);
            }
            lastHp = nm.hp;
            FisterSounds.UpdateLoops(sim);
        }

        internal void OnCameraLateUpdate(CameraController cc)
        {
            var nm = Player;
            // Without follow the camera stays V1's own.
            if (!FisterMode.Active || nm == null) { FisterCamera.HasFollow = false; return; }
            try
            {
                // The body is created the first time John is drawn.
                if (body == null) body = new BodyRenderer("BeltaLinBody");
                body.Visible = true;
                PlaceBodyAndCamera(cc, nm);
            }
            catch (Exception e)
            {
                Fail("drawing John failed", e);
                if (body != null) body.Visible = false;
                FisterCamera.HasFollow = false;
                // The camera is still applied, with follow off.
                FisterCamera.Apply(cc);
            }
        }

        /// <summary>Switch back to V1 and show the failure on screen for a while. The log keeps the trace.</summary>
        internal void Fail(string what, Exception ex)
        {
            FisterPlugin.Log.LogError("BeltaLin: " + what + "; switching back to V1 (F7 tries again). " + ex);
            wanted = false;
            failure = "BeltaLin: " + what + " (" + ex.GetType().Name + ": " + ex.Message + "). Playing as V1; see BepInEx/LogOutput.log.";
            failureUntil = Time.unscaledTime + 12f;
        }

        void OnGUI()
        {
            // The label disappears after 12 seconds of unscaled time.
            if (failure == null || Time.unscaledTime >= failureUntil) return;
            GUI.color = Color.white;
            GUI.Label(new Rect(20f, 20f, Screen.width - 40f, 60f), failure);
        }

        void PlaceBodyAndCamera(CameraController cc, NewMovement nm)
        {
            var sim = player.sim;
            var feet = nm.transform.position - nm.transform.up * Units.FeetBelowTransform;
            float yaw = Units.SimYaw(cc.rotationY);
            float pitch = cc.rotationX * Mathf.Deg2Rad;
            float dt = Time.deltaTime;
            animTime += dt;
            var env = player.lastEnv;
            var input = new PoseInput
            {
                dt = dt,
                time = animTime,
                yaw = yaw,
                pitch = pitch,
                velocity = sim.Velocity(),
                position = Units.BodyCentreFromFeet(feet),
                forceRagdoll = nm.dead,
                hasGround = env.groundClearance < 5f,
                groundZ = Units.BodyCentreFromFeet(feet).z - Units.BodyCentre - env.groundClearance,
                hasWall = env.contact && Mathf.Abs(env.contactNormal.z) < 0.7f,
                wallPoint = env.contactPoint,
                wallNormal = env.contactNormal
            };
            lastPose = anim.Update(sim, input);

            FisterCamera.FollowFeet = feet;
            FisterCamera.HasFollow = true;
            // hit shake, scaled by the game's screen shake setting
            float peak = shake * MonoSingleton<PrefsManager>.Instance.GetFloat("screenShake", 1f);
            // The offset is a random point inside a sphere of radius peak × 0.6 × Units.S; with a
            // shake of 1 and the game's setting at 1 that is up to 0.6 × Units.S.
            FisterCamera.Shake = peak > 0f ? UnityEngine.Random.insideUnitSphere * (peak * 0.6f * Units.S) : Vector3.zero;
            shake = Mathf.Max(0f, shake - Time.unscaledDeltaTime * 3f);
            // The field of view widens by 6 degrees per unit of FovFeel.
            if (Fx.Instance != null && cc.cam != null) cc.cam.fieldOfView = cc.defaultFov + 6f * Fx.Instance.FovFeel;
            // The camera is applied before drawing so the body and effects use this frame's view
            // rotation.
            FisterCamera.Apply(cc);

            body.Alpha = FisterCamera.BodyAlpha;
            body.Draw(lastPose, feet, yaw, cc.cam, FisterCamera.ViewRotation);
            Fx.Instance?.LateFrame(feet, FisterCamera.ViewRotation);
            // hand point on the right arm
            lastHand = body.PartPointWorld(lastPose, Pose.ArmR, new Vector3(0f, -1.05f, 0f));
            // Items follow the hand and face the body's heading, turned into degrees.
            FisterItems.LateFrame(lastHand,
                Quaternion.Euler(0f, BodyRenderer.Heading(lastPose, yaw) * Mathf.Rad2Deg, 0f));
        }
    }
}
