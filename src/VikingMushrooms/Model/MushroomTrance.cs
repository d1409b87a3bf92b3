/*
 * Enums naming the trances and the delirium benefits, drawbacks and hallucinations that the
 * patches check, each with None as its zero value. ReleasedTrances.Contains accepts every trance
 * except None.
 */
namespace VikingMushrooms.Model
{
    public enum DeliriumBenefit
    {
        None,
        Frenzy,
        IronLungs,
        ArcaneBloom,
        ThickBlood,
        Predator
    }

    public enum DeliriumDrawback
    {
        None,
        LeadFeet,
        OpenWounds,
        DryVeins,
        ArcaneDrought,
        Tremor
    }

    public enum DeliriumHallucination
    {
        None,
        Kaleidoscope,
        FalseHunt,
        GiantSmallWorld,
        EchoWorld,
        BurningSky,
        DrownedDream
    }

    public enum TranceType
    {
        None,
        Berserksgangr,
        VisionOfHel,
        EitrOverload,
        JotunnBlood,
        AshBody,
        Delirium
    }

    internal static class ReleasedTrances
    {
        internal static bool Contains(TranceType trance)
        {
            // Each trance is listed explicitly, so a new TranceType counts as released only once
            // it is added here.
            return trance == TranceType.Berserksgangr || trance == TranceType.VisionOfHel || trance == TranceType.EitrOverload || trance == TranceType.JotunnBlood
                || trance == TranceType.AshBody || trance == TranceType.Delirium;
        }
    }
}
