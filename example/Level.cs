// The host's part, as the mod loader and the game do it: loads the plug-in once per process, lays out a
// level of the stand-in game from a plain text scenario, plays the scenario's input through the engine
// stand-in's frame loop and prints what the plug-in does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BeltaLin.Example
{
    public sealed class Level
    {
        // The plug-in's taps are per process, so they print to the level started last.
        static Level current;
        readonly TextWriter output;
        public readonly List<string> Lines = new List<string>();
        public NewMovement Player { get; private set; }
        public readonly List<EnemyIdentifier> Enemies = new List<EnemyIdentifier>();
        public readonly List<ItemIdentifier> Items = new List<ItemIdentifier>();
        public readonly List<ItemPlaceZone> Zones = new List<ItemPlaceZone>();
        public readonly List<Breakable> Breakables = new List<Breakable>();
        public readonly List<Glass> Panes = new List<Glass>();
        public readonly List<Projectile> Projectiles = new List<Projectile>();
        public readonly List<ParryReceiver> Receivers = new List<ParryReceiver>();
        public readonly List<ParticleSystemRenderer> HeatWaves = new List<ParticleSystemRenderer>();
        // Each heat wave's max particle size as the main camera last drew it.
        readonly Dictionary<ParticleSystemRenderer, float> drawnSize = new Dictionary<ParticleSystemRenderer, float>();
        // Settings the scenario changed, with their values from before; the next scene, of this level or
        // of one started after it, puts them back, or else the end of the process.
        static readonly Dictionary<ConfigEntryBase, object> changed = new Dictionary<ConfigEntryBase, object>();
        readonly Dictionary<EnemyIdentifier, float> seenHealth = new Dictionary<EnemyIdentifier, float>();
        int seenHp = -1, seenErrors;

        Level(TextWriter output) { this.output = output; }

        // Loads the plug-in unless it is already running, then starts an empty level. The settings folder
        // counts only for the load, as the loader reads it once.
        public static Level Start(TextWriter output, string settingsFolder = null)
        {
            current = new Level(output);
            if (FisterController.Instance == null) Load(settingsFolder);
            current.Scene("Level");
            return current;
        }

        static void Load(string configDir)
        {
            // The folder given, where a user's own .cfg lasts, or a fresh one per process. A scenario's `set`
            // never outlives the process in either.
            bool temporary = configDir == null;
            configDir ??= Directory.CreateTempSubdirectory("beltalin-config-").FullName;
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                PutBack();
                if (temporary) Directory.Delete(configDir, true);
            };
            // The game's physics settings: an enemy's limbs (layer 11) pass through the body they sit in (layer 10).
            Physics.IgnoreLayerCollision(10, 11);
            // Hooked before the plug-in's own camera hooks, so it runs while the frame's settings still hold.
            Camera.onPostRender += cam =>
            {
                if (current != null && cam.CompareTag("MainCamera"))
                    foreach (var h in current.HeatWaves) current.drawnSize[h] = h.maxParticleSize;
            };
            // The loader already writes each log line to the console.
            ManualLogSource.LogEvent += (level, _, text) => current?.Print("log " + level + ": " + text, false);
            FisterCombat.ObserveEvents(e => Say("event: " + e));
            FisterWorld.ObserveLaunches((e, v) => Say("launch: " + N(e) + " vel " + v));
            FisterWorld.ObserveKills(e => Say("kill: " + N(e)));
            FisterWorld.ObserveContacts((e, dmg, s, crit) => Say($"contact: {N(e)} damage {dmg:F2} strength {s:F2}" + (crit ? " critical" : "")));
            FisterWorld.ObserveImpacts((e, dmg, why) => Say($"impact: {N(e)} damage {dmg:F2} {why}"));
            FisterWorld.ObserveBowls((a, b, speed) => Say($"bowl: {N(a)} hits {N(b)} speed {speed:F1}"));
            FisterWorld.ObserveLimp((e, what) => Say("limp: " + N(e) + " " + what));
            FisterCombat.ObserveThrows((e, v) => Say("throw: " + N(e) + " vel " + v));
            FisterAudio.ObservePlays((name, volume) => Say($"sound: {name} {volume:F2}"));
            ParryReturn.Observe((p, e, source) => Say("return: " + p.name + " -> " + N(e) + " (" + source + ")"));
            Paths.ConfigPath = configDir;
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            loader.AddComponent<FisterPlugin>();
        }

        static void Say(string line) { current?.Print(line); }
        static string N(EnemyIdentifier e) { return e == null ? "none" : e.gameObject.name; }
        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        static Vector3 V(string[] a, int i) { return new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2])); }

        void Print(string line, bool echo = true)
        {
            Lines.Add(line);
            if (echo || output != Console.Out) output.WriteLine(line);
        }

        // One command a line; `#` starts a comment.
        public void Run(string scenario)
        {
            string[] lines = scenario.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Split('#')[0].Trim();
                if (line.Length == 0) continue;
                Print("> " + line);
                try { Command(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { throw new InvalidOperationException("line " + (i + 1) + ": " + line + ": " + e.Message, e); }
            }
        }

        void Command(string[] a)
        {
            switch (a[0])
            {
                case "scene": Scene(string.Join(" ", a.Skip(1))); break;
                case "box": Solid("Box", V(a, 1), V(a, 4)); break;
                case "player":
                    Player = new GameObject("Player").AddComponent<NewMovement>();
                    Player.transform.position = V(a, 1);
                    break;
                case "enemy": Enemy(a); break;
                case "shoot":
                {
                    EnemyIdentifier e = Enemies[int.Parse(a[1])];
                    Vector3 from = FisterWorld.CentreUnity(e), dir = (Player.transform.position - from).normalized;
                    var go = new GameObject("Shot#" + Projectiles.Count);
                    // It starts just outside the shooter's body, facing the player.
                    go.transform.SetPositionAndRotation(from + dir * (e.bigEnemy ? 2f : 1.5f), Quaternion.LookRotation(dir));
                    var c = go.AddComponent<SphereCollider>();
                    c.radius = 0.25f;
                    c.isTrigger = true;
                    var p = go.AddComponent<Projectile>();
                    p.safeEnemyType = e.enemyType;
                    if (a.Length > 2 && a[2] != "unparryable") p.speed = F(a[2]);
                    p.unparryable = a.Contains("unparryable");
                    Projectiles.Add(p);
                    break;
                }
                case "swing":
                {
                    EnemyIdentifier e = Enemies[int.Parse(a[1])];
                    Vector3 to = Player.transform.position - e.transform.position;
                    e.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
                    e.GetComponent<SwingCheck2>().DamageStart();
                    break;
                }
                case "item": Put(Items, "Item", a, Vector3.one * 0.5f, 22).gameObject.AddComponent<Rigidbody>(); break;
                case "zone": Put(Zones, "Zone", a, Vector3.one, 22).GetComponent<BoxCollider>().isTrigger = true; break;
                case "breakable": Put(Breakables, "Breakable", a, Vector3.one).weak = a.Contains("weak"); break;
                // A pane across the z axis.
                case "glass": Put(Panes, "Glass", a, new Vector3(2f, 2f, 0.2f)); break;
                case "receiver": Put(Receivers, "Receiver", a, Vector3.one); break;
                case "heatwave":
                {
                    // The game's heat distortion: particles drawn with its heat-wave shader, authored larger
                    // than the plug-in's cap.
                    var go = new GameObject("HeatWave#" + HeatWaves.Count);
                    go.transform.position = V(a, 1);
                    var r = go.AddComponent<ParticleSystemRenderer>();
                    r.sharedMaterial = new Material(Shader.Find("Custom/HeatWave"));
                    r.maxParticleSize = 0.5f;
                    HeatWaves.Add(r);
                    break;
                }
                // As the game's hazards and explosions hurt the player.
                case "hurt": Player.GetHurt(int.Parse(a[1]), true); break;
                case "levelend": Player.levelOver = true; break;
                case "pause":
                    // The game's pause stops time as well.
                    MonoSingleton<OptionsManager>.Instance.paused = a[1] == "on";
                    Time.timeScale = a[1] == "on" ? 0f : 1f;
                    break;
                case "press": InputControls.Press(Control(a[1])); break;
                case "release": InputControls.Release(Control(a[1])); break;
                case "tap":
                    InputControls.Press(Control(a[1]));
                    Wait(0.05f);
                    InputControls.Release(Control(a[1]));
                    break;
                case "look":
                    MonoSingleton<CameraController>.Instance.rotationY = F(a[1]);
                    MonoSingleton<CameraController>.Instance.rotationX = F(a[2]);
                    break;
                case "wait": Wait(F(a[1])); break;
                case "set": Set(a[1], a[2]); break;
                case "status": Status(); break;
                default: throw new FormatException("unknown command " + a[0]);
            }
        }

        // A new scene is how the game resets between levels; its managers come with it.
        void Scene(string name)
        {
            // The plug-in sees every control let go before the old level goes.
            InputControls.ReleaseAll();
            Time.timeScale = 1f;
            EngineLoop.Frame();
            PutBack();
            SceneManager.LoadScene(name);
            Player = null;
            Enemies.Clear(); Items.Clear(); Zones.Clear(); Breakables.Clear(); Panes.Clear(); Projectiles.Clear();
            Receivers.Clear(); HeatWaves.Clear(); drawnSize.Clear();
            seenHealth.Clear();
            seenHp = -1;
            seenErrors = EngineLoop.Errors.Count;
            var game = new GameObject("GameManagers");
            foreach (Type t in new[] { typeof(InputManager), typeof(GameStateManager), typeof(OptionsManager), typeof(PrefsManager),
                typeof(TimeController), typeof(StyleHUD), typeof(EnemyTracker), typeof(HudController), typeof(GunControl) })
                game.AddComponent(t);
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<CameraController>();
            var arm = new GameObject("Arm").AddComponent<FistControl>();
            var punch = new GameObject("Punch");
            punch.transform.SetParent(arm.transform, false);
            // The fist's heavy-hit sound, spawned where a heavy punch lands.
            punch.AddComponent<Punch>().heavyHit = new GameObject("HeavyHit");
        }

        static void PutBack()
        {
            foreach (var kv in changed) kv.Key.BoxedValue = kv.Value;
            changed.Clear();
        }

        // Static level geometry sits on the game's environment layer 8.
        static GameObject Solid(string name, Vector3 at, Vector3 size, int layer = 8)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // A box of the level holding the game's component, listed in order; items and zones use the item layer 22.
        static T Put<T>(List<T> list, string name, string[] a, Vector3 size, int layer = 8) where T : Component
        {
            var c = Solid(name + "#" + list.Count, V(a, 1), size, layer).AddComponent<T>();
            list.Add(c);
            return c;
        }

        // enemy TYPE x y z HEALTH [boss] [heavy] [flying]
        void Enemy(string[] a)
        {
            var type = (EnemyType)Enum.Parse(typeof(EnemyType), a[1], true);
            bool heavy = a.Contains("heavy"), flying = a.Contains("flying");
            var go = new GameObject(type + "#" + Enemies.Count) { layer = 10 };
            var col = go.AddComponent<CapsuleCollider>();
            if (heavy) { col.radius = 1f; col.height = 4f; }
            // The game's walkers stand on their transform (the plug-in measures their ground from it); a drone's is its middle.
            if (type != EnemyType.Drone) col.center = Vector3.up * (col.height / 2f);
            go.transform.position = V(a, 2) - col.center;
            go.AddComponent<Rigidbody>().useGravity = !flying;
            var eid = go.AddComponent<EnemyIdentifier>();
            eid.enemyType = type;
            eid.health = F(a[5]);
            eid.isBoss = a.Contains("boss");
            eid.bigEnemy = heavy;
            eid.flying = flying;
            if (eid.isBoss) go.AddComponent<BossHealthBar>();
            // The game's drawn body and jointed skeleton: limbs hang by joints from a pelvis, all kinematic
            // while the animator poses them, inside the capsule and scaled with it.
            go.AddComponent<Animator>();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            float s = col.height / 2f;
            Rigidbody pelvis = Bone("Pelvis", go.transform, col.center, 0.2f * s);
            foreach (var (limb, x, y) in new[] { ("ArmL", -0.3f, 0.4f), ("ArmR", 0.3f, 0.4f), ("LegL", -0.2f, -0.5f), ("LegR", 0.2f, -0.5f) })
                Bone(limb, pelvis.transform, new Vector3(x, y, 0f) * s, 0.15f * s).gameObject.AddComponent<Joint>().connectedBody = pelvis;
            go.AddComponent<EnemyIdentifierIdentifier>();
            go.AddComponent<SwingCheck2>();
            // A drone has no Enemy body in the game; husks walk as zombies, the rest as machines.
            if (type == EnemyType.Drone) go.AddComponent<Drone>();
            else
            {
                go.AddComponent<Enemy>();
                if (type == EnemyType.Spider) go.AddComponent<Spider>();
                else if (type == EnemyType.Filth || type == EnemyType.Stray) go.AddComponent<Zombie>();
                else go.AddComponent<Machine>();
            }
            Enemies.Add(eid);
            seenHealth[eid] = eid.health;
        }

        static Rigidbody Bone(string name, Transform parent, Vector3 at, float radius)
        {
            var go = new GameObject(name) { layer = 11 };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.AddComponent<SphereCollider>().radius = radius;
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            return rb;
        }

        // The game's default bindings, which the plug-in copies; a raw path like <Keyboard>/space passes as is.
        static string Control(string c)
        {
            switch (c)
            {
                case "fist": return "<Mouse>/leftButton";
                case "parry": return "<Mouse>/rightButton";
                case "grab": return "<Keyboard>/f";
                case "toggle": return "<Keyboard>/" + FisterConfig.ToggleKey.Value.ToString().ToLowerInvariant();
                case "w": case "a": case "s": case "d": return "<Keyboard>/" + c;
                default: return c.StartsWith("<") ? c : throw new FormatException("unknown control " + c);
            }
        }

        void Wait(float seconds)
        {
            for (int i = 0, n = Mathf.RoundToInt(seconds * 60f); i < n; i++)
            {
                EngineLoop.Frame();
                Watch();
            }
        }

        // After each frame: health that changed and errors the engine caught.
        void Watch()
        {
            if (Player != null && Player.hp != seenHp)
            {
                if (seenHp >= 0) Print("hp: " + seenHp + " -> " + Player.hp + (Player.dead ? " (dead)" : ""));
                seenHp = Player.hp;
            }
            foreach (EnemyIdentifier e in Enemies)
            {
                float h = e != null ? FisterWorld.Health(e) : 0f;
                if (e == null || h == seenHealth[e]) continue;
                Print($"health: {N(e)} {seenHealth[e]:F2} -> {h:F2}" + (e.dead ? " (dead)" : ""));
                seenHealth[e] = h;
            }
            for (seenErrors = Math.Min(seenErrors, EngineLoop.Errors.Count); seenErrors < EngineLoop.Errors.Count; seenErrors++)
            {
                Exception x = EngineLoop.Errors[seenErrors];
                Print("error: " + x.GetType().Name + ": " + x.Message + " at " + x.TargetSite?.DeclaringType?.Name + "." + x.TargetSite?.Name);
            }
        }

        // A setting by its key, among the entries the plug-in bound.
        void Set(string key, string value)
        {
            ConfigEntryBase entry = typeof(FisterPlugin).Assembly.GetTypes()
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
                .Select(f => (ConfigEntryBase)f.GetValue(null))
                .FirstOrDefault(e => e != null && string.Equals(e.Definition.Key, key, StringComparison.OrdinalIgnoreCase))
                ?? throw new FormatException("no setting " + key);
            if (!changed.ContainsKey(entry)) changed[entry] = entry.BoxedValue;
            entry.BoxedValue = entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, value, true)
                : Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
            Print("setting: " + entry.Definition + " = " + entry.BoxedValue);
        }

        void Status()
        {
            if (Player == null) { Print("status: no player"); return; }
            Print($"status: t {Time.time:F2} player pos {Player.transform.position} vel {Player.rb.velocity} hp {Player.hp}"
                + $" mode {(FisterMode.Active ? "on" : "off")} charge {FisterController.Instance.player.sim.Charge():F2}");
            // The style meter as the game shows it, what the camera drew over the scene, and the heavy-hit sounds spawned.
            var hud = MonoSingleton<StyleHUD>.Instance;
            Print($"status: style {hud.points} last {hud.awarded.LastOrDefault() ?? "none"}"
                + $" tint draws {MonoSingleton<CameraController>.Instance.cam.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Sum(b => b.draws.Count)}"
                + $" heavy hits {Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "HeavyHit(Clone)")}");
            foreach (EnemyIdentifier e in Enemies)
                Print(e == null ? "status: (destroyed)"
                    : $"status: {N(e)} {e.enemyType} pos {FisterWorld.CentreUnity(e)} health {FisterWorld.Health(e):F2} {State(e)} {Body(e)}");
            foreach (var i in Items) Print($"status: {i.name} pos {i.transform.position} {(i.pickedUp ? "held" : "free")}");
            foreach (var z in Zones) Print($"status: {z.name} holds {(z.placedItem != null ? z.placedItem.name : "nothing")}");
            foreach (var b in Breakables) Print($"status: {b.name} {(b.broken ? "broken" : "whole")}");
            foreach (var g in Panes) Print($"status: {g.name} {(g.broken ? "broken" : "whole")}");
            foreach (var r in Receivers) Print($"status: {r.name} parried {r.parries}");
            foreach (var h in HeatWaves)
                Print($"status: {h.name} max size {h.maxParticleSize:F2}, drawn with {(drawnSize.TryGetValue(h, out float d) ? d : h.maxParticleSize):F2}");
        }

        // Whether the animator poses the body, and how many of its jointed bones it holds (kinematic).
        static string Body(EnemyIdentifier e)
        {
            Joint[] bones = e.GetComponentsInChildren<Joint>();
            return $"animator {(e.GetComponent<Animator>().enabled ? "on" : "off")} bones {bones.Count(j => j.GetComponent<Rigidbody>().isKinematic)}/{bones.Length} held";
        }

        static string State(EnemyIdentifier e)
        {
            if (e.dead) return "dead";
            if (FisterWorld.Victims.TryGetValue(e, out var v)) return v.grabbed ? "grabbed" : v.limp > 0f ? "limp" : "launched";
            return e.GetComponent<Enemy>() is Enemy body && body.knockedBack ? "knocked back" : "alive";
        }
    }
}
