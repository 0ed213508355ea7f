/*
 * Runs a unit's special move as an AI action. Execute starts tracking and issues the move, then
 * each Update polls the unit until the special-move task leaves its task queue. State goes from
 * NotStarted to InProgress and ends as UnitKilled, NoMoreAp, SuccessfullyCompleted or Interrupted.
 * Finished is true for any of these end states.
 */
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Actions
{
    /// <summary>
    /// Special move - something different than game move.
    /// </summary>
    [SaveGameSerialize()]
    public class SpecialMoveAction : IAiAction
    {
        [Serialize()] Vector3 endpoint;
        [Serialize()] float radius;


        public SpecialMoveAction()
        {

        }

        public SpecialMoveAction(IUnit _unit, float _radius, Vector3 _endpoint)
        {
            endpoint = _endpoint;
            Unit = _unit;
            radius = _radius;
        }



        [Serialize()]
        public AiActionState State { get; protected set; }

        public bool Finished
        {
            get { return State != AiActionState.NotStarted && State != AiActionState.InProgress; }
        }

        [Serialize()]
        public IUnit Unit { get; private set; }

        public bool Grouped
        {
            // The setter discards the value, so grouping has no effect on this action.
            set { }
        }

        public bool IsAvaliableAction
        {
            get { return true; }
        }

        public void Execute()
        {
            State = AiActionState.InProgress;
            BrideRia.instance.TrackUnitWhileSpecialMove(Unit.IgUnit);
            Unit.IgUnit.MoveToPointSpecial(endpoint, radius);
        }

        public void Update()
        {
            if (State != AiActionState.InProgress)
            {
                return;
            }
            // Death is checked before busyness, so a dead unit reports UnitKilled even while it is
            // busy.
            if (Unit.IsDead)
            {
                State = AiActionState.UnitKilled;
                return;
            }
            if (Unit.IsBusy())
            {
                return;
            }
            // NoMoreAp is set only while the special-move task is still queued. The state then
            // stays NoMoreAp and later Updates return early.
            if (Unit.Ap < Unit.MoveCost && !ActionCompleteOrInrerrupted())
            {
                State = AiActionState.NoMoreAp;
            }
            if (ActionCompleteOrInrerrupted())
            {
                if (State == AiActionState.InProgress)
                {
                    State = AiActionState.SuccessfullyCompleted;
                }
                else
                {
                    State = AiActionState.Interrupted;
                }
            }
        }

        /// <summary>
        /// Completion is detected only by the absence of an IgAiTaskSpecialMove in the unit's task
        /// queue, not by comparing the unit's position with endpoint.
        /// </summary>
        public bool ActionCompleteOrInrerrupted()
        {
            return Unit.IgUnit.taskQueue.FindByType<IgAiTaskSpecialMove>() == null;
        }

        /// <summary>
        /// Only forwards the interrupt while InProgress and leaves State unchanged; a later Update
        /// sets the final state once the queued task is gone.
        /// </summary>
        public void Interrupt()
        {
            if (State == AiActionState.InProgress)
            {
                Unit.IgUnit.InterruptMoveSpecial();
            }
        }


        public void DrawGizmos()
        {
        }
    }
}
