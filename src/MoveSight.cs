/*
 * What is seen about a move: existence, refusal, runner, owner, answers, pose and data.
 */
namespace CyriBex.Travel;

public struct MoveSight
{
    public bool Exists;
    public Stay Refusal;
    public Runner Runner;
    public long Owner;
    public bool Others;
    public bool RunnerAnswers;
    public bool RunnerAtPose;
    public uint Data;
    public ushort OwnerRevision;
    public float FromPose;
}
