using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeltaLin.Core;
using BeltaLin.Example;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using SimEvent = BeltaLin.Core.Event;
using EventType = BeltaLin.Core.EventType;

namespace BeltaLin.Tests
{
    // One test a job, each through the start: the plug-in loaded, a level laid out, input played and the
    // result read from the game's or the plug-in's state. This file: the helpers and the jobs around the
    // moves; MoveTests.cs: the moves.
    public partial class JobTests
    {
        // A floor 400 across, its top at y = 0.
        const string Floor = "scene Level\nbox 0 -0.5 0 400 1 400\n";
        static readonly List<SimEvent> Events = new List<SimEvent>();

        static JobTests() { FisterCombat.ObserveEvents(Events.Add); }

        static Sim Sim => FisterController.Instance.player.sim;

        static Level Play(string scenario)
        {
            Level level = Level.Start(TextWriter.Null);
            // A tap at the end of the test before must not give this one's first press railing intent.
            level.Run("wait 0.4");
            Events.Clear();
            level.Run(scenario);
            return level;
        }

        static Vector3 Feet(Level l) => l.Player.transform.position - Vector3.up * 1.5f;
        static GameObject Named(string name) => Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == name);

        static SimEvent Ev(EventType type) => Events.FirstOrDefault(e => e.type == type);
        static bool Has(Level l, string start) => l.Lines.Any(s => s.StartsWith(start));

