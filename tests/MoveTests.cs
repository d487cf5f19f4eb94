using System.Linq;
using BeltaLin.Core;
using BeltaLin.Example;
using UnityEngine;
using Xunit;
using EventType = BeltaLin.Core.EventType;
using SimEvent = BeltaLin.Core.Event;

namespace BeltaLin.Tests
{
    // The moves, each from the input that makes it (see Sim.Release for what a release becomes).
    public partial class JobTests
    {
        [Fact]
        public void Moving()
        {
            // W runs at 13 sim units a second along the view's heading, and letting go stops him.
            Level l = Play(Floor + "player 0 1.5 0\nwait 0.1\npress w\nwait 0.5");
            Assert.Equal(13f * Units.S, l.Player.rb.velocity.z, 1);
            Assert.True(l.Player.transform.position.z > 4f);
            l.Run("look 90 0\nwait 0.5");
            Assert.Equal(13f * Units.S, l.Player.rb.velocity.x, 1);
            l.Run("release w\nwait 0.3");
            Assert.Equal(0f, new Vector2(l.Player.rb.velocity.x, l.Player.rb.velocity.z).magnitude, 2);
            // A step ahead is climbed at the same speed.
            l = Play(Floor + "box 0 0.25 6 4 0.5 4\nplayer 0 1.5 0\nwait 0.2\npress w\nwait 0.5");
            Assert.Equal(2f, l.Player.transform.position.y, 1);
            Assert.True(l.Player.transform.position.z > 6.2f);
        }

        [Fact]
        public void PunchingEnemies()
        {
            // Taps jab and stagger a Filth held by a wall; the fourth in a row knocks it away.
            Level l = Play(Floor + "box 0 2 3.5 6 4 1\nplayer 0 1.5 0\nenemy Filth 0 1 2.5 10\nwait 0.3\ntap fist\nwait 0.15\ntap fist\nwait 0.15\ntap fist\nwait 0.15");
            Assert.Equal(3, Events.Count(e => e.type == EventType.PunchThrown && e.kind == SimEvent.PUNCH_TAP));
            Assert.Equal(3, l.Lines.Count(s => s.StartsWith("contact: Filth#0")));
            Assert.True(l.Enemies[0].GetComponent<Enemy>().knockedBack);
            Assert.False(Has(l, "launch:"));
            l.Run("tap fist\nwait 0.15");
            Assert.True(Has(l, "launch: Filth#0"));

            // A charged punch launches everything in its cone, nearest first, each later one a fifth slower.
            l = Play(Floor + "player 0 1.5 0\nenemy Drone 0.8 1.5 2.5 10 flying\nenemy Drone -0.8 1.5 3.8 10 flying\nwait 0.1\npress fist\nwait 1.1\nrelease fist\nwait 0.1");
            Assert.Contains("launch: Drone#0 vel (0, 36, 0)", l.Lines);
            Assert.Contains("launch: Drone#1 vel (0, 28.8, 0)", l.Lines);

            // A full punch finishes an enemy down to a fifth of its health.
            l = Play(Floor + "player 0 1.5 0\nenemy Filth 0 1 2.5 10\nset PunchDamage 0.5\nwait 0.1");
            l.Enemies[0].DeliverDamage(l.Enemies[0].gameObject, Vector3.zero, Vector3.zero, 8f, false);
            l.Run("press fist\nwait 1.1\nrelease fist\nwait 0.1");
            Assert.True(l.Enemies[0].dead);
        }

