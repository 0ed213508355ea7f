/*
 * Drives a unit along a precomputed path and turns the unit's movement progress into an
 * AiActionState. Execute checks that the path exists and has at least one step to take. It then
 * records the world position of the last allowed node as Destination and asks the unit to follow
 * the path. Update waits while the unit is busy, then decides between arrival, running out of AP
 * and interruption. Interruption is detected when the unit's follow-path task has disappeared, and
 * the optional creating behaviour is notified. FollowUnitAction and MoveToFirePositionAction
 * derive from this class and only differ in how they build the path.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Actions
{
    [SaveGameSerialize]
    public class ExecutePathAction : IAiAction
    {
        /// <summary>
        /// Holds node indices in path plus stepsAvailable, the number of steps the unit may take.
        /// Derived constructors pass null when no usable path exists.
        /// </summary>
        [Serialize]
        protected IgCombat.PathDetails _pathDetails;
        /// <summary>
        /// When set, this behaviour receives OnActionInterrupted if the unit's path task stops
        /// before arrival.
        /// </summary>
        [Serialize]
        public IBehaviour createdByBehavior;


        public ExecutePathAction()
        {
        }

        public ExecutePathAction(AI.Units.IUnit unit, IgCombat.PathDetails pathDetails)
        {
            _pathDetails = pathDetails;
            Unit = unit;
            State = AiActionState.NotStarted;
        }

        
        [Serialize]
        public AiActionState State { get; protected set; }

        /// <summary>
        /// Needs at least two nodes and at least one allowed step. A null path from a derived
        /// builder therefore makes the action report itself unavailable.
        /// </summary>
        public bool IsAvaliableAction
        {
            get
            {
                return Unit != null &&
                    _pathDetails != null &&
                    _pathDetails.path.Length > 1 &&
                    _pathDetails.stepsAvailable > 0;
            }
        }

        public bool Finished
        {
            get
            {
                return State != AiActionState.NotStarted &&
                       State != AiActionState.InProgress;
            }
        }

        [Serialize]
        public AI.Units.IUnit Unit { get; protected set; }

        public bool Grouped { set {} }

        [Serialize]
        public Vector3 Destination { get; private set; }

        public void Execute()
        {
            // An unavailable path never reaches the unit; the action ends as Interrupted right
            // away.
            if (!IsAvaliableAction)
            {
                State = AiActionState.Interrupted;
                return;
            }

            // The target is node path[stepsAvailable]. For example, with stepsAvailable 3 it is
            // path[3], the fourth node, because path[0] is where the unit starts.
            Destination = IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition(_pathDetails.path[_pathDetails.stepsAvailable]);

            // If the unit refuses the path, the action ends immediately instead of waiting in
            // Update.
            if (Unit.TryToFollowPath(_pathDetails))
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
            if (State == AiActionState.InProgress)
            {
                if (Unit.IsDead)
                {
                    State = AiActionState.UnitKilled;
                    return;
                }

                // While the unit is still busy, no result is decided, so arrival is checked only
                // after movement settles.
                if (Unit.IsBusy())
                    return;
                
                // Arrival is checked before AP, so reaching the destination counts as success even
                // when no AP remains.
                if (UnitArrived())
                {
                    State = AiActionState.SuccessfullyCompleted;
                    return;
                }

                // NoMoreAp is set when the unit cannot afford another move. The interruption check
                // below can still replace it with Interrupted in the same call.
                if (Unit.Ap < Unit.MoveCost) {
                    State = AiActionState.NoMoreAp;
                }

                if (WasInterrupted())
                {
                    State = AiActionState.Interrupted;

                    // The behaviour is told only when the unit, the path and the BrideRia
                    // singleton are all present.
                    if (createdByBehavior != null && Unit != null && _pathDetails != null && IgSingletonMonoBehaviour<BrideRia>.isInstantiated)
                        createdByBehavior.OnActionInterrupted(this);
                }
            }
        }

        /// <summary>
        /// Number of allowed steps the unit did not take. It is found by locating the unit's
        /// current graph node within the path. For example, with stepsAvailable 5 and the unit
        /// standing on path index 2, the result is 3; if the index is 5 or more, the result is 0.
        /// </summary>
        public int interruptedStep
        {
            get
            {
                if (Unit != null && _pathDetails != null && IgSingletonMonoBehaviour<BrideRia>.isInstantiated)
                {
                    //step that should have been executed:
                    int maxStep = _pathDetails.stepsAvailable;
                    
                    //which step we've arrived:
                    int arrivedAtStep = IgSingletonMonoBehaviour<BrideRia>.instance.graph.FindNodeIndexAt(Unit.Position);
                    int currentStep = IgUtils.ArrayGetIndexOf(_pathDetails.path, arrivedAtStep);
                    
                    return maxStep > currentStep ? maxStep - currentStep : 0;
                }
                return 0;
            }
        }

        /// <summary>
        /// The unit's task queue holds an IgAiTaskFollowPath while movement is under way; its
        /// absence while not busy means the movement stopped.
        /// </summary>
        bool WasInterrupted()
        {
            return Unit.IgUnit.taskQueue.FindByType<IgAiTaskFollowPath>() == null;
                
        }

        /// <summary>
        /// Compares only the horizontal x and z coordinates, so a height difference does not block
        /// arrival.
        /// </summary>
        bool UnitArrived()
        {
            return Vector2.Distance(new Vector2(Unit.Position.x, Unit.Position.z), new Vector2(Destination.x, Destination.z)) < 0.00001f;
        }

        /// <summary>
        /// Only an action that is in progress asks the unit to stop following its path; otherwise
        /// nothing happens.
        /// </summary>
        public void Interrupt()
        {
            if (State == AiActionState.InProgress)
            {
                Unit.InterruptFollowPath();
            }
        }

        public void DrawGizmos()
        {
        	
			IgGizmos.DrawLine (Unit.Position, Destination, Color.red);
        	IgGizmos.DrawPath(_pathDetails);
        }

        /// <summary>
        /// The accessors below return neutral values while no path is set: 0, -1 for firstBlock, or
        /// null for path.
        /// </summary>
        public int stepsAvailable {
            get {
                return _pathDetails == null ? 0 : _pathDetails.stepsAvailable;
            }
        }
        public int length {
            get {
                return _pathDetails == null ? 0 : _pathDetails.path.Length;
            }
        }
        public int blockCount {
            get {
                return _pathDetails == null ? 0 : _pathDetails.blockCount;
            }
        }
        public int firstBlock {
            get {
                return _pathDetails == null ? -1 : _pathDetails.firstBlock;
            }
        }
        public int[] path {
            get {
                return _pathDetails == null ? null : _pathDetails.path;
            }
        }
    }
}
