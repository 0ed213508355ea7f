/*
 * Makes a unit attack a set of grid coordinates with one skill type and reports completion once
 * the unit is idle. Execute refuses to start unless every coordinate is valid. An ungrouped action
 * first points the camera at the middle of the area. It then calls Unit.TryAttack with a copy of
 * the targets. Update ends the action as UnitKilled or SuccessfullyCompleted, and Interrupt is not
 * supported.
 */
using System.Linq;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
	[SaveGameSerialize]
	public class AttackAreaAction : IAiAction
	{
		[Serialize]
		IgCoord[] Targets;
		
		public AttackAreaAction()
		{
			Grouped = false;
		}

		public AttackAreaAction(AI.Units.IUnit unit, IgCoord[] targets, IgSkill.Type skillType)
		{
			Grouped = false;
			Unit = unit;
			Targets = targets;
			SkillType = skillType;
			State = AiActionState.NotStarted;
        }

        [Serialize]
        public AI.Units.IUnit Unit { get; private set; }

        /// <summary>
        /// Written by GroupAction through the Grouped setter; when true, Execute leaves the camera
        /// alone.
        /// </summary>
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
				// Availability requires a unit and a non-empty target list in which every
				// coordinate is valid; a single invalid coordinate makes the whole attack
				// unavailable.
				return Unit != null &&
						Targets != null &&
						Targets.Length > 0 &&
						Targets.All(arg => arg.isValid);
            }
        }

		public bool Finished
		{
			get
			{
				return State != AiActionState.NotStarted && State != AiActionState.InProgress;
            }
        }

		public void Execute()
		{
			if (!IsAvaliableAction)
			{
				State = AiActionState.Interrupted;
				Debug.LogWarning("Interrupted AttackAreaAction for: " + Unit);
				return;
            }
            // The unit receives a copy, so later changes to the stored Targets array do not reach
            // the attack.
            var tgs = Targets.ToArray();
			if (!Grouped)
			{
				var positions = tgs.Where(i => i.isValid).Select(coord=>IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapFromUnitGrid(coord));
				if (positions == null || positions.Count() == 0)
				{
					State = AiActionState.Interrupted;
					Debug.LogWarning("Interrupted AttackAreaAction for: " + Unit);
					return;
				}
                var list = positions.ToList();
       
                // The camera aims at the average world position. For example, targets remapped to
                // (0,0,0) and (4,0,2) give a center of (2,0,1).
                var center = list.Aggregate((a, b) => a + b) / list.Count;
                IgCamera.State state = IgSingletonMonoBehaviour<IgCamera>.i.state;
				// Below zoom 0.5 the camera only pans; otherwise it pans and zooms to 0.5
				// together. Both camera threads are given the argument 2.
				if (state.zoom < 0.5f) {
					//just look at area
					IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(
                    new IgCameraLookAt(center, 2)
                    );
				} else {
					//look and zoom at once
					IgSingletonMonoBehaviour<IgCamera>.instance.StopThreads().AddThread(
						new IgCameraLookAt(center, 2)
						& new IgCameraZoom(0.5f, 2)
						);
				}
			}

            // The attack is issued in this same call whether or not a camera move was started.
            Unit.TryAttack(tgs, SkillType);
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
			foreach (var target in Targets)
			{
        		Gizmos.DrawLine(Unit.Position, IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapFromUnitGrid(target));
			}
		}
    }
}
