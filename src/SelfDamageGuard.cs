namespace BeltaLin
{
    /// <summary>
    /// Set while the mod hurts John itself (FisterCombat.SelfDamage/SelfKill), so GetHurtPatch lets
    /// that damage straight through to the game instead of treating it as an incoming attack.
    /// </summary>
    internal static class SelfDamageGuard
    {
        internal static bool Active;
    }
}
