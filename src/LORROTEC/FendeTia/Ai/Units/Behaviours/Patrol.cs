/*
 * Walks a unit along a patrol route, taking the unit's own route or else the route of its
 * PatrolLeaderRole. Each call moves on to the next waypoint once the unit is within SwitchDistance
 * on the x/z plane, then orders a move to the current waypoint within a budget for the turn. For a
 * squad leader, that budget is capped by the least movement any other member has left. The leader
 * waits while any member is farther than FollowUnitAction.AcceptableDistance plus SwitchDistance.
 * After MaxTryBuildPath failures in a row the waypoint is skipped, and progress through the route
 * is kept on the route object, not in this behaviour.
 */
using LORROTEC.FendeTia.AI.Units;
using System.Linq;
using UnityEngine;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Roles;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using Serialization;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class Patrol : AbstractBehaviour, IServiceCreator
    {
        /// <summary>
        /// A unit exactly 2.0 away on x/z counts as arrived.
        /// </summary>
        private const float SwitchDistance = 2.000001f;
        /// <summary>
        /// Failures are counted across calls and reset by any successful path.
        /// </summary>
        private const int MaxTryBuildPath = 3;

        public override BehaviourType BehaviourType => BehaviourType.Patrol;

        public IgPatrolRoute Route 
        {
            get 
            {
                // The unit must have its own route or a PatrolLeaderRole role.
                return UnitAi.Unit.Route ?? ((PatrolLeaderRole)UnitAi.Role).Route; 
            }
        }
        private Vector3 Destination => Route.Points[Route.NextWaypoint];
        
        [Serialize]
        private int _distanceOnThisTurn;
        [Serialize]
        private int _tryBuildPathCount;

        public override void OnNewTurn()
        {
            base.OnNewTurn();
            _distanceOnThisTurn = 0;
        }

        public override IAiAction SelectAction()
        {
            if (NeedToWaitOthers())
                return null;

            int maxDistance = GetMaxDistance();
            if (maxDistance == 0)
                return null;

            IUnit unit = UnitAi.Unit;
            CheckSwitchNextWaypoint();
            // The unit is still within reach only when no switch took place, e.g. at the last
            // point of an open route, so it stays put.
            if (UnitAt(unit, Destination))
                return null;

            if (unit.Ap >= unit.MoveCost && !UnitAt(UnitAi.Unit, Destination) )
            {
                // The whole budget is charged before the move is built, so later calls this turn
                // get 0 unless an interruption refunds steps.
                _distanceOnThisTurn += maxDistance;
                IAiAction action = ActionFactory.CreateMoveAction(unit, Destination, maxDistance);
                if(action != null && action.IsAvaliableAction)
                {
                    _tryBuildPathCount = 0;
                    ((ExecutePathAction)action).createdByBehavior = this;
                    return action;
                }
                // Example: three failed builds in a row move the target to the next waypoint.
                _tryBuildPathCount++;
                if (_tryBuildPathCount >= MaxTryBuildPath)
                    SwitchNextWaypoint();
                return null;
            }

            return null;
        }

        private static bool UnitAt(IUnit unit, Vector3 pos)
        {
            return Vector2.Distance(new Vector2(unit.Position.x, unit.Position.z), new Vector2(pos.x, pos.z)) < SwitchDistance;
        }

        private void CheckSwitchNextWaypoint()
        {
            if (UnitAt(UnitAi.Unit, Destination))
                SwitchNextWaypoint();
        }

        private void SwitchNextWaypoint()
        {
            // An open route stays on its last index, while a closed route wraps to 0.
            if (Route.NextWaypoint < Route.Points.Length - 1)
                Route.NextWaypoint++;
            else if (Route.Closed)
                Route.NextWaypoint = 0;
        }
        
        private bool NeedToWaitOthers()
        {
            // A unit in dummy mode never waits for its squad.
            if (UnitAi.Unit.DummyMode)
                return false;
            
            ISquad squad = GetSquad();
            if (squad == null)
                return false;
            float maxDistance = 0f;

            IUnit thisUnit = UnitAi.Unit;
            // Finds the greatest horizontal distance from this unit to any other member.
            foreach(IUnitAi i in squad.Units.Where(u => u != thisUnit))
            {
                Vector3 delta = thisUnit.Position - i.Unit.Position;
                float dist = new Vector2(delta.x, delta.z).magnitude;
                if (dist > maxDistance)
                    maxDistance = dist;
            }

            return maxDistance > FollowUnitAction.AcceptableDistance + SwitchDistance;
        }

        private int GetMaxDistance()
        {
            var maxDistance = Route.RealMaxMovementSpeed - _distanceOnThisTurn;
            if (maxDistance <= 0)
                return 0;
            
            ISquad squad = GetSquad();
            if (squad == null)
                return maxDistance;
            
            if (UnitAi.Unit.DummyMode)
                    return maxDistance;
            
            int maximalDistance = maxDistance;
            // Example: own budget 8 with members at 5 and 7 gives 5.
            foreach (IUnitAi i in squad.Units.Where(u => u != UnitAi.Unit))
            {
                if (i.Unit.MovementDistanceAvailable < maximalDistance)
                    maximalDistance = i.Unit.MovementDistanceAvailable;
            }
            return maximalDistance;
        }

        private ISquad GetSquad()
        {
            PatrolLeaderRole role = UnitAi.Role as PatrolLeaderRole;
            return role?.Squad;
        }

        public override void OnActionInterrupted(IAiAction action)
        {
            MoveToPointAction move = action as MoveToPointAction;
            if (move == null)
                return;

            OnInterruptedPath(move.interruptedStep);
        }

        private void OnInterruptedPath(int p)
        {
            // Refunds the steps that were not walked, never going below zero.
            _distanceOnThisTurn -= p;
            if (_distanceOnThisTurn < 0)
                _distanceOnThisTurn = 0;
        }
    }
}