        [Fact]
        public void LoadingThePluginAndItsSettings()
        {
            Level l = Play(Floor + "player 0 1.5 0\nwait 0.1");
            Assert.True(FisterMode.Active);
            Assert.Contains(FisterPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(NewMovement), "FixedUpdate")).Owners);
            Assert.True(File.Exists(FisterPlugin.Instance.Config.ConfigFilePath));
            Assert.Equal(1f, FisterConfig.Volume.Value);
            // A file from an older version: a value still at an old default moves to the new one, a value
            // out of range is held to it, and a section the mod dropped leaves the file.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[General]\nConfigVersion = 0\n[Combat]\nDamageScale = 0.1\n[Audio]\nVolume = 5\n[Parry brake]\nBrakeTime = 0.2\n");
            try
            {
                FisterConfig.Bind(new ConfigFile(path, true));
                Assert.Equal(0.15f, FisterConfig.DamageScale.Value);
                Assert.Equal(2f, FisterConfig.Volume.Value);
                Assert.Equal(110, FisterConfig.ConfigVersion.Value);
                Assert.DoesNotContain("Parry brake", File.ReadAllText(path));
            }
            finally
            {
                FisterConfig.Bind(FisterPlugin.Instance.Config);
                File.Delete(path);
            }
        }

        [Fact]
        public void SwitchingBetweenMovesetAndV1()
        {
            Level l = Play(Floor + "player 0 1.5 0\nwait 0.1");
            FistControl fist = MonoSingleton<FistControl>.Instance;
            Assert.True(FisterMode.Active);
            Assert.False(fist.activated);
            l.Run("tap toggle\nwait 0.1");
            bool offByKey = FisterMode.Active, armBack = fist.activated;
            l.Run("tap toggle\nwait 0.1");
            Assert.False(offByKey);
            Assert.True(armBack);
            Assert.True(FisterMode.Active);
            // The level's end sequence and the title screen are V1's; the next level is John's again.
            l.Run("levelend\nwait 0.1");
            Assert.False(FisterMode.Active);
            l.Run("scene Main Menu\nplayer 0 1.5 0\nwait 0.1");
            Assert.False(FisterMode.Active);
            l.Run(Floor + "player 0 1.5 0\nwait 0.1");
            Assert.True(FisterMode.Active);
        }

        [Fact]
        public void GettingHurtAndRagdolled()
        {
            // An unparried swing hurts John and knocks him limp away from the enemy; he gets up again.
            Level l = Play(Floor + "player 0 1.5 0\nenemy Filth 2 1 0 5\nwait 0.3\nswing 0\nwait 0.3");
            Assert.Equal(80, l.Player.hp);
            Assert.NotNull(Ev(EventType.Ragdoll));
            Assert.True(Sim.IsLimp());
            Assert.True(l.Player.transform.position.x < -3f);
            l.Run("wait 2.5");
            Assert.False(Sim.IsLimp());
        }

        [Fact]
        public void Camera()
        {
            // The camera sits behind and above John at the distance its lens asks for, turns with the
            // view and follows him.
            Level l = Play(Floor + "player 0 1.5 0\nwait 0.1");
            Camera cam = MonoSingleton<CameraController>.Instance.cam;
            Vector3 At() => cam.worldToCameraMatrix.inverse.MultiplyPoint(Vector3.zero) - Feet(l);
            // The pivot it circles is 4.19 above his feet.
            float back = FisterCamera.DistanceFor(cam.fieldOfView) * Units.S, up = 4.19f;
            Assert.True((At() - new Vector3(0f, up, -back)).magnitude < 0.05f);
            l.Run("look 90 0\nwait 0.1");
            Assert.True((At() - new Vector3(-back, up, 0f)).magnitude < 0.05f);
            l.Run("press w\nwait 0.5\nrelease w");
            Assert.True(Feet(l).x > 4f);
            Assert.True((At() - new Vector3(-back, up, 0f)).magnitude < 0.05f);
        }

        [Fact]
        public void JohnsBody()
        {
            // Nine parts at John's feet; a charge draws the punching arm back; a held item sits at the hand.
            Level l = Play(Floor + "player 5 1.5 5\nitem 5 0.25 7.5\nwait 0.2\nlook 30 0\nwait 0.1");
            Transform body = Named("BeltaLinBody").transform;
            Assert.Equal(9, body.childCount);
            Assert.True((body.position - Feet(l)).magnitude < 0.01f);
            Quaternion arm = body.GetChild(2).localRotation;
            l.Run("press fist\nwait 1.1");
            Assert.True(Quaternion.Angle(arm, body.GetChild(2).localRotation) > 60f);
            l.Run("release fist\nwait 0.5\nlook 0 -30\ntap grab\nwait 0.2");
            FisterController c = FisterController.Instance;
            Vector3 hand = c.body.PartPointWorld(c.lastPose, 2, new Vector3(0f, -1.05f, 0f));
            Assert.True((l.Items[0].transform.position - hand).magnitude < 0.01f);
            // With the mode off he is not drawn.
            l.Run("tap toggle\nwait 0.1");
            bool shownOff = body.gameObject.activeSelf;
            l.Run("tap toggle\nwait 0.1");
            Assert.False(shownOff);
            Assert.True(body.gameObject.activeSelf);
        }

        [Fact]
        public void EffectsAndCooldownArcs()
        {
            // A punch that lands bursts at the enemy.
            Level l = Play(Floor + "player 0 1.5 0\nenemy Filth 0 1 2.5 10\nwait 0.1\npress fist\nwait 1.1");
            Vector3 hit = FisterWorld.CentreUnity(l.Enemies[0]);
            int Near() => Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "fx" && g.activeInHierarchy && (g.transform.position - hit).magnitude < 1f);
            int before = Near();
            l.Run("release fist\nwait 0.05");
            Assert.True(Near() >= before + 10);
            // A critical icon whose expired piece a later effect took over shows anew.
            bool IconShown() => Resources.FindObjectsOfTypeAll<GameObject>().Any(g => g.name == "fx" && g.activeInHierarchy && g.GetComponent<MeshRenderer>().sharedMaterial.mainTexture == Assets.Tex("criticalfist"));
            Fx.Instance.CriticalIcon();
            l.Run("wait 1");
            Fx.Instance.Ring(hit, Vector3.up, Color.white, 0.3f, 1f, 5f, 1f);
            l.Run("wait 0.1");
            Fx.Instance.CriticalIcon();
            Assert.True(IconShown());
            // A grab that catches nobody starts its cooldown, drawn as the right arc while it runs; it flashes and is gone.
            l = Play(Floor + "player 0 1.5 0\nwait 0.1");
            Assert.Empty(GUI.drawn);
            l.Run("tap grab\nwait 0.5");
            Assert.Equal(28, GUI.drawn.Count);
            Assert.All(GUI.drawn, d => Assert.True(d.rect.x + d.rect.width / 2f > Screen.width / 2f));
            Assert.Contains(GUI.drawn, d => d.color.r > 0.9f && d.color.b < 0.3f && d.color.a > 0.8f);
            l.Run("wait 2.5");
            Assert.Empty(GUI.drawn);
        }

        [Fact]
        public void Sounds()
        {
            // A punch plays its clip at the set volume; the railing charge (a tap, then a press held) loops
            // its hum until let go.
            Level l = Play(Floor + "player 0 1.5 0\nwait 0.1");
            int n = AudioSource.played.Count;
            l.Run("tap fist\nwait 0.5");
            Assert.Equal(0.5f, AudioSource.played.Skip(n).Single(p => p.clip.name == "fister_punch").volume, 3);
            n = AudioSource.played.Count;
            l.Run("set Volume 1.5\ntap fist\nwait 0.1\npress fist\nwait 0.5");
            Assert.Equal(0.75f, AudioSource.played.Skip(n).First(p => p.clip.name == "fister_punch").volume, 3);
            AudioSource hum = AudioSource.played.Skip(n).Single(p => p.clip.name == "fister_overcharge-dash-loop").source;
            Assert.True(hum.isPlaying && hum.loop);
            l.Run("release fist\nwait 0.1");
            Assert.False(hum.isPlaying);
        }
    }
}
