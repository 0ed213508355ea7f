/*
 * Makes a unit attack a single grid coordinate with one skill type and tracks the attack until the
 * unit is idle. The only availability requirement is a unit. An ungrouped action first moves the
 * camera to the target's world position, zooming to 0.5 when the current zoom is 0.5 or higher.
 * The attack is issued immediately after the camera request. Update ends the action as UnitKilled
 * or SuccessfullyCompleted, and Interrupt is not supported.
 */
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
	[SaveGameSerialize]
	public class AttackLocationAction : IAiAction
	{
		public AttackLocationAction()
		{
			Grouped = false;
		}

		public AttackLocationAction(AI.Units.IUnit unit, IgCoord target, IgSkill.Type skillType)
		{
			Grouped = false;
			Unit = unit;
			Target = target;
            SkillType = skillType;
			State = AiActionState.NotStarted;
		}

		[Serialize]
		public AI.Units.IUnit Unit { get; private set; }

		[Serialize]
		public IgCoord Target { get; private set; }

		[Serialize]
		public bool Grouped { private get; set; }

        [Serialize]
        public AiActionState State { get; private set; }

        [Serialize]
        public IgSkill.Type SkillType { get; private set; }

		public bool IsAvaliableAction
		{
			get
			{
				// The target coordinate is not checked for validity here, unlike the area attack.
				return Unit != null;
			}
		}

		public bool Finished {
			get {
				return State != AiActionState.NotStarted &&
					   State != AiActionState.InProgress;
			}
		}

		public void Execute() {
			if (!IsAvaliableAction) {
				State = AiActionState.Interrupted;
				return;
			}
			if (!Grouped) {
				IgCamera.State state = IgSingletonMonoBehaviour<IgCamera>.i.state;
				Vector3 position = IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapFromUnitGrid(Target);
				// Same camera rule as the area attack, but both camera threads get the argument 4
				// instead of 2.
				if (state.zoom < 0.5f) {
					//just look at area
					IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(
                    new IgCameraLookAt(position, 4)
                    );
				} else {
					//look and zoom at once
					IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(
						new IgCameraLookAt(position, 4)
						& new IgCameraZoom(0.5f, 4)
						);
				}
			}

            // Issued right away; the camera move started above runs alongside the attack.
            Unit.TryAttack(Target, SkillType);

			State = AiActionState.InProgress;
		}

		public void Update()
		{
			if (State == AiActionState.InProgress)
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
		/// Throws, so this action must not be interrupted once queued.
		/// </summary>
		public void Interrupt()
		{
			throw new System.NotSupportedException();
		}

		public void DrawGizmos()
		{
        	Gizmos.DrawLine(Unit.Position, IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapFromUnitGrid(Target));
		}
    }
}
