/*
 * Moves the unit toward the beacon its perception reports, returning a follow-path action or null.
 * No action is made when the unit lacks AP for a move, already stands within
 * Perception.SuspiciousPointDistance of the beacon, or the path builder gives no path or one with
 * no available step.
 */
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class InvestigateBeacon : AbstractBehaviour, IServiceCreator
    {
        [DoNotSerialize]
        private IPathBuilder _pathBuilder;

        public InvestigateBeacon()
        {
        }

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.InvestigateBeacon; }
        }

        public override void Init(IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
        }

        public override IAiAction SelectAction()
        {
            if (UnitAi.Perception.HasBeacon())
            {
                var action = MoveToBeacon(UnitAi.Perception.GetBeacon());
                return (action != null && action.IsAvaliableAction) ? action : null;
            }
            return null;
        }

        private IAiAction MoveToBeacon(Vector3 pos)
        {
            var unit = UnitAi.Unit;
            if (unit.Ap < unit.MoveCost) 
                return null;

            // Distance here is full 3D, unlike the x and z check in Follow.
            if (Vector3.Distance(unit.Position, pos) < Perception.SuspiciousPointDistance)
                return null;

            // The same SuspiciousPointDistance used in the check above is passed to BuildPathAt.
            var details = _pathBuilder.BuildPathAt(unit, pos, Perception.SuspiciousPointDistance);
            if (details == null || details.stepsAvailable < 1)
                return null;

            return ActionFactory.CreateFollowPathAction(unit, details);
        }
    }
}
