/*
 * A subset of behaviour names whose values match BehaviourType: 0, 1, 11 and 12.
 */
namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    public enum SimpleBehaviourType
    {
        StraightforwardAttack,
        ProtectPosition,
        Depredator = 11,
        Hunter = 12,
    }
}
