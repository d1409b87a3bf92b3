/*
 * An attack's gate: TryConsume returns the caller's full flag on the first call only, and false
 * after that. RupturePending marks a rupture to apply later.
 */
namespace VikingMushrooms.Systems;
internal sealed class EitrCastGate
{
    internal bool Used;
    internal bool RupturePending;
    internal bool TryConsume(bool full) { if (Used) return false; Used = true; return full; }
}
