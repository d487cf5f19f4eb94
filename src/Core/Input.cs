/*
 * Holds one tick of player intent: movement axes, aim, action flags and the running tap-punch
 * count. Copy returns an independent duplicate of every field.
 */
namespace BeltaLin.Core
{
    public sealed class Input
    {
        public float moveX;
        public float moveY;
        public float yaw;           // radians
        public float pitch;         // radians
        public bool charging;
        public bool railingChargeIntent;
        public bool parrying;
        public bool grabbing;
        public int tapPunchSeq;

        public Input Copy()
        {
            return new Input
            {
                moveX = moveX, moveY = moveY, yaw = yaw, pitch = pitch,
                charging = charging, railingChargeIntent = railingChargeIntent,
                parrying = parrying, grabbing = grabbing, tapPunchSeq = tapPunchSeq
            };
        }
    }
}
