/*
 * Timed pause for one unit. Execute starts it, and each Update subtracts the frame time from the
 * remaining seconds until they drop below zero.
 */
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Actions
{
    [SaveGameSerialize()]
    public class WaitAction : IAiAction
    {
        /// <summary>
        /// Remaining seconds; it is marked for serialization, so a saved game keeps the countdown
        /// where it was.
        /// </summary>
        [Serialize()]
        float time;

        public WaitAction()
        {

        }
        public WaitAction(IUnit _unit, float _time)
        {
            Unit = _unit;
            time = _time;
        }
        public bool Finished
        {
            get { return State != AiActionState.NotStarted && State != AiActionState.InProgress; }
        }
        [Serialize()]
        public AiActionState State { get; protected set; }
        
        [Serialize()]
        public IUnit Unit { get; private set; }
        public bool Grouped
        {
            set { }
        }

        public bool IsAvaliableAction
        {
            get {return true;}
        }

        public void Execute()
        {
            State = AiActionState.InProgress;
        }

        public void Update()
        {
            if (State != AiActionState.InProgress)
            {
                return;
            }
            time -= Time.deltaTime;
            if (Unit.IsDead)
            {
                State = AiActionState.UnitKilled;
                return;
            }
            // The test is strictly below zero, so time 1 with a deltaTime of 0.25 reaches exactly
            // 0 after four Updates and completes on the fifth.
            if (time < 0f)
            {
                State = AiActionState.SuccessfullyCompleted;
            }
        }

        /// <summary>
        /// Does nothing; State stays InProgress until the time runs out or the unit dies.
        /// </summary>
        public void Interrupt()
        {
        }

        public void DrawGizmos()
        {
        }
    }
}
