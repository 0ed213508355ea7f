/*
 * Chases one target chosen by Hunter.FindNextTarget with hunterMode off, attacking it when
 * possible and otherwise moving to a fire position. Attaching a UnitAi picks the first target, and
 * SelectAction picks a new one whenever the current one is missing or dead. When no fire-position
 * move is available, it borrows StraightForwardAttack's choice for one call and then reattaches
 * itself.
 */
using System.Collections.Generic;
using System.Linq;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class Depredator : AbstractBehaviour, IServiceCreator
    {
        [DoNotSerialize]
        private IPathBuilder _pathBuilder;

        [DoNotSerialize]
        private IServiceLocator _locator;

        public Depredator()
        {
        }

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.Depredator; }
        }

        public override void Init(IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
            _locator = locator;
        }

        [DoNotSerialize]
        public override UnitAi UnitAi
        {
            protected get { return base.UnitAi; }

            set
            {
                base.UnitAi = value;
                if (value != null)
                {
                    // Runs after base.UnitAi, so a second attach throws before any target search.
                    CurrentTarget = Hunter.FindNextTarget(value.Unit, false, _pathBuilder);
                }
            }
        }

        [Serialize]
        public IUnit CurrentTarget { get; private set; }

        public override IAiAction SelectAction()
        {
            var unit = UnitAi.Unit;
            if (CurrentTarget == null || CurrentTarget.IsDead)
            {
                CurrentTarget = Hunter.FindNextTarget(unit, false, _pathBuilder);
            }
            if (CurrentTarget == null)
                return null;

            if (unit.CanAttackNow(CurrentTarget))
            {
                var attackAction = ActionFactory.CreateAttackTargetAction(unit, CurrentTarget, IgSkill.Type.Primary);
                return (attackAction != null && attackAction.IsAvaliableAction) ? attackAction : null;
            }

            var moveAction = StraightForwardAttack.MoveToFirePosition(unit, CurrentTarget, FindTargets(), _pathBuilder);
            if (moveAction == null || !moveAction.IsAvaliableAction) 
            {
                // Fallback: switches the unit to a StraightForwardAttack behaviour just long
                // enough to ask it for an action.
                var behaviourFactory = _locator.FindService<IBehaviourFactory>();
                if (behaviourFactory == null) return null;
                var behaviour = behaviourFactory.CreateBehaviourByType(BehaviourType.StraightforwardAttack);
                if (behaviour == null) return null;
                UnitAi.ChangeBehaviour(behaviour);
                moveAction = UnitAi.Behaviour.SelectAction();
                // The unit is kept in a local because ClearUnitAi makes the UnitAi property return
                // null; clearing is needed because the UnitAi setter throws while a unit is still
                // attached.
                var unitAi = UnitAi;
                ClearUnitAi();
                unitAi.ChangeBehaviour(this);
                if (moveAction == null || !moveAction.IsAvaliableAction) return null;
            }
            return moveAction;
        }

        /// <summary>
        /// Uses the squad's gathered targets when the unit is in a squad, otherwise its own
        /// perceived targets, and adds CurrentTarget if it is not already there.
        /// </summary>
        private IEnumerable<IUnit> FindTargets()
        {
            IUnit[] ret = null;
            if (UnitAi.Squad != null)
                ret = UnitAi.Squad.GatherTargets().ToArray();
            else
                ret = UnitAi.Perception.GetKnownTargets().ToArray();
            IgUtils.ArrayAppendUnique(ref ret, CurrentTarget);
            return ret;
        }
    }
}
