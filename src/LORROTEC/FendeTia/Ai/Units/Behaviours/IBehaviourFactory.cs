/*
 * Factory contract that builds an IBehaviour from a BehaviourType value.
 */
using LORROTEC.FendeTia.Ai.Services;
namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    public interface IBehaviourFactory {
        IBehaviour CreateBehaviourByType(BehaviourType behaviourType);
    }
}
