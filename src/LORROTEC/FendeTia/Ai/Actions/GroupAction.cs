/*
 * Runs several AI actions as one action. The constructor marks every child as grouped, which makes
 * attack children skip their own camera moves. Execute starts all children in the same call.
 * Update then advances them in array order and reports success once every child has finished,
 * whatever their individual end states are.
 */
namespace LORROTEC.FendeTia.Ai.Actions
{
	[SaveGameSerialize]
	public class GroupAction : IAiAction
	{
		[Serialize]
		IAiAction[] actions;

       public GroupAction()
		{
			
		}

		/// <summary>
		/// grp must be non-null and hold no null entries, because every element has Grouped set on
		/// it.
		/// </summary>
		public GroupAction(IAiAction[] grp)
		{
			actions = grp;
			foreach (var action in actions)
			{
				action.Grouped = true;
			}

			State = AiActionState.NotStarted;
		}
		
        [Serialize]
        public AiActionState State { get; private set; }
        
		/// <summary>
		/// Available if any non-null child is available, so a group with one usable child is still
		/// executed as a whole.
		/// </summary>
		public bool IsAvaliableAction {
			get {
				if (actions == null || actions.Length == 0)
					return false;
				
				for (int i = 0; i < actions.Length; i++) {
					if (actions[i] == null)
						continue;
					if (actions[i].IsAvaliableAction)
						return true;
				}

				return false;
			}
		}

		public bool Finished {
			get {
				return State != AiActionState.NotStarted &&
					   State != AiActionState.InProgress;
			}
		}

        /// <summary>
        /// A group does not belong to a single unit, so this is always null.
        /// </summary>
        public AI.Units.IUnit Unit {
            get{return null;}
        }

        public bool Grouped {
			set {
				foreach (var action in actions)
				{
					action.Grouped = value;
				}
			}
		}

		public void Execute()
		{
			State = AiActionState.InProgress;
			foreach (var action in actions)
			{
				action.Execute();
			}
		}
		
		public void Update()
		{
			if(State != AiActionState.InProgress)
				return;

			// Updating stops at the first unfinished child, so later children are not updated in
			// that call. Success is reached only in a call where every child reports Finished.
			foreach (var action in actions)
			{
				action.Update();
				
				if (!action.Finished)
					return;
			}	
			State = AiActionState.SuccessfullyCompleted;
		}

		/// <summary>
		/// Forwards the request to every child, including children whose Interrupt throws
		/// NotSupportedException.
		/// </summary>
		public void Interrupt()
		{
			foreach (var action in actions)
			{
				action.Interrupt();
			}
		}

		public void DrawGizmos()
        {
			foreach (var action in actions)
			{
				action.DrawGizmos();
			}
		}
    }
}
