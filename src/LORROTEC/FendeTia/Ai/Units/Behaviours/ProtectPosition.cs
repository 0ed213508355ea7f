/*
 * Makes a unit fire its primary skill from where it stands, at the live target of its AttackRole
 * or else at perception's priority target. It never moves, and it returns nothing when no target
 * exists, when CanAttackNow fails or when the attack action cannot run.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Roles;
using Serialization;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours {
    [SaveGameSerialize]
    public class ProtectPosition : AbstractBehaviour, IServiceCreator
    {
        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.ProtectPosition; }
        }

        public override IAiAction SelectAction()
        {
            IUnit target = GetTarget();
            if (target == null)
                return null;

            IUnit unit = this.UnitAi.Unit;
            if (unit.CanAttackNow(target))
            {
                IAiAction action = ActionFactory.CreateAttackTargetAction(unit, target, IgSkill.Type.Primary);
                if (action == null || !action.IsAvaliableAction)
                    return null;
                return action;
            }
            return null;
        }

        private IUnit GetTarget()
        {
            // A unit in dummy mode never picks a target.
            if (this.UnitAi.Unit.DummyMode)
                return null;
            
            AttackRole attackRole = this.UnitAi.Role as AttackRole;
            // A dead or missing role target falls back to perception.
            if (attackRole != null && attackRole.Target != null && !attackRole.Target.IsDead)
                return attackRole.Target;

            return UnitAi.Perception.GetPriorityKnownTarget();
        }
    }
}
