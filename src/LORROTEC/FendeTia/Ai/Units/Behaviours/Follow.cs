/*
 * Keeps a patrol member close to its leader: while the unit can pay for a move and stands at least
 * FollowUnitAction.AcceptableDistance from the leader, it returns a follow action, otherwise null.
 */
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class Follow : AbstractBehaviour, IServiceCreator
    {
        public Follow()
        {
        }

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.FollowLeader; }
        }

        public IUnit Leader
        {
            // Role must be a PatrolMemberRole; the direct cast throws otherwise.
            get { return ((Roles.PatrolMemberRole)UnitAi.Role).Leader; }
        }

        public override IAiAction SelectAction()
        {
            var unit = UnitAi.Unit;
            if (unit.Ap >= unit.MoveCost && !NearFrom(Leader))
            {
                var followAction = ActionFactory.CreateFollowUnitAction(unit, Leader);
                return (followAction != null && followAction.IsAvaliableAction) ? followAction : null;
            }
            return null;
        }

        private bool NearFrom(IUnit leader)
        {
            var unitPosition = UnitAi.Unit.Position;
            // Only x and z are compared, so height differences are ignored.
            return Vector2.Distance(new Vector2(unitPosition.x, unitPosition.z), new Vector2(leader.Position.x, leader.Position.z)) <
                   FollowUnitAction.AcceptableDistance;
        }
    }
}
