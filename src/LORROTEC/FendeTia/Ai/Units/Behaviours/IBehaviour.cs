/*
 * Save-serialized behaviour contract: bound to a UnitAi through a setter, it selects the next
 * action and reacts to new turns and interrupted actions.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerializeInterface]
    public interface IBehaviour
    {
        void ClearUnitAi();
        UnitAi UnitAi { set; }
        BehaviourType BehaviourType { get; }
        IAiAction SelectAction();
        void OnNewTurn();
        void OnActionInterrupted( IAiAction action);
    }
}
