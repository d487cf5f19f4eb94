// Stand-in for the Unity engine's player loop: EngineLoop (the host's frame driver), message dispatch by name, Time, Screen, Debug.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Messages are looked up by name once per type, private ones and those of base classes included,
    // and called like the engine calls them: an exception is logged and the loop goes on.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod);
            return cache[(type, name)] = m;
        }
        internal static void Send(MonoBehaviour b, string name, object arg = null)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return;
            try { m.Invoke(b, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { EngineLoop.Fail(e.InnerException ?? e); }
        }
        // To every script on the object, enabled or not, as the engine does for physics messages.
        internal static void SendToObject(GameObject go, string name, object arg)
        {
            foreach (var b in go.GetComponents<MonoBehaviour>()) if (!b.destroyed && b.awoken) Send(b, name, arg);
        }
    }

    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        // Exceptions the engine caught from scripts and logged, in order; a host can check it stays empty.
        public static readonly List<Exception> Errors = new List<Exception>();
        internal static void Fail(Exception e) { Errors.Add(e); Debug.LogException(e); }

        static void Each(string message, bool startedOnly = true)
        {
            foreach (var b in behaviours.ToArray())
                if (b.Live && (b.started || !startedOnly)) Messages.Send(b, message);
        }
        // Start runs once before a script's first FixedUpdate or Update, as in the engine.
        static void Starts()
        {
            foreach (var b in behaviours.ToArray())
                if (b.Live && !b.started) { b.started = true; Messages.Send(b, "Start"); }
        }

        public static void Frame()
        {
            const float dt = 1f / 60f;
            Time.unscaledDt = dt; Time.unscaledNow += dt;
            Time.frameDt = dt * Time.timeScale; Time.now += Time.frameDt;
            Starts();
            Time.inFixed = true;
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Each("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Object.FlushDestroys(false);
            }
            Time.inFixed = false;
            Starts();
            Each("Update");
            Each("LateUpdate");
            Object.FlushDestroys(false);
            foreach (var cam in Camera.all.ToArray())
            {
                if (cam.destroyed || !cam.isActiveAndEnabled) continue;
                try { Camera.onPreCull?.Invoke(cam); Camera.onPostRender?.Invoke(cam); }
                catch (Exception e) { Fail(e); }
            }
            GUI.drawn.Clear();
            foreach (var type in new[] { EventType.Layout, EventType.Repaint })
                foreach (var b in behaviours.ToArray())
                {
                    if (!b.Live || Messages.Find(b.GetType(), "OnGUI") == null) continue;
                    // Each OnGUI call starts from the default GUI state.
                    Event.current = new Event { type = type };
                    GUI.color = Color.white; GUI.matrix = Matrix4x4.identity;
                    Messages.Send(b, "OnGUI");
                }
            Object.FlushDestroys(false);
            InputControls.EndFrame();
            Time.frameCount++;
        }
    }

    public static class Time
    {
        internal static double now, fixedNow, unscaledNow;
        internal static float frameDt, unscaledDt;
        internal static bool inFixed;
        // Inside FixedUpdate the engine reports the fixed clock and step.
        public static float time => (float)(inFixed ? fixedNow : now);
        public static double timeAsDouble => inFixed ? fixedNow : now;
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime => (float)unscaledNow;
        public static float unscaledDeltaTime => unscaledDt;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }
}

