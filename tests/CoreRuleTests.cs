using BeltaLin.Core;
using Xunit;
using Vector3 = UnityEngine.Vector3;

namespace BeltaLin.Tests
{
    // The key reader (Buttons), the math the moveset decides with (FMath) and the sim/Unity conversions (Units).
    public class CoreRuleTests
    {
        static void Tap(Buttons b, double at, double hold, bool parry = false, bool grab = false)
        {
            b.Update(true, parry, grab, at);
            b.Update(false, parry, grab, at + hold);
        }

        [Fact]
        public void TapUnderQuickHoldBumpsTheSequenceOnlyWithParryAndGrabUp()
        {
            var b = new Buttons();
            Tap(b, 0, 0.14);
            Assert.Equal(1, b.tapPunchSeq);
            Tap(b, 1, 0.16);
            Tap(b, 2, 0.05, parry: true);
            Tap(b, 3, 0.05, grab: true);
            Assert.Equal(1, b.tapPunchSeq);
            // Grab let go with the fist: the release is judged against the previous call's grab.
            b.Update(true, false, true, 4);
            b.Update(false, false, false, 4.05);
            Assert.Equal(1, b.tapPunchSeq);
            Tap(b, 5, 0.05);
            Assert.Equal(2, b.tapPunchSeq);
        }

        [Fact]
        public void PressSoonAfterAShortTapHasRailingIntentOnce()
        {
            var b = new Buttons();
            Tap(b, 10, 0.2);                        // too long to jab, short enough to open the window
            b.Update(true, false, false, 10.5);     // 0.3 s after the release
            Input input = b.ToInput(0f, 0f, 0f, 0f, true);
            Assert.True(input.charging && input.railingChargeIntent);
            // The railing press's own short release does not open a new window.
            b.Update(false, false, false, 10.6);
            b.Update(true, false, false, 10.7);
            Assert.False(b.railingIntent);
            b.Update(false, false, false, 10.75);
            Tap(b, 20, 0.2);
            b.Update(true, false, false, 20.6);     // 0.4 s: too late
            Assert.False(b.railingIntent);
            b.Update(false, false, false, 21);
            Tap(b, 30, 0.3);                        // held too long to be a railing tap
            b.Update(true, false, false, 30.4);
            Assert.False(b.ToInput(0f, 0f, 0f, 0f, true).railingChargeIntent);
        }

        [Fact]
        public void FistWithParryLatchesAGrabUntilTheFistIsReleasedAndNoInputReleasesAll()
        {
            var b = new Buttons();
            b.Update(true, true, false, 0);
            Input input = b.ToInput(0f, 0f, 0f, 0f, true);
            Assert.True(input.grabbing);
            Assert.False(input.charging || input.parrying);
            b.Update(true, false, false, 0.05);
            input = b.ToInput(0f, 0f, 0f, 0f, true);
            Assert.True(input.grabbing && !input.charging);
            // A quick release of a latched press is no jab, and it clears the latch.
            b.Update(false, false, false, 0.1);
            Assert.Equal(0, b.tapPunchSeq);
            Assert.False(b.ToInput(0f, 0f, 0f, 0f, true).grabbing);

            b.Update(true, true, true, 1);
            input = b.ToInput(1.5f, -0.2f, 1f, 1f, false);
            Assert.False(input.charging || input.parrying || input.grabbing || b.comboGrabLatched);
            Assert.Equal(0f, input.moveX);
            Assert.Equal(1.5f, input.yaw);
            Assert.Equal(-0.2f, input.pitch);
        }

        [Fact]
        public void FMathDecidesAnglesAndDirectionsAsTheSimExpects()
        {
            Assert.Equal(-FMath.PI / 2f, FMath.WrapAngle(1.5f * FMath.PI), 4);
            Assert.Equal(FMath.PI / 2f, FMath.WrapAngle(-1.5f * FMath.PI), 4);
            Assert.Equal(0.5f, FMath.WrapAngle(0.5f + 4f * FMath.PI), 4);
            Assert.Equal(0f, FMath.Smoothstep01(-1f));
            Assert.Equal(1f, FMath.Smoothstep01(2f));
            Assert.Equal(0.15625f, FMath.Smoothstep01(0.25f), 5);
            // Squares of these overflow a float.
            Assert.Equal(5e20f, FMath.Hypot(3e20f, 4e20f), 1e15f);
            Vec3 aim = FMath.AimDirection(FMath.PI / 2f, 0.5f);
            Assert.Equal(1f, aim.Length(), 5);
            Assert.True(aim.x > 0.8f && aim.z > 0.4f);
            // Right is a clockwise quarter turn from forward seen from above (z up).
            Vec3 f = FMath.YawForward(0.3f), r = FMath.YawRight(0.3f);
            Assert.Equal(0f, f.Dot(r), 5);
            Assert.Equal(-1f, f.x * r.y - f.y * r.x, 5);
        }

        [Fact]
        public void UnitsSwapAxesScaleAndPlaceTheBodyCentreAboveTheFeet()
        {
            Vector3 u = Units.PosToUnity(new Vec3(1f, 2f, 0f));
            Assert.Equal(1.1798f, u.x, 3);
            Assert.Equal(0f, u.y, 5);
            Assert.Equal(2.3597f, u.z, 3);
            Vec3 back = Units.PosToSim(u);
            Assert.Equal(2f, back.y, 4);
            var feet = new Vector3(3f, 10f, -2f);
            Vec3 centre = Units.BodyCentreFromFeet(feet);
            Assert.Equal(10f / Units.S + Units.BodyCentre, centre.z, 4);
            Assert.Equal(-2f / Units.S, centre.y, 4);
            Vector3 again = Units.FeetFromBodyCentre(centre);
            Assert.True((again - feet).magnitude < 1e-4f);
            // Sim yaw and the camera's yaw turn the same way: 90 degrees faces Unity +x.
            Vector3 dir = Units.DirToUnity(FMath.YawForward(Units.SimYaw(90f)));
            Assert.True((dir - UnityEngine.Quaternion.Euler(0f, 90f, 0f) * Vector3.forward).magnitude < 1e-4f);
            Assert.Equal(90f, Units.UnityYaw(Units.SimYaw(90f)), 3);
        }
    }
}
