/*
 * Has a unit bury every dead body found on a list of grid coordinates and waits until those bodies
 * are idle. Execute scans IgUnit.units for each valid coordinate and keeps the dead units whose
 * BuryDeadBody call succeeds. Update waits until each kept unit reports IsIdling. It ends as
 * UnitKilled if the burying unit dies.
 */
namespace LORROTEC.FendeTia.Ai
{
	[SaveGameSerialize]
	public class BuryDeadsAction : IAiAction
	{
		[Serialize]
		IgCoord[] Targets;

		/// <summary>
		/// Filled by Execute with the bodies whose burial started; null if none did.
		/// </summary>
		[Serialize]
		public IgUnit[] deadUnits;

		public BuryDeadsAction()
		{
			
		}

		public BuryDeadsAction(AI.Units.IUnit unit, IgCoord[] targets)
		{
			Unit = unit;
			Targets = targets;
			State = AiActionState.NotStarted;
		}

        [Serialize]
        public AI.Units.IUnit Unit { get; private set; }

		public bool Grouped { set { } }

        [Serialize]
        public AiActionState State { get; private set; }

		/// <summary>
		/// Always true; invalid coordinates are simply skipped in Execute.
		/// </summary>
		public bool IsAvaliableAction {
			get {
				return true;
			}
		}

		public bool Finished {
			get {
				return State != AiActionState.NotStarted &&
					   State != AiActionState.InProgress;
			}
		}

		public void Execute()
		{
			
			foreach (var target in Targets) {
				if (!target.isValid)
					continue;
				foreach (IgUnit u in IgUnit.units) {
					if (u.coord != target) {
						continue;
					}

					// Only units that are not alive count as bodies to bury.
					if (u.alive) {
						continue;
					}

					// The false argument is passed unchanged to BuryDeadBody. Bodies for which the
					// call returns false are not tracked.
					if (u.BuryDeadBody(Unit.IgUnit, false)) {
						IgUtils.ArrayAppend<IgUnit>(ref deadUnits, u);
					}
				}
			}

			State = AiActionState.InProgress;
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

			    // With no tracked bodies the action succeeds on its first Update.
			    if (deadUnits != null) {
				    foreach (IgUnit deadUnit in deadUnits) {
					    if (!deadUnit.IsIdling()) {
						    return;
					    }
				    }
			    }

			    State = AiActionState.SuccessfullyCompleted;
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
			
		}
    }
}
