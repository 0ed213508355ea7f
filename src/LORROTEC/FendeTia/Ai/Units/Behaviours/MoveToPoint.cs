/*
 * Moves a unit toward a fixed, saved Destination, at most MaxDistance per move, and does nothing
 * while Paused, when MaxDistance is zero, when AP is below the move cost, or once the unit is at
 * Destination.
 */
using UnityEngine;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using Serialization;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class MoveToPoint : AbstractBehaviour, IServiceCreator
    {
        public override BehaviourType BehaviourType => BehaviourType.MoveToPoint;

        [Serialize]
        public Vector3 Destination {get; set;}

        [Serialize]
        public bool Paused {get; set;}

        [Serialize]
        public int MaxDistance {get; set;}

        public override IAiAction SelectAction()
        {
            if (Paused || MaxDistance == 0)
                return null;

            var unit = UnitAi.Unit;
            if (unit.Ap >= unit.MoveCost && !AiUtils.UnitAt(UnitAi.Unit, Destination))
            {
                // An action that cannot run is reported as no action.
                IAiAction action = ActionFactory.CreateMoveAction(unit, Destination, MaxDistance);
                if (action == null || !action.IsAvaliableAction)
                    return null;
                return action;
            }
            return null;
        }
    }
}
