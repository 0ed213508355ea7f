/*
 * Picks a target with FindNextTarget and, on each call, attacks it if it can or else moves toward
 * a fire position. FindNextTarget is also used by Depredator; it keeps the unit's remembered
 * AttackUnit while that unit is alive among Team1 units, otherwise chooses the reachable candidate
 * with the shortest path and stores it back in AttackUnit. The hunterMode flag selects which Team1
 * units count as candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class Hunter : AbstractBehaviour, IServiceCreator
    {
        [DoNotSerialize]
        private IPathBuilder _pathBuilder;

        public Hunter()
        {
        }

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.Hunter; }
        }

        public override void Init(IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
        }

        [Serialize]
        public IUnit CurrentTarget { get; private set; }

        public override IAiAction SelectAction()
        {
            var unit = UnitAi.Unit;
            // Any perceived target forces a new search on every call, but FindNextTarget returns
            // the remembered AttackUnit first, so the choice changes only once that unit is gone
            // or dead.
            if (CurrentTarget == null || CurrentTarget.IsDead || UnitAi.Perception.HasAnyTarget())
            {
                CurrentTarget = FindNextTarget(unit, true, _pathBuilder);
            }
            if (CurrentTarget == null)
                return null;

            if (unit.CanAttackNow(CurrentTarget))
            {
                var attackAction = ActionFactory.CreateAttackTargetAction(unit, CurrentTarget, IgSkill.Type.Primary);
                return (attackAction != null && attackAction.IsAvaliableAction) ? attackAction : null;
            }

            var moveAction = StraightForwardAttack.MoveToFirePosition(unit, CurrentTarget, FindTargets(), _pathBuilder);
            return (moveAction != null && moveAction.IsAvaliableAction) ? moveAction : null;
        }

        public static IUnit FindNextTarget(IUnit unit, bool hunterMode, IPathBuilder pb)
        {
            var units = IgSingletonMonoBehaviour<IgAi>.i.getUnitsBySide(IgUnit.Side.Team1);
            if (units == null || units.Length == 0)
            {
                // AttackUnit is cleared whenever no target is found.
                unit.AttackUnit = null;
                return null;
            }

            for (var i = 0; i < units.Length; i++)
            {
                if (units[i].IgUnit == unit.AttackUnit && !units[i].IsDead)
                {
                    return units[i];
                }
            }

            var candidates = new IUnit[0];
            var pathLengths = new int[0];
            for (var i = 0; i < units.Length; i++)
            {
                var isAlly = IgDatabase.IsUnitAlly(units[i].IgUnit.statId);
                // From here isAlly marks a candidate: with hunterMode on, ally units; with it off,
                // non-ally units of class Console.
                isAlly = (isAlly && hunterMode || !isAlly && !hunterMode && units[i].IgUnit.parms.clas == IgUnit.Class.Console);
                
                if (isAlly && !units[i].IsDead && units[i].IgUnit.originalSide == IgUnit.Side.Team1)
                {
                    // Units with no path to a fire position are skipped, so an unreachable unit is
                    // never chosen.
                    var details = pb.BuildPathToFirePosition(unit, units[i]);
                    if (details != null)
                    {
                        IgUtils.ArrayAppend(ref candidates, units[i]);
                        IgUtils.ArrayAppend(ref pathLengths, details.path.Length);
                    }
                }
            }
            if (candidates.Length == 0)
            {
                unit.AttackUnit = null;
                return null;
            }

            // For example, path lengths 7, 3 and 5 select the second candidate.
            var shortest = IgUtils.ArrayMinIndex(pathLengths, (x, y) => (x - y));
            unit.AttackUnit = candidates[shortest].IgUnit;
            return candidates[shortest];
        }

        private IEnumerable<IUnit> FindTargets()
        {
            IUnit[] ret = null;
            if (UnitAi.Squad != null)
                ret = UnitAi.Squad.GatherTargets().ToArray();
            else
                ret = UnitAi.Perception.GetKnownTargets().ToArray();
            IgUtils.ArrayAppendUnique(ref ret, CurrentTarget);
            // Unlike Depredator's version, non-ally units are removed, including CurrentTarget if
            // it is one.
            IgUtils.ArrayRemoveIf(ref ret, obj => !IgDatabase.IsUnitAlly(obj.IgUnit.statId));
            return ret;
        }
    }
}
