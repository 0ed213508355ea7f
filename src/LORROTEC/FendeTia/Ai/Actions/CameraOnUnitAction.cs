/*
 * Waits until the game camera has brought a unit into view, then reports success. Execute starts
 * the wait and resets the timer. Each Update treats the job as done if the camera singleton does
 * not exist, if the unit is in focus, or if the camera is idle. If none of these happens within
 * five seconds of accumulated frame time, the state becomes Interrupted.
 */
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Actions
{
    [SaveGameSerialize]
    public class CameraOnUnitAction : IAiAction
    {
        /// <summary>
        /// Time limit in seconds, compared against the sum of Time.deltaTime values.
        /// </summary>
        private const float maxProcessTime = 5f;
        /// <summary>
        /// Serialized so that a wait which is already running keeps its elapsed time across a save
        /// and load.
        /// </summary>
        [Serialize]
        private float processTime;

        public CameraOnUnitAction()
        {
        }

        public CameraOnUnitAction(AI.Units.IUnit unit)
        {
            Unit = unit;
            State = AiActionState.NotStarted;
        }

        public bool IsAvaliableAction
        {
            get
          	{
                return true;
            }
        }
        
        [Serialize]
        public AiActionState State { get; private set; }

        public bool Finished
        {
            get
          	{
                return State != AiActionState.NotStarted &&
                       State != AiActionState.InProgress;
            }
        }

        [Serialize]
        public AI.Units.IUnit Unit { get; private set; }

        public bool Grouped { set { } }

        /// <summary>
        /// Resets the timer, so executing the action again starts a fresh five-second window.
        /// </summary>
        public void Execute()
        {
            State = AiActionState.InProgress;
            processTime = 0;
        }

        public void Update()
        {
            if (State != AiActionState.InProgress)
                return;

            // A missing camera counts as success, so the action cannot stall when no camera
            // exists.
            if (!IgSingletonMonoBehaviour<IgCamera>.isInstantiated ||
                  IgCameraUtils.IsUnitInFocus(IgSingletonMonoBehaviour<IgCamera>.i, Unit.IgUnit) ||
                  IgSingletonMonoBehaviour<IgCamera>.i.IsIdle())
            {
                State = AiActionState.SuccessfullyCompleted;
            }

            // Time keeps accumulating in the same call that may have just set success. For
            // example, after 5.02 s of frames the state becomes Interrupted.
            processTime += Time.deltaTime;
            if (processTime > maxProcessTime)
            {
                State = AiActionState.Interrupted;  
            }
        }

        /// <summary>
        /// Does nothing; the action ends only through Update.
        /// </summary>
        public void Interrupt()
        {
        }

        public void DrawGizmos()
        {
        }
    }
}
