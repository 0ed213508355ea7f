/*
 * Drives a unit to attack. The target and an optional fire position come from its AttackRole or
 * from perception. With a fire position, the unit moves to that cell or fires from it; without
 * one, it builds a path toward a fire position through MoveToFirePosition, which
 * MoveToDestinationPoint also calls. Smoke shapes the plan: at EASY or below, a unit inside smoke
 * leaves it first; paths are shortened so they do not end near smoke; and a unit left with nothing
 * else to do moves out of nearby smoke. Above EASY, a move is shortened to keep AP for an attack
 * when it ends in range of a known target whose reach is no longer than the unit's own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Roles;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using Serialization;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class StraightForwardAttack : AbstractBehaviour, IServiceCreator {

        [DoNotSerialize]
        private IPathBuilder _pathBuilder;

        public StraightForwardAttack() { }

        public override void Init(IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
        }

        public override BehaviourType BehaviourType => BehaviourType.StraightforwardAttack;
        public override IAiAction SelectAction()
        {
            // At EASY or below, leaving smoke takes priority over targeting.
            if (AiSettings.Instance.Difficulty <= IgMissionDifficulty.EASY && this.UnitAi.Unit.IsInSmoke() && !this.UnitAi.Unit.IgnoreSmoke())
            {
                return MoveOutOfSmoke(this.UnitAi.Unit);
            }

            IgCoord firepos;
            IUnit target = GetTarget(out firepos);
            if (target == null)
            {
                if (AiUtils.CheckNearSmokeByDifficulty(this.UnitAi.Unit.Coord) && !this.UnitAi.Unit.IgnoreSmoke())
                {
                    return MoveOutOfSmoke(this.UnitAi.Unit);
                }
                return null;
            }

            // With a fire position known, the unit either walks to that cell's centre or fires
            // from it; if neither works, control falls to the smoke check at the end.
            if (firepos.isValid)
            {
                if (firepos != UnitAi.Unit.Coord)
                {
                    if (UnitAi.Unit.Ap >= UnitAi.Unit.MoveCost)
                    {
                        Vector3 pos = IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(firepos);
                        IAiAction action = ActionFactory.CreateMoveAction(UnitAi.Unit, pos);
                        if (action != null && action.IsAvaliableAction)
                            return action;
                    }
                }
                else
                {
                    if (UnitAi.Unit.Ap >= UnitAi.Unit.PrimaryAttackCost)
                    {
                        IAiAction action = ActionFactory.CreateAttackTargetAction(UnitAi.Unit, target, IgSkill.Type.Primary);
                        if (action != null && action.IsAvaliableAction)
                            return action;
                    }
                }
            }
            else
            {
                IEnumerable<IUnit> knownTargets = null;
                // Squad targets are preferred over the unit's own perception.
                if (UnitAi.Squad != null)
                {
                    knownTargets = UnitAi.Squad.GatherTargets();
                }
                else
                {
                    knownTargets = UnitAi.Perception.GetKnownTargets();
                }
                IAiAction moveAction = MoveToFirePosition(this.UnitAi.Unit, target, knownTargets, _pathBuilder);
                if (moveAction != null && moveAction.IsAvaliableAction)
                    return moveAction;
            }

            if (AiUtils.CheckNearSmokeByDifficulty(this.UnitAi.Unit.Coord) && !this.UnitAi.Unit.IgnoreSmoke())
            {
                return MoveOutOfSmoke(this.UnitAi.Unit);
            }

            return null;
        }

        /// <summary>
        /// Needs a path of at least 2 nodes with at least 1 available step; the returned action
        /// follows pathDetails as trimmed here.
        /// </summary>
        public static IAiAction MoveToFirePosition(IUnit unit, IUnit target, IEnumerable<IUnit> knownTargets, IPathBuilder pathBuilder)
        {
            if (unit.Ap < unit.MoveCost)
                return null;

            IgCombat.PathDetails pathDetails = pathBuilder.BuildPathToFirePosition(unit, target);
            if (pathDetails == null || pathDetails.path.Length < 2 || pathDetails.stepsAvailable < 1)
                return null;
            
            IgCoord lastCoord = pathDetails.GetLastAvailableNode().coord;
            // Only above EASY, and only with a target list, is the end of the path tested against
            // where known targets could attack from.
            if (AiSettings.Instance.Difficulty > IgMissionDifficulty.EASY
                && knownTargets != null)
            {
                bool skipMove = false;
                foreach (IUnit knownTarget in knownTargets)
                {
                    // A target without a primary skill is never counted as a threat.
                    if (knownTarget.IgUnit.parms.primary == null)
                        continue;

                    IgIntSet targetCheckNodes = IgSingletonMonoBehaviour<IgCombat>.i.getPossibleAttackNodes(knownTarget.IgUnit, true);
                    foreach (var p in targetCheckNodes)
                    {
                        IgCoord coord = IgSingletonMonoBehaviour<BrideRia>.instance.graph[p].coord;
                        // The end node counts as threatened when one of the target's attack nodes
                        // reaches it with the primary skill and the target's range does not exceed
                        // the unit's.
                        if (IgSingletonMonoBehaviour<IgCombat>.instance.CheckSkillRange(knownTarget.IgUnit.parms.primary, coord, lastCoord)
                            && knownTarget.PrimaryAttackRange <= unit.PrimaryAttackRange)
                        {
                            skipMove = true;
                            break;
                        }
                    }

                    if (skipMove)
                        break;
                }
                
                // Example: Ap 10, attack cost 4 and MoveCost 2 leave 6 AP, which is 3 steps. With
                // AP below the attack cost all AP goes to moving, and with leftover AP below the
                // move cost there is no move.
                if (skipMove)
                {
                    int ap = 0;
                    if (unit.Ap < unit.PrimaryAttackCost)
                        ap = unit.Ap;
                    else
                    {
                        ap = unit.Ap - unit.PrimaryAttackCost;
                        if (ap < unit.MoveCost)
                            return null;
                    }
                    
                    int steps = ap / unit.MoveCost;
                    if (steps == 0)
                        return null;
                    if (pathDetails.stepsAvailable > steps)
                        pathDetails.stepsAvailable = steps;
                }
            } 

            // Trimming for smoke runs after the AP cap and can reduce the path to zero steps.
            pathDetails = CutSmoke(unit, pathDetails);

            if (pathDetails.stepsAvailable == 0)
                return null;
                
            IAiAction moveAction = ActionFactory.CreateFollowPathAction(unit, pathDetails);
            if (moveAction == null || !moveAction.IsAvaliableAction)
                return null;

            return moveAction;
        }

        private static IgCombat.PathDetails CutSmoke(IUnit unit, IgCombat.PathDetails pathDetails)
        {
            if (unit.IgnoreSmoke())
                return pathDetails;

            // Drops steps from the end while the last reachable node is near smoke by the
            // difficulty's rules.
            while (pathDetails.stepsAvailable > 0 && AiUtils.CheckNearSmokeByDifficulty(pathDetails.GetLastAvailableNode().coord))
            {
                pathDetails.stepsAvailable--;
            }
            return pathDetails;
        }

        private static IAiAction MoveOutOfSmoke(IUnit unit)
        {
            if (unit.Ap < unit.MoveCost)
                return null;

            IgGraph graph = IgSingletonMonoBehaviour<BrideRia>.instance.graph;
            int unitInd = graph.FindNodeIndexAt(unit.Position);

            // First looks for the nearest unblocked node not near smoke; above EASY, it falls back
            // to any unblocked node not inside smoke.
            int safeToMove = graph.FindNearestAcceptableNode(unitInd,
                n => !AiUtils.CheckNearSmokeByDifficulty(n.coord),
                ind => !AiUtils.IsBlockedNode(ind));

            if (safeToMove == -1 && AiSettings.Instance.Difficulty > IgMissionDifficulty.EASY)
            {
                safeToMove = graph.FindNearestAcceptableNode(unitInd,
                                n => !AiUtils.IsInSmoke(n.coord),
                                ind => !AiUtils.IsBlockedNode(ind));
            }

            if (safeToMove == -1)
                return null;

            IAiAction moveAction = null;
            moveAction = ActionFactory.CreateMoveAction(unit, graph[safeToMove].position, true);
            if (moveAction == null || !moveAction.IsAvaliableAction)
                return null;
            return moveAction;
        }

        private IUnit GetTarget(out IgCoord firepos)
        {
            // Stays invalid unless the role or perception supplies a fire position.
            firepos = IgCoord.invalid;
            if (this.UnitAi.Unit.DummyMode)
                return null;
            
            AttackRole attackRole = this.UnitAi.Role as AttackRole;
            if (attackRole != null && attackRole.Target != null && !attackRole.Target.IsDead)
            {
                // The role's Firepoint may itself be invalid, which sends SelectAction to the path
                // search branch.
                firepos = attackRole.Firepoint;
                return attackRole.Target;
            }

            return UnitAi.Perception.GetPriorityKnownTarget(out firepos, UnitAi.Perception.GetKnownTargets());
        }
    }
}
