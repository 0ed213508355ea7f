/*
 * Uses one skill through the unit and finishes as soon as the unit is no longer busy, or when it
 * dies.
 */
using System;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    [SaveGameSerialize()]
    public class UseSkillAction : IAiAction
    {
        [Serialize()]
        public IgSkill Skill;

        public UseSkillAction()
        {
            Grouped = false;
        }
        public UseSkillAction(IUnit unit, IgSkill skill)
        {
            Grouped = false;
            Unit = unit;
            Skill = skill;
        }

        public bool IsAvaliableAction
        {
            get { return true; }
        }
        [Serialize()]
        public IUnit Unit { get; private set; }
        [Serialize()]
        public bool Grouped {private get; set;}
        [Serialize()]
        public AiActionState State {get; private set;}
        public bool Finished
        {
            get { return State != AiActionState.NotStarted && State != AiActionState.InProgress; }
        }

        public void Execute()
        {
            // Grouped is false unless set, so the second argument is normally true. State becomes
            // InProgress whatever TryUseSkill does, so an idle unit completes on the next Update.
            Unit.TryUseSkill(Skill, !Grouped);
            State = AiActionState.InProgress;
        }

        public void Update()
        {
            if (State != AiActionState.InProgress)
            {
                return;
            }
            // Death is checked first, so a killed unit reports UnitKilled rather than
            // SuccessfullyCompleted.
            if (Unit.IsDead)
            {
                State = AiActionState.UnitKilled;
                return;
            }
            if (!Unit.IsBusy())
            {
                State = AiActionState.SuccessfullyCompleted;
            }
        }

        public void Interrupt()
        {
            // This action cannot be interrupted; calling Interrupt always throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public void DrawGizmos()
        {
        }
    }
}
