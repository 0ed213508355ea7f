/*
 * Moves a unit toward one cell out of the set held in its DestinationPoints, returning at most one
 * action per SelectAction call within a movement budget for the turn. SelectAction first keeps to
 * the remembered cell. When that path is blocked, it sets StopDestination and uses
 * StopDestinationCheck to decide whether to wait out the turn or choose a cell again. Choosing
 * again first tries every cell with other units passable and takes the shortest path. Failing
 * that, it takes the path with the fewest blocks and then the shortest length, and an enemy
 * blocker leads to an attack or to a move to a fire position. SetupActionInterruption charges the
 * budget for each move, OnActionInterrupted refunds steps that were not walked, and reaching any
 * point clears DestinationPoints on the unit.
 */
using System;
using System.Linq;
using UnityEngine;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Roles;
using Serialization;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class MoveToDestinationPoint : AbstractBehaviour, IServiceCreator
    {
        /// <summary>
        /// Movement spent this turn. OnNewTurn resets it, SetupActionInterruption raises it and
        /// OnInterruptedPath lowers it, and GetMaxDistance subtracts it from the unit's speed.
        /// </summary>
        [Serialize]
        private int _distanceOnThisTurn;

        /// <summary>
        /// Looked up in Init rather than saved, and handed to
        /// StraightForwardAttack.MoveToFirePosition when an enemy blocks the way.
        /// </summary>
        [DoNotSerialize]
        private IPathBuilder _pathBuilder;

        public override BehaviourType BehaviourType => BehaviourType.MoveToDestinationPoint;

        /// <summary>
        /// Set when the last path toward the chosen cell met a block; while it is set, the first
        /// branch of SelectAction no longer just follows the remembered cell.
        /// </summary>
        [Serialize]
        public bool StopDestination { get; private set; } // nearest point now

        /// <summary>
        /// Together with StopDestination, makes SelectAction return null for the rest of the turn;
        /// OnNewTurn and OnInterruptedPath clear it.
        /// </summary>
        [Serialize]
        private bool StopDestinationCheck { get; set; } // if after move and buildpath to stopitem - set to true

        /// <summary>
        /// Index into DestinationPoints.Cells, while CurrentDestinationPoint holds the cell value
        /// found at that index.
        /// </summary>
        [Serialize]
        public int CurrentDestination { get; private set; } // for save and selectpoint

        /// <summary>
        /// Init sets this, so the first SelectAction skips the remembered cell and runs a full
        /// selection of the point.
        /// </summary>
        [Serialize]
        private bool SwitchPointOnStart { get; set; } // if then starts - init to real point and after first move false

        [Serialize]
        public int CurrentDestinationPoint {set; get; } // index in graph

        public IgDestinationPoints DestinationPoints => UnitAi.Unit.DestinationPoints;

        public MoveToDestinationPoint() { }

        /// <summary>
        /// The path builder comes from the service locator passed in here.
        /// </summary>
        public override void Init(IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
            SwitchPointOnStart = true;
        }

        public override void OnNewTurn()
        {
            base.OnNewTurn();
            // Clearing the check lets a unit that stopped at a block last turn try to move again.
            _distanceOnThisTurn = 0;
            StopDestinationCheck = false;
        }

        public override IAiAction SelectAction()
        {
            // maximum path
            int maxDistance = GetMaxDistance();
            // Zero once the whole speed has been charged this turn.
            if (maxDistance == 0)
                return null;

            IUnit unit = UnitAi.Unit;
            IUnit[] allUnits = IgSingletonMonoBehaviour<IgAi>.i.getAllUnits();

            // Standing on any of the points ends the behaviour by removing the point set from the
            // unit.
            if (DestinationPoints.UnitAtPoint(unit.IgUnit))
            {
                // disable point and behavior
                unit.DestinationPoints = null;
                return null;
            }

            // At least one move's worth of AP is needed.
            if (unit.Ap < unit.MoveCost)
                return null;

            // remove current role
            if (UnitAi.Role != null)
                UnitAi.Role = null;

            // stop by check - stop this turn for future correct switch move action after shoot
            if (StopDestination && StopDestinationCheck)
                return null;

            // if not stop and not started point choose follow it
            if (!StopDestination && !SwitchPointOnStart)
            {
                // No unit is passable here, so any unit on the path shows up as firstBlock. The
                // stop rule gives 1 for a missing or same-side unit and the enemy's
                // PrimaryAttackRange + 1 otherwise, e.g. 5 for range 4.
                var action = CreateMoveAction(unit, CurrentDestinationPoint, maxDistance, allUnits, new IgnoreRule((IUnit u) => { return false; }),
                    new StopRule((IUnit u) => { return u == null || u.Side == unit.Side ? 1 : u.PrimaryAttackRange + 1; }));

                // A missing action, an unusable action or a block anywhere on the path stops
                // following this cell, and by default the unit waits for the rest of the turn.
                if (action == null || !action.IsAvaliableAction || ((MoveToPointAction)action).firstBlock != -1)
                {
                    StopDestination = true;
                    StopDestinationCheck = true;

                    // With at least half of MaxAp left, e.g. 6 of 12, an enemy blocker clears the
                    // check. Selection below then runs instead of waiting: in this call if no move
                    // is returned, otherwise in the next call.
                    if (unit.Ap >= unit.MaxAp/2)
                    {
                        // if use half ap we can move
                        IUnit blockUnit = GetBlockUnit(action, allUnits);
                        if (blockUnit != null && blockUnit.Side != unit.Side)
                        {
                            StopDestinationCheck = false;
                        }
                    }
                }

                // A blocked but usable path is still walked, up to the block.
                if (action != null && action.IsAvaliableAction)
                {
                    SetupActionInterruption((MoveToPointAction)action);
                    return CheckMoveAction(action);
                }
            }

            // move via destination point
            if ((StopDestination && !StopDestinationCheck) || SwitchPointOnStart)
            {
                IAiAction action = null;

                // Before choosing again, the remembered cell is retried; if its path is now clear,
                // StopDestination is reset.
                if (!SwitchPointOnStart)
                {
                    action = CreateMoveAction(unit, CurrentDestinationPoint, maxDistance, allUnits, new IgnoreRule((IUnit u) => { return false; }),
                        new StopRule((IUnit u) => { return u == null || u.Side == unit.Side ? 1 : u.PrimaryAttackRange + 1; }));
                    if (action != null && action.IsAvaliableAction)
                    {
                        if (((MoveToPointAction)action).firstBlock != -1)
                        {
                            StopDestination = true;
                            StopDestinationCheck = true;
                        }
                        else
                        {
                            StopDestination = false;
                        }

                        SetupActionInterruption((MoveToPointAction)action);
                        return CheckMoveAction(action);
                    }
                }

                // Cleared here so that the selection forced at start happens only once.
                SwitchPointOnStart = false;

                // point selection - min to real path and length
                action = GetRealMoveAction(unit, maxDistance, allUnits);

                // real path founded - execute it
                if (action != null && action.IsAvaliableAction)
                {
                    // A block on the shortest path makes the unit wait only if it had already
                    // moved this turn before this move; on a first move, the next call may choose
                    // again.
                    if (((MoveToPointAction)action).firstBlock != -1)
                    {
                        StopDestination = true;
                        StopDestinationCheck = _distanceOnThisTurn > 0;
                    }
                    else
                    {
                        StopDestination = false;
                    }

                    SetupActionInterruption((MoveToPointAction)action);
                    return CheckMoveAction(action);
                }

                // not real path founded - select from block
                action = GetPseudoMoveAction(unit, maxDistance, allUnits);
                // No cell yields any usable path, even with blocks counted.
                if (action == null || !action.IsAvaliableAction)
                    return null;

                // try attack
                IUnit blockUnit = GetBlockUnit(action, allUnits);
                // The blocker is an enemy, so attacking it replaces the move for now.
                if (blockUnit != null && blockUnit.Side != unit.Side)
                {
                    StopDestination = true;
                    StopDestinationCheck = false;

                    // The invalid coordinate gives the role no fire point.
                    UnitAi.Role = new AttackRole(blockUnit, IgCoord.invalid);
                    // Attacks at once if possible; otherwise the shared helper builds a move
                    // toward a fire position, and the null target list skips its difficulty check.
                    if (unit.CanAttackNow(blockUnit))
                    {
                        IAiAction attack = ActionFactory.CreateAttackTargetAction(unit, blockUnit, IgSkill.Type.Primary);
                        if (attack == null || !attack.IsAvaliableAction)
                            return null;

                        return attack;
                    }

                    IAiAction moveToEnemyAction = StraightForwardAttack.MoveToFirePosition(unit, blockUnit, null, _pathBuilder);
                    if (moveToEnemyAction == null || !moveToEnemyAction.IsAvaliableAction)
                        return null;

                    return moveToEnemyAction;
                }
                
                // The blocker is friendly or absent, so the path with the fewest blocks is walked.
                if (action != null && action.IsAvaliableAction)
                {
                    if (((MoveToPointAction)action).firstBlock != -1)
                    {
                        StopDestination = true;
                        StopDestinationCheck = true;
                    }
                    else
                    {
                        StopDestination = false;
                    }

                    SetupActionInterruption((MoveToPointAction)action);
                    return CheckMoveAction(action);
                }

            }

            return null;
        }

        /// <summary>
        /// Finds the unit standing nearest the node at firstBlock on the action's path. The
        /// comparer rounds the difference of the two distances to an int, so units whose distances
        /// differ by less than 0.5 compare as equal.
        /// </summary>
        private IUnit GetBlockUnit(IAiAction action, IUnit[] allunits)
        {
            if (action == null || !(action is MoveToPointAction) || !action.IsAvaliableAction)
                return null;


            int blockInd = ((MoveToPointAction)action).firstBlock;
            int[] path = ((MoveToPointAction)action).path;
            if (blockInd != -1 && allunits != null && allunits.Length > 0 && path != null)
            {
                Vector3 blockPos = IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition(path[blockInd]);
                int minInd = IgUtils.ArrayMinIndex(allunits, (x, y) => Mathf.RoundToInt(Vector3.Distance(x.Position, blockPos) - Vector3.Distance(y.Position, blockPos)));
                return allunits[minInd];
            }

            return null;
        }

        private int GetMaxDistance()
        {
            // Example: speed 8 with 9 already spent gives 0, not -1.
            var maxDistance = DestinationPoints.RealMaxMovementSpeed - _distanceOnThisTurn;
            return maxDistance <= 0 ? 0 : maxDistance;
        }

        /// <summary>
        /// Both overloads turn an unusable action into null, so callers need test only for null;
        /// they differ only in whether the target is a position or a cell index.
        /// </summary>
        private IAiAction CreateMoveAction(IUnit unit, Vector3 dest, int maxDistance, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            IAiAction action = ActionFactory.CreateMoveAction(unit, dest, maxDistance, IgSingletonMonoBehaviour<IgAi>.i.getAllUnits(), irule, srule);
            if (action == null || !action.IsAvaliableAction)
                return null;
            return action;
        }

        private IAiAction CreateMoveAction(IUnit unit, int cell, int maxDistance, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            IAiAction action = ActionFactory.CreateMoveAction(unit, cell, maxDistance, IgSingletonMonoBehaviour<IgAi>.i.getAllUnits(), irule, srule);
            if (action == null || !action.IsAvaliableAction)
                return null;
            return action;
        }

        /// <summary>
        /// Every other living unit is passable here, so path lengths reflect terrain only. Example:
        /// lengths 7, 4 and 9 for three cells select index 1, store it and store its cell.
        /// </summary>
        private IAiAction GetRealMoveAction(IUnit unit, int maxDistance, IUnit[] allunits)
        {
            ActionToPoint[] array = null;
            int[] destinationPoints = DestinationPoints.Cells;
            for (int i = 0; i < destinationPoints.Length; i++)
            {
                IAiAction action = CreateMoveAction(unit, destinationPoints[i], maxDistance, allunits, new IgnoreRule((IUnit u) => { return (u != null && !u.IsDead && unit != u); }),
                    new StopRule((IUnit u) => { return u == null || u.Side == unit.Side ? 1 : u.PrimaryAttackRange + 1; }));
                if (action != null && action.IsAvaliableAction)
                {
                    IgUtils.ArrayAppend(ref array, new ActionToPoint()
                    {
                        _action = action,
                        _point = i,
                    });
                }
            }

            if (array != null && array.Length > 0)
            {
                int minInd = IgUtils.ArrayMinIndex(array, (x, y) => ((MoveToPointAction)x._action).length - ((MoveToPointAction)y._action).length);
                CurrentDestination = array[minInd]._point;
                CurrentDestinationPoint = destinationPoints[CurrentDestination];
                return array[minInd]._action;
            }

            return null;
        }

        /// <summary>
        /// No unit is passable here. Candidates are ordered by blockCount and then by length, so (1
        /// block, length 3) loses to (0 blocks, length 8).
        /// </summary>
        private IAiAction GetPseudoMoveAction(IUnit unit, int maxDistance, IUnit[] allunits)
        {
            ActionToPoint[] array = null;
            int[] destinationPoints = DestinationPoints.Cells;
            for (int i = 0; i < destinationPoints.Length; i++)
            {
                IAiAction action = CreateMoveAction(unit, destinationPoints[i], maxDistance, allunits, new IgnoreRule((IUnit u) => { return false; }),
                    new StopRule((IUnit u) => { return u == null || u.Side == unit.Side ? 1 : u.PrimaryAttackRange + 1; }));

                if (action != null && action.IsAvaliableAction)
                {
                    IgUtils.ArrayAppend(ref array, new ActionToPoint()
                    {
                        _action = action,
                        _point = i,
                    });
                }
            }

            if (array != null && array.Length > 0)
            {
                int minInd = IgUtils.ArrayMinIndex(array, (x, y) => {
                    int cmp = ((MoveToPointAction)x._action).blockCount - ((MoveToPointAction)y._action).blockCount;
                    if (cmp != 0)
                        return cmp;
                    return ((MoveToPointAction)x._action).length - ((MoveToPointAction)y._action).length;
                });
                CurrentDestination = array[minInd]._point;
                CurrentDestinationPoint = destinationPoints[CurrentDestination];
                return array[minInd]._action;
            }

            return null;
        }

        /// <summary>
        /// Only interrupted MoveToPointAction moves refund steps.
        /// </summary>
        public override void OnActionInterrupted(IAiAction action)
        {
            MoveToPointAction move = action as MoveToPointAction;
            if (move == null)
                return;

            OnInterruptedPath(move.interruptedStep);
        }

        private void SetupActionInterruption(MoveToPointAction action)
        {
            if (action == null)
                return;

            // Example: 3 available steps charge 4. Tagging the action with this behaviour links it
            // back to this instance.
            _distanceOnThisTurn += action.stepsAvailable + 1; // add 1 for assume that we have maximum distance always
            action.createdByBehavior = this;
        }

        private void OnInterruptedPath(int p)
        {
            // Refunds the steps that were not walked, never going below zero, and clears the wait
            // so the unit can move again this turn.
            _distanceOnThisTurn -= p;
            if (_distanceOnThisTurn < 0)
                _distanceOnThisTurn = 0;
            StopDestinationCheck = false;
        }

        /// <summary>
        /// Only a MoveToPointAction that has become unusable is dropped; other action types pass
        /// through unchanged.
        /// </summary>
        private IAiAction CheckMoveAction(IAiAction action)
        {
            if (action is MoveToPointAction && !action.IsAvaliableAction)
                return null;
            return action;
        }

        /// <summary>
        /// Pairs a candidate move with its index in DestinationPoints.Cells so the chosen index can
        /// be saved.
        /// </summary>
        private class ActionToPoint
        {
            public IAiAction _action;
            public int _point;
        }
    }
}
