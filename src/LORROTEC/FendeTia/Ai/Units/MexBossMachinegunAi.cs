/*
 * Runs a scripted boss that stays idle until ActivateBoss. It then follows a three-turn cycle
 * keyed on _turnCount % 3. Turn 0 fires queued single shots at marked targets and then swaps the
 * burst side. Turn 1 fires one burst and swaps sides. Turn 2 fires one burst, marks single-shot
 * targets for the next turn and clears the burst zone. After ActivateThrowMines, each turn first
 * throws mines. GetNextAction returns one action per call and keeps per-turn progress in saved
 * fields, so successive calls advance through the sequence until null is returned. OnNewTurn
 * resets the per-turn counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Roles;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units
{
    [SaveGameSerialize]
    public class MexBossMachinegunAi : IUnitAi
    {
        [DoNotSerialize] private ActionFactory _actionFactory;
        [DoNotSerialize] private IUnitCollection _units;

        /// <summary>
        /// Counts turns since activation. It starts at 0, so the first activated turn is a
        /// single-shot turn.
        /// </summary>
        [Serialize] private 		      int       _turnCount;
        [Serialize] private               bool      _mexBossActivated;
        [Serialize] private               bool      _throwMines;
        /// <summary>
        /// Chooses the burst-fire zone: true means primary_left, false means primary_right.
        /// </summary>
        [Serialize] private               bool      _leftSide;
        /// <summary>
        /// Limits side swaps to one per turn.
        /// </summary>
        [Serialize] private               bool      _sideChangedOnTurn;
        [Serialize] private               int       _shotCount;
        /// <summary>
        /// 0 means mine throwing has not started this turn, and 1 means BuryDeads has been issued.
        /// A value n of 2 or more means n-2 throws have been issued. -1 means there is nothing to
        /// throw this turn.
        /// </summary>
        [Serialize] private               int       _throwStage;
        [Serialize] private               IgCoord[] _throwCoord;
        /// <summary>
        /// Queue of single-shot targets, chosen on a turn-2 turn and consumed front-first on the
        /// next turn-0 turn.
        /// </summary>
        [Serialize] private List<IgCoord> _nextAttackPoints = new List<IgCoord>();

        public MexBossMachinegunAi()
        {
        }

        public MexBossMachinegunAi(IUnit unit, IServiceLocator locator)
            : this()
        {
            Unit = unit;
            Perception = locator.FindService<IPerception>();
            Perception.Unit = unit;
            Perception.NewEnemySpotted += _ => Unit.InterruptFollowPath();
            _actionFactory = locator.FindService<ActionFactory>();
            _units = locator.FindService<IUnitCollection>();
        }

        #region Interfaces

        [Serialize] public IUnit Unit { get; private set; }
        [Serialize] public IPerception Perception { get; private set; }
        [Serialize] public IUnitRole Role { get; set; }
        [Serialize] public ISquad Squad { get; set; }

        [DoNotSerialize] public IBehaviour Behaviour
        {
            get { return null; }
        }

        #endregion

        #region Methods

        public void ChangeBehaviour(IBehaviour beh)
        {
        }

        public void ActivateBoss()
        {
            // Repeated calls do nothing. Random.Range(0, 2) yields 0 or 1, so each starting side
            // has an even chance.
            if (!_mexBossActivated)
            {
                _mexBossActivated = true;
                _leftSide = (UnityEngine.Random.Range(0, 2) == 1);
                SelectBurstFireZone(_leftSide ? -1 : 1);
            }
        }

        public void ActivateThrowMines()
        {
            _throwMines = true;
        }

        /// <summary>
        /// The action factory, unit collection and event handler are not serialized, so they are
        /// restored here after loading.
        /// </summary>
        public void OnDeserialized(IServiceLocator locator)
        {
            Perception.NewEnemySpotted += _ => Unit.InterruptFollowPath();
            _actionFactory = locator.FindService<ActionFactory>();
            _units = locator.FindService<IUnitCollection>();
        }

        public void OnNewTurn()
        {
            _shotCount = 0;
            _throwStage = 0;
            _sideChangedOnTurn = false;
            // The cycle only advances after activation.
            if (_mexBossActivated)
                ++_turnCount;
        }
        
        public void OnRemoveUnit(IUnit removedUnit)
        {
            if (Perception != null)
                Perception.OnRemoveUnit(removedUnit);
        }

        public void Update()
        {
        }

        public IAiAction GetNextAction()
        {
            if (!_mexBossActivated)
                return null;

            if (_throwMines)
            {
                // Coordinates are computed once per turn at stage 0 and kept for the following
                // calls.
                if (_throwStage == 0)
                    _throwCoord = ThrowMineCoords();
                if (_throwCoord != null && _throwCoord.Length > 0)
                {
                    // Example with five coordinates: the first call returns BuryDeads for all
                    // five, and the next five calls each throw at one coordinate in order. At
                    // stage 6 the check fails and control falls through to the firing pattern.
                    if (_throwStage == 0)
                    {
                        _throwStage++;
                        return _actionFactory.CreateBuryDeadsAction(Unit, _throwCoord);
                    }
                    if (_throwStage >= 1 && _throwStage - 1 < _throwCoord.Length)
                    {
                        _throwStage++;
                        return _actionFactory.CreateAttackAction(Unit, new[] {_throwCoord[_throwStage - 2]},
                            IgSkill.Type.SecondaryB);
                    }
                }
                else
                {
                    // This marks the turn as having no targets, so later calls skip recalculation.
                    // Without enough AP for SecondaryB, the firing pattern runs alone.
                    _throwStage = -1;
                }
            }

            switch (_turnCount % 3)
            {
                case 0:
                    // Each call fires at the front point and removes it even when SingleShot
                    // returns null for lack of AP. The highlight is then refreshed to the
                    // remaining points.
                    if (_nextAttackPoints.Count > 0)
                    {
                        var action = SingleShot(_nextAttackPoints[0]);
                        _nextAttackPoints.RemoveAt(0);
                        HighlightNextAttackLocation();
                        return action;
                    }

                    // Once the queue is empty the burst side swaps, and returning null ends the
                    // sequence for this call.
                    ChangePrimarySide();
                    break;
                case 1:
                    if (_shotCount == 0)
                    {
                        ++_shotCount;
                        return BurstFire();
                    }
                    ChangePrimarySide();
                    break;
                case 2:
                    if (_shotCount == 0)
                    {
                        ++_shotCount;
                        return BurstFire();
                    }
                    // The targets picked here feed the next turn's single shots. Clearing the
                    // primary zone leaves no burst zone until ChangePrimarySide sets one again.
                    SelectSingleShotTargets();
                    SelectBurstFireZone(0);
                    break;
            }

            return null;
        }

        private void ChangePrimarySide()
        {
            if (_sideChangedOnTurn)
                return;
            _sideChangedOnTurn = true;
            _leftSide = !_leftSide;
            SelectBurstFireZone(_leftSide ? -1 : 1);
        }

        private bool IsMine(IgCombat.DropObject dropObject)
        {
            // Every link is null-checked. A drop object counts as a mine only when its skill's
            // onEnter id equals the fixed mine id.
            return dropObject != null && dropObject.skill != null && dropObject.skill.dropObject != null
                   && dropObject.skill.dropObject.onEnter != null
                   && dropObject.skill.dropObject.onEnter.id == "p_desperadomine";
        }

        private IgCoord[] ThrowMineCoords()
        {
            // Without enough AP for SecondaryB, nothing is thrown.
            if (Unit.Ap < Unit.SecondaryBCost)
                return null;

            IgCoord[] result = null;
            var zone = Unit.GetSkillCustomZone("secondaryb_near");
            // A cell qualifies when the grid knows its id and no mine already lies on it.
            var freeCells =
                zone.cells.Where(
                    c =>
                        IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(c.id) != -1
                        && !IsMine(IgSingletonMonoBehaviour<IgCombat>.i.FindDropObjectAt(c))).ToList();
            if (freeCells.Any())
            {
                var coords = SelectPosToThrow(freeCells, true);
                // A set is kept only if it has at least one valid coordinate. It may still contain
                // invalid padding entries.
                if (coords.Any(x => x.isValid))
                    result = coords;
            }

            // Up to two far coordinates are appended after up to three near ones, so the result
            // holds at most five.
            zone = Unit.GetSkillCustomZone("secondaryb_far");
            freeCells =
                zone.cells.Where(
                    c =>
                        IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(c.id) != -1
                        && !IsMine(IgSingletonMonoBehaviour<IgCombat>.i.FindDropObjectAt(c))).ToList();
            if (freeCells.Any())
            {
                var coords = SelectPosToThrow(freeCells, false);
                if (coords.Any(x => x.isValid))
                    IgUtils.ArrayAppend(ref result, coords);
            }

            return result;
        }

        private IgCoord[] SelectPosToThrow(List<IgCoord> freeCells, bool near)
        {
            // Empty or friendly cells score 1. An enemy cell scores 2 in the near zone and 0 in
            // the far zone.
            var scores = new List<int>(freeCells.Count);
            foreach (IgCoord cell in freeCells)
            {
                var unit = IgSingletonMonoBehaviour<BrideRia>.i.FindUnitInCell(cell);
                var score = 1;
                if (unit != null)
                {
                    if (Unit.Side != unit.side)
                        score = near ? 2 : 0;
                }
                scores.Add(score);
            }

            var count = near ? 3 : 2;
            var result = near
                ? new[]{IgCoord.invalid, IgCoord.invalid, IgCoord.invalid}
                : new[]{IgCoord.invalid, IgCoord.invalid};
            var index = 0;
            // The scores are passed to IgMath.RandomItem to pick an index. Removing the pick from
            // both lists keeps them aligned and prevents duplicates. With only two free near cells
            // the result is [a, b, invalid]. The caller's list is emptied as a side effect.
            while (freeCells.Count > 0 && index < count)
            {
                var pick = IgMath.RandomItem(scores);
                result[index++] = freeCells[pick];
                freeCells.RemoveAt(pick);
                scores.RemoveAt(pick);
            }
            return result;
        }

        private void HighlightNextAttackLocation()
        {
            var graph = IgSingletonMonoBehaviour<BrideRia>.instance.graph;
            // Coordinates are converted to graph node indices. An empty queue sends null, which
            // clears the highlight.
            var attackCells = _nextAttackPoints.Select(c => graph.FindNodeIndexAt(c)).ToArray();
            if (attackCells.Any())
            {
                IgSingletonMonoBehaviour<BrideRia>.i.SetBossAttackCells(attackCells.ToArray());
            }
            else
            {
                IgSingletonMonoBehaviour<BrideRia>.i.SetBossAttackCells(null);
            }
        }

        private IAiAction SingleShot(IgCoord attackCoord)
        {
            // Needs AP for SecondaryA; otherwise no shot is made.
            if (Unit.Ap < Unit.SecondaryACost)
                return null;
            
            return _actionFactory.CreateAttackAction(Unit, attackCoord, IgSkill.Type.SecondaryA);
        }

        private void SelectSingleShotTargets()
        {
            _nextAttackPoints.Clear();
            var zoneLeft = Unit.GetSkillCustomZone("primary_left");
            var zoneRight = Unit.GetSkillCustomZone("primary_right");
            var enemySide = AiUtils.GetEnemySide(Unit.Side);
            var targetPriorityMapping = new List<KeyValuePair<IUnit, int>>();
            // Only living enemies standing in either primary zone are considered.
            foreach (var target in _units.GetAliveUnitsBySide(enemySide))
            {
                if (zoneLeft.Check(target.Coord) || zoneRight.Check(target.Coord))
                {
                    targetPriorityMapping.Add(new KeyValuePair<IUnit, int>(target, GetTargetPriority(target)));
                }
            }
            if (targetPriorityMapping.Count == 0)
                return;
            // Sorts by descending priority.
            targetPriorityMapping.Sort((x, y) => y.Value - x.Value);
            _nextAttackPoints.Add(targetPriorityMapping[0].Key.Coord);
            // When the boss has no armor left, a second shot is queued at the runner-up, or at the
            // top target again if it stands alone.
            if (Unit.Armor <= 0)
            {
                _nextAttackPoints.Add(targetPriorityMapping[targetPriorityMapping.Count > 1 ? 1 : 0].Key.Coord);
            }
            HighlightNextAttackLocation();
        }

        private static int GetTargetPriority(IUnit unit)
        {
            // Example: a damaged sniper at full armor scores 25+10+10 = 45, and an unhurt assault
            // at full armor scores 20+10 = 30. Classes not listed start at 0.
            var score = 0;
            switch (unit.UnitClass)
            {
                case IgUnit.Class.Scout:
                    score = 15;
                    break;
                case IgUnit.Class.Sniper:
                    score = 25;
                    break;
                case IgUnit.Class.Assault:
                    score = 20;
                    break;
            }
            if (unit.Hp < unit.MaxHp)
                score += 10;
            if (unit.Armor == unit.MaxArmor)
                score += 10;
            return score;
        }

        private void SelectBurstFireZone(int side)
        {
            // 0 clears the primary zone, a negative value selects primary_left and a positive
            // value selects primary_right. A missing zone is logged but still assigned.
            if (side == 0)
            {
                Unit.SetSkillCustomZone("primary", null);
            }
            else
            {
                var name = side < 0 ? "primary_left" : "primary_right";
                var zone = Unit.GetSkillCustomZone(name);
                if (!zone)
                {
                    Debug.LogError("Desperado haven't '" + name + "' zone!!");
                }
                Unit.SetSkillCustomZone("primary", zone);
            }
        }

        private IAiAction BurstFire()
        {
            if (Unit.Ap < Unit.PrimaryAttackCost)
                return null;

            // Bursts are skipped while the primary zone is cleared, for example after a turn-2
            // turn. The shot aims at the zone cell nearest its centre.
            var primaryZone = Unit.GetSkillCustomZone("primary");
            if (!(bool)primaryZone)
                return null;
            return _actionFactory.CreatePrimaryAttackAction(Unit, primaryZone.NearestToCenterCell());
        }

        public void DrawGizmos()
        {
            if (Unit.IsDead)
                return;
            Unit.DrawGizmos();
            // Draws a red line from the boss to each queued target, skipping invalid coordinates.
            foreach (var nextAttackPoint in _nextAttackPoints)
            {
                if (nextAttackPoint != IgCoord.invalid)
                {
                    Gizmos.color = Color.red;
                    Gizmos.DrawLine(Unit.Position,
                        IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapFromUnitGrid(nextAttackPoint));
                }
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Activated: " + _mexBossActivated);
            sb.Append("Throw mines: " + _throwMines);
            return sb.ToString();
        }

        #endregion
    }
}
