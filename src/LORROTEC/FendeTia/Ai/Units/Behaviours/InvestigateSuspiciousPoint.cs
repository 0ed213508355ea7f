/*
 * Sends the unit to the nearest suspicious point its perception knows of and, once it is within
 * Perception.SuspiciousPointDistance, has it look around once per turn. _alreadyRotated is cleared
 * by OnNewTurn and is serialized, so a saved game keeps whether this turn's look-around was used.
 */
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class InvestigateSuspiciousPoint : AbstractBehaviour, IServiceCreator
    {
        [DoNotSerialize]
        private IPathBuilder _pathBuilder;

        [Serialize]
        private bool _alreadyRotated;

        public InvestigateSuspiciousPoint()
        {
        }

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.InvestigateSuspiciousPoint; }
        }

        public override void Init(IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
        }

        public override void OnNewTurn()
        {
            base.OnNewTurn();
            _alreadyRotated = false;
        }

        public override IAiAction SelectAction()
        {
            if (UnitAi.Perception.HasAnySuspiciousPoint())
            {
                var action = MoveToSuspiciousPoint(UnitAi.Perception.GetNearestSuspiciousPoint());
                return (action != null && action.IsAvaliableAction) ? action : null;
            }
            return null;
        }

        private IAiAction MoveToSuspiciousPoint(Vector3 pos)
        {
            var unit = UnitAi.Unit;
            // This AP check comes first, so a unit without AP for a move neither moves nor looks
            // around.
            if (unit.Ap < unit.MoveCost) 
                return null;

            if (Vector3.Distance(unit.Position, pos) < Perception.SuspiciousPointDistance)
            {
                // Rotates only once per turn; later calls near the point return null until
                // OnNewTurn.
                if (!_alreadyRotated)
                {
                    _alreadyRotated = true;
                    return LookAround();
                }
                return null;
            }

            var details = _pathBuilder.BuildPathAt(unit, pos, Perception.SuspiciousPointDistance);
            if (details == null || details.stepsAvailable < 1)
                return null;

            return ActionFactory.CreateFollowPathAction(unit, details);
        }

        private IAiAction LookAround()
        {
            // Unity's integer Random.Range excludes the upper bound, so this gives 1 or 2, a turn
            // of 90 or 180 degrees from the current angle.
            var angle = Random.Range(1, 3) * 90;
            return ActionFactory.CreateLookAtAction(UnitAi.Unit, UnitAi.Unit.Angle + angle);
        }
    }
}
