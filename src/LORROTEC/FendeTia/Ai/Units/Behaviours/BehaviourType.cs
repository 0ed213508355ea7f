/*
 * Thirteen behaviour kinds with implicit values 0 to 12; SimpleBehaviourType uses the same values
 * for the names it shares.
 */
namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    public enum BehaviourType
    {
        StraightforwardAttack,
        ProtectPosition,
        MoveToPoint,
        Patrol,
        FollowLeader,
        HitAndCover,
        Panic,
        ReturnToPosition,
        InvestigateSuspiciousPoint,
        InvestigateBeacon,
        MoveToDestinationPoint,
        Depredator,
        Hunter
    }
}
