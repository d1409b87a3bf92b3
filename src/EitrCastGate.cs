/*
 * The first TryConsume returns full and marks the gate Used; later calls return false.
 */
namespace VikingMushrooms.Systems
{
    internal sealed class EitrCastGate { internal bool Used, RupturePending, Emitted;
        internal bool TryConsume(bool full) { if (Used) return false; Used = true; return full; } }
}
