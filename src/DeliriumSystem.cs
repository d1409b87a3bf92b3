/*
 * Resets a trance roll to no benefit, no drawback and the kaleidoscope hallucination. The benefit
 * and drawback hooks always return zero.
 */
using VikingMushrooms.Model;

namespace VikingMushrooms.Systems;

/// <summary>Base Delirium is pure hallucination.</summary>
internal static class DeliriumSystem
{
    internal static void Roll(PlayerTranceState s)
    {
        s.DeliriumBenefit = DeliriumBenefit.None;
        s.DeliriumDrawback = DeliriumDrawback.None;
        s.DeliriumHallucination = DeliriumHallucination.Kaleidoscope;
    }

    internal static float Benefit(PlayerTranceState s, DeliriumBenefit b, float magnitude) => 0f;
    internal static float Drawback(PlayerTranceState s, DeliriumDrawback d, float magnitude) => 0f;
}
