/*
 * Save-serialized AI wrapper for one IUnit. It holds a swappable behaviour, a perception, and
 * settable role and squad, receives new-turn, unit-removal and deserialization calls, and hands
 * out the next action.
 */
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Roles;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Services;

namespace LORROTEC.FendeTia.Ai.Units
{
    [SaveGameSerializeInterface]
    public interface IUnitAi
    {
        IUnit Unit { get; }
        IBehaviour Behaviour { get; }
        void ChangeBehaviour(IBehaviour beh);
        IPerception Perception { get; }
        IUnitRole Role { get; set;  }
        ISquad Squad { get; set; }

        void OnNewTurn();
        void OnRemoveUnit( IUnit removedUnit );


        void OnDeserialized(IServiceLocator locator);
        void Update();
        IAiAction GetNextAction();

        void DrawGizmos();
    }
}