        [Fact]
        public void PunchingWallsAndBreakables()
        {
            // A punch into a bare wall pushes John back.
            Level l = Play(Floor + "box 0 2 3 6 4 1\nplayer 0 1.5 0\nwait 0.1\npress fist\nwait 1.1\nrelease fist\nwait 0.15");
            Assert.True(l.Player.transform.position.z < -0.3f);
            // A jab breaks a weak prop, a heavier punch a sturdy one or a pane; a jab on a sturdy one only recoils.
            l = Play(Floor + @"player 0 1.5 0
breakable 0 1.5 2.5 weak
breakable 3 1.5 0
breakable 0 1.5 -3
glass -3 1 0
wait 0.1
tap fist
wait 0.5
look 90 0
press fist
wait 0.7
release fist
wait 0.2
look -90 0
press fist
wait 0.7
release fist
wait 0.2
look 180 0
tap fist
wait 0.2");
            Assert.True(l.Breakables[0].broken);
            Assert.True(l.Breakables[1].broken);
            Assert.True(l.Panes[0].broken);
            Assert.False(l.Breakables[2].broken);
            Assert.True(l.Player.transform.position.z > 0.01f);
        }

        [Fact]
        public void CriticalFistAndDash()
        {
            // Held 7 s, the release is the critical fist: a dash down the lane into the enemy far ahead.
            Level l = Play(Floor + "player 0 1.5 0\nenemy Filth 0 1 12 30\nwait 0.1\npress fist\nwait 7.1\nrelease fist\nwait 0.4");
            SimEvent punch = Ev(EventType.PunchThrown);
            Assert.Equal(SimEvent.PUNCH_CRITICAL_DASH, punch.kind);
            Assert.True(punch.critical);
            Assert.Contains("contact: Filth#0 damage 10.50 strength 1.00 critical", l.Lines);
            Assert.True(l.Player.transform.position.z > 10f);
        }

        [Fact]
        public void GroundPunchHop()
        {
            // A full punch into the floor hops John up and pops up the enemy standing by.
            Level l = Play(Floor + "player 0 1.5 0\nenemy Filth 0 1 -1.5 20\nwait 0.1\nlook 0 -70\npress fist\nwait 1.1\nrelease fist\nwait 0.2");
            Assert.NotNull(Ev(EventType.GroundPunchHop));
            Assert.True(l.Player.transform.position.y > 3f);
            Assert.True(Has(l, "launch: Filth#0"));
        }

        [Fact]
        public void RocketPunchAndDiveBomb()
        {
            // Charged and released looking up: the uppercut lifts the enemy ahead and John rockets after it.
            Level l = Play(Floor + "player 0 1.5 0\nenemy Filth 0 1 2 20\nwait 0.1\nlook 0 45\npress fist\nwait 0.6\nrelease fist\nwait 0.5");
            Assert.Equal(SimEvent.PUNCH_ROCKET, Ev(EventType.PunchThrown).kind);
            Assert.NotNull(Ev(EventType.RocketPunchLaunch));
            Assert.True(Has(l, "launch: Filth#0"));
            Assert.True(l.Player.transform.position.y > 5f);
            // In the air, released looking straight down: the dive lands and its shockwave throws the enemy near.
            l = Play(Floor + "player 0 20 0\nenemy Filth 0 1 4 20\nwait 0.1\nlook 0 -90\npress fist\nwait 0.6\nrelease fist\nwait 0.5");
            Assert.NotNull(Ev(EventType.DiveStart));
            Assert.NotNull(Ev(EventType.DiveImpact));
            Assert.True(Has(l, "launch: Filth#0"));
        }

        [Fact]
        public void RailingDashAndOverchargeSelfDestruct()
        {
            // A tap, a press at once held 10 s: the full-speed railing kills what stands in the lane; a
            // press during the dash is the mega boost, faster still.
            Level l = Play(Floor + @"player 0 1.5 0
enemy Spider 0 1 40 5
enemy Spider 0 1 90 5
wait 0.2
tap fist
wait 0.1
press fist
wait 10.2
release fist
wait 0.2");
            Assert.Equal(198f, Ev(EventType.RailingStart).value, 1);
            float plain = l.Player.rb.velocity.z;
            l.Run("press fist\nwait 0.1\nrelease fist");
            Assert.Equal(396f, Ev(EventType.RailingMegaBoost).value, 1);
            Assert.True(l.Player.rb.velocity.z > 1.4f * plain);
            l.Run("wait 1");
            Assert.True(l.Enemies[0].dead && l.Enemies[1].dead);
            Assert.True(l.Player.transform.position.z > 100f);
            Assert.False(l.Player.dead);

            // Held 10 s without the railing tap, the charge blows up: John dies, the enemy near him flies.
            l = Play(Floor + "player 0 1.5 0\nenemy Filth 3 1 3 5\nwait 0.2\npress fist\nwait 10.2");
            Assert.NotNull(Ev(EventType.OverchargeWarning));
            Assert.NotNull(Ev(EventType.OverchargeExplode));
            Assert.True(l.Player.dead);
            Assert.True(Has(l, "launch: Filth#0"));
        }

        [Fact]
        public void AirKick()
        {
            // Falling, a full charge aimed at a body below locks on; the released kick homes in and hits,
            // and a second kick before landing counts as a chain.
            Level l = Play(Floor + @"player 0 40 0
enemy Filth 0 1 1.5 5
enemy Filth 1.5 1 0 5
wait 0.1
look 0 -82
press fist
wait 1.4
release fist
wait 0.2
press fist
wait 0.3
release fist
wait 0.3");
            Assert.True(Events.First(e => e.type == EventType.AirKickStart).flag);
            Assert.True(Has(l, "contact: Filth#0") && Has(l, "contact: Filth#1"));
            Assert.Equal(2, FisterController.Instance.player.combat.AirKickChain);

            // A kick through a shot sends it back at its shooter.
            l = Play(Floor + "player 0 40 0\nenemy Spider 0 1 30 5\nwait 0.1\nlook 0 -13\npress fist\nwait 1.4\nshoot 0\nrelease fist\nwait 0.5");
            Assert.True(Has(l, "return: Shot#0 -> Spider#0 (shooter)"));
            Assert.Equal(ParryKind.Projectile, Ev(EventType.ParrySuccess).kind);
            Assert.Equal(2.5f, FisterWorld.Health(l.Enemies[0]), 2);

            // A kick into the floor is a whiff, which knocks John down when whiffs are punished.
            l = Play(Floor + "player 0 40 0\nset WhiffKnockdowns true\nwait 0.1\nlook 0 -60\npress fist\nwait 1.4\nrelease fist\nwait 0.3");
            Assert.NotNull(Ev(EventType.AirKickWhiff));
            Assert.Equal(95, l.Player.hp);
            Assert.True(Sim.IsLimp());
        }

        [Fact]
        public void GrabbingThrowingAndPiledriver()
        {
            Level l = Play(Floor + "player 0 1.5 0\nenemy Filth 0 1 3 5\nenemy Stray -3 1 0 5\nwait 0.3\npress grab\nwait 0.3");
            Assert.True(Sim.IsHoldingGrabbed());
            Assert.True(FisterWorld.Victims[l.Enemies[0]].grabbed);
            // Letting go throws along the view.
            l.Run("release grab\nwait 0.5");
            Assert.True(Has(l, "throw: Filth#0"));
            Assert.True(FisterWorld.CentreUnity(l.Enemies[0]).z > 10f);
            // A fist press while holding is the piledriver: up, down, and the held enemy dies.
            l.Run("wait 2\nlook -90 0\npress grab\nwait 0.3\ntap fist\nwait 1.5");
            Assert.True(Events.Last(e => e.type == EventType.GrabThrow).flag);
            Assert.NotNull(Ev(EventType.PiledriverImpact));
            Assert.True(l.Enemies[1].dead);
        }

        [Fact]
        public void Parrying()
        {
            // A shot parried goes back to its shooter, and the parry jumps John up.
            Level l = Play(Floor + "player 0 1.5 0\nenemy Spider 0 1 10 5\nwait 0.3\nshoot 0\nwait 0.1\ntap parry\nwait 0.3");
            Assert.True(Has(l, "return: Shot#0 -> Spider#0 (shooter)"));
            Assert.Equal(2.5f, FisterWorld.Health(l.Enemies[0]), 2);
            Assert.NotNull(Ev(EventType.Flip));
            Assert.True(l.Player.transform.position.y > 4f);

            // A swing parried is countered, and John is not hurt, neither by it nor right after.
            l = Play(Floor + "player 0 1.5 0\nenemy Filth 2 1 0 5\nwait 0.3\ntap parry\nswing 0");
            l.Player.GetHurt(30, false);
            l.Run("wait 0.3");
            Assert.True(Has(l, "launch: Filth#0"));
            Assert.Equal(100, l.Player.hp);

            // Pressed just before landing from a fall, the parry rebounds off the floor.
            l = Play(Floor + "player 0 20 0\nwait 0.95\npress parry\nwait 0.3");
            Assert.Equal(ParryKind.Ground, Ev(EventType.ParrySuccess).kind);
            Assert.True(Sim.Velocity().z > 5f);
        }

        [Fact]
        public void LaunchedEnemies()
        {
            // A full punch launches the Filth: it bowls over the spider it passes (whose corpse flies on),
            // takes damage on the wall, then settles and is handed back to the game.
            Level l = Play(Floor + @"box 0 5 20 20 10 1
player 0 1.5 0
enemy Filth 0 1 3 20
enemy Spider 2.5 1 9 5
wait 0.1
press fist
wait 1.1
release fist
wait 1");
            Assert.True(Has(l, "launch: Filth#0"));
            Assert.True(Has(l, "bowl: Filth#0 hits Spider#1"));
            Assert.True(Has(l, "impact: Filth#0"));
            Assert.True(FisterWorld.Health(l.Enemies[0]) < 16f);
            Assert.True(l.Enemies[1].dead);
            Assert.True(FisterWorld.CentreUnity(l.Enemies[1]).z > 15f);
            l.Run("wait 5");
            Assert.False(FisterWorld.Victims.ContainsKey(l.Enemies[0]));
            Assert.False(l.Enemies[0].dead);
        }

        [Fact]
        public void Items()
        {
            // The grab key picks up the item in view, places it in a zone in reach, or else throws it.
            Level l = Play(Floor + "player 0 1.5 0\nitem 0 0.25 2.5\nzone 0 0.5 -3\nwait 0.3\nlook 0 -30\ntap grab\nwait 0.2");
            Assert.True(l.Items[0].pickedUp);
            Assert.Equal(l.Items[0], FisterItems.Held);
            l.Run("look 180 -20\ntap grab\nwait 0.2");
            Assert.Equal(l.Items[0], l.Zones[0].placedItem);
            Assert.Null(FisterItems.Held);
            l.Run("tap grab\nwait 0.2\nlook 0 10\ntap grab\nwait 0.5");
            Assert.Null(FisterItems.Held);
            Assert.True(l.Items[0].transform.position.z > 20f);
        }
    }
}
