/*
 * Makes a unit attack another unit. An ungrouped action first starts a camera focus on attacker
 * and target and waits for that camera thread to finish before attacking. A grouped action attacks
 * at once. The action succeeds only when both attacker and target are no longer busy, so the
 * target's reaction is included in the wait.
 */
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
	[SaveGameSerialize]
	public class AttackTargetAction : IAiAction
	{
        /// <summary>
        /// Not null only while the pre-attack camera move is running; Update attacks and clears it
        /// once the thread finishes.
        /// </summary>
        IgCameraThread cameraThread;
		public AttackTargetAction()
		{
            Grouped = false;
		}

		public AttackTargetAction(AI.Units.IUnit unit, AI.Units.IUnit target, IgSkill.Type skillType)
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
		public bool Grouped { private get; set; }

		[Serialize]
		public AI.Units.IUnit Target { get; private set; }
        
        [Serialize]
        public AiActionState State { get; private set; }

        [Serialize]
        public IgSkill.Type SkillType { get; private set; }

		public bool IsAvaliableAction {
			get {
				return Unit != null && 
                        Target != null;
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
				cameraThread = IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(
						new IgCameraFocusOnEnemy(Unit.IgUnit, Target.IgUnit)
						);
			}
            //try attack immediately, if grouped
			else {
				Attack();
			}

            State = AiActionState.InProgress;
		}

		public void Update() {
			if (State == AiActionState.InProgress) {
				// While the camera thread runs, no death or busy checks happen, so the action
				// stays in progress until the camera is done.
				if (cameraThread != null) {
					if (cameraThread.finished) {
						cameraThread = null;
						Attack();
					}

				} else if (Unit.IsDead) {
					State = AiActionState.UnitKilled;
				} else if (!Unit.IsBusy() && !Target.IsBusy()) {
					State = AiActionState.SuccessfullyCompleted;
				}
			}
		}

		void Attack() {
            Unit.TryAttack(Target, SkillType);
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
        	Gizmos.DrawLine(Unit.Position, Target.Position);
		}
    }
}
