/*
 * Turns a unit to face a point and finishes once the unit is no longer busy. The point is either
 * given directly or derived from a yaw angle as a spot 5 units ahead of the unit's current
 * position. Execute issues the turn. Update reports UnitKilled if the unit dies, otherwise success
 * once the unit stops being busy. Interrupt is not supported.
 */
using LORROTEC.FendeTia.Ai;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Actions
{
	[SaveGameSerialize]
	public class LookAtAction : IAiAction
	{
		public LookAtAction() {}
		
		public LookAtAction(AI.Units.IUnit unit, float targetAngle)
    	{
			// Unit must be set before CalcLookAt, which reads Unit.Position.
			Unit = unit;
			LookAt = CalcLookAt(targetAngle);
			State = AiActionState.NotStarted;	
		}

		public LookAtAction(AI.Units.IUnit unit, Vector3 target)
		{
			Unit = unit;
			LookAt = target;
			State = AiActionState.NotStarted;
		}

		public bool IsAvaliableAction
		{
			get
			{
				return true;
			}
		}
		
		/// <summary>
		/// Turns the yaw angle into a direction and projects it 5 units from the unit's position at
		/// construction time. Later movement of the unit does not change LookAt.
		/// </summary>
		private Vector3 CalcLookAt(float targetAngle)
		{
			var dir = IgMath.YawToDirection(targetAngle);
			return Unit.Position + dir * 5f;//distance
		}
		
        [Serialize]
        public AiActionState State { get; private set; }
        
		public bool Grouped
		{
			set {}
		}

		public bool Finished {
			get {
				return State != AiActionState.NotStarted &&
					   State != AiActionState.InProgress;
			}
		}
		
		[Serialize]
		public AI.Units.IUnit Unit { get; private set; }

		[Serialize]
		public Vector3 LookAt { get; private set; }

		public void Execute()
		{
			Unit.LookAt(LookAt);
			State = AiActionState.InProgress;
		}

		public void Update()
		{
			if(State == AiActionState.InProgress)
			{
				if (Unit.IsDead)
				{
					State = AiActionState.UnitKilled;
				}
				else if (!Unit.IsBusy())
				{
					State = AiActionState.SuccessfullyCompleted;					
				}
			}
		}

		/// <summary>
		/// Throws, so callers such as GroupAction.Interrupt must not reach this action.
		/// </summary>
		public void Interrupt()
		{
			throw new System.NotSupportedException();
		}

		public void DrawGizmos()
		{

			Gizmos.DrawLine (Unit.Position, LookAt);
		}
    }
}
