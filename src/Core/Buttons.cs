/*
 * Tracks the fist, parry and grab keys and turns them into an Input snapshot. Update records fist
 * press and release edges and counts quick taps in tapPunchSeq. It arms railingIntent when a
 * second press closely follows a short tap. ToInput reads that state and turns fist plus parry
 * into a latched grab that suppresses charging and parrying until the fist is released.
 */
namespace BeltaLin.Core
{
    // Edge-detects the three keys and derives a core Input from them.
    public sealed class Buttons
    {
        public const float QUICK_TAP_MAX_HOLD = 0.15f;
        public const float RAILING_TAP_MAX_HOLD = 0.22f;        // <= the press window below
        public const float RAILING_SECOND_PRESS_WINDOW = 0.35f;

        public bool fistDown;
        public bool parryDown;
        public bool grabKeyDown;
        public bool comboGrabLatched;

        public double fistPressTime;
        /// <summary>
        /// -10 puts the first press far outside the window, so it never counts as a railing second
        /// press.
        /// </summary>
        public double lastTapReleaseTime = -10.0;

        public bool railingIntent;
        public int tapPunchSeq;

        public void Update(bool fist, bool parry, bool grab, double now)
        {
            if (fist != fistDown)
            {
                fistDown = fist;
                if (fist)
                {
                    fistPressTime = now;
                    // A press soon enough after a short tap's release is the second press of a
                    // railing double tap; for example, a release at 1.00 and a press at 1.30 gives
                    // 0.30, which is within 0.35.
                    railingIntent = now - lastTapReleaseTime <= RAILING_SECOND_PRESS_WINDOW;
                }
                else
                {
                    double held = now - fistPressTime;
                    // A release after 0.10 s, with no other key or combo grab, counts as a tap
                    // punch; the rising sequence number lets a consumer see each tap once.
                    if (held < QUICK_TAP_MAX_HOLD && !parryDown && !grabKeyDown && !comboGrabLatched)
                        tapPunchSeq++;
                    // Only a short release that was not itself a railing press opens the window;
                    // otherwise -10 closes it, so a third quick tap does not chain.
                    lastTapReleaseTime =
                        (held <= RAILING_TAP_MAX_HOLD && !railingIntent) ? now : -10.0;
                    railingIntent = false;
                    comboGrabLatched = false;
                }
            }
            parryDown = parry;
            grabKeyDown = grab;
        }

        public Input ToInput(float yaw, float pitch, float moveX, float moveY, bool allowInput)
        {
            Input input = new Input
            {
                yaw = yaw,
                pitch = pitch,
                tapPunchSeq = tapPunchSeq,
            };
            // With input disallowed, movement and action flags keep their defaults, but aim and
            // the tap sequence still pass through and the combo latch is left unchanged.
            if (!allowInput) return input;

            input.moveX = moveX;
            input.moveY = moveY;

            // The latch holds until Update sees the fist released, even if parry is let go first.
            if (fistDown && parryDown) comboGrabLatched = true;
            input.grabbing = grabKeyDown || comboGrabLatched;
            input.charging = fistDown && !comboGrabLatched;
            input.parrying = parryDown && !comboGrabLatched;
            input.railingChargeIntent = railingIntent && input.charging;
            return input;
        }
    }
}
