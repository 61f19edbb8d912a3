/*
 * Mutable state of one move job: phase, timings, reason, holder and idle data.
 */
namespace CyriBex.Travel;

public struct MoveJob
{
    public MovePhase Phase;
    public float Started;
    public float Since;
    public Stay Why;
    public long Holder;
    public ushort Held;
    public float Idle;
    public uint IdleData;
}
