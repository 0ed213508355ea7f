/*
 * Plays a named special idle animation on a unit and finishes when that animation stops. An
 * optional delay comes first, and nothing else is checked while it runs.
 */
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    [SaveGameSerialize()]
    public class PlayAnimationAction : IAiAction
    {
        [Serialize()] float delay;
        [Serialize()] string animname;

        public PlayAnimationAction()
        {
            Grouped = false;
        }
        public PlayAnimationAction(IUnit unit, string _animname, float _delay)
        {
            Grouped = false;
            Unit = unit;
            animname = _animname;
            delay = _delay;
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
            // A return of zero or less from PlaySpecialIdle ends the action at once as
            // Interrupted.
            if (Unit.IgUnit.animator.PlaySpecialIdle(animname) > 0f)
            {
                State = AiActionState.InProgress;
            }
            else
            {
                State = AiActionState.Interrupted;
            }
        }
        public void Update()
        {
            if (State != AiActionState.InProgress)
                return;
            // The delay counts down first, so death and the end of the animation are checked only
            // once it reaches zero or below. With delay 0.5 and 0.25 s frames, the third Update is
            // the first to check them.
            if (delay > 0f)
                delay -= Time.deltaTime;
            else
            if (Unit.IsDead)
                State = AiActionState.UnitKilled;
            else if (!Unit.IgUnit.animator.animation.IsPlaying(animname))
                State = AiActionState.SuccessfullyCompleted;
        }
        public void Interrupt()
        {
            // Stops every animation on the unit, not only animname, and sets Interrupted whatever
            // the current State is.
            Unit.IgUnit.animator.StopAllAnimations();
            State = AiActionState.Interrupted;
        }
        public void DrawGizmos()
        {
        }
    }
}
