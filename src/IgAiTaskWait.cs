/*
 * Waits the given number of seconds of IgApp game time, counted from OnStart, before finishing; in
 * turbo mode it finishes on the first OnExecute without waiting.
 */
using UnityEngine;

public class IgAiTaskWait : IgAiTask
{
	public IgAiTaskWait (IgUnit unit, float seconds) : base (unit)
	{
		endTime = 0;
		waitTime = seconds;
	}

	public override void OnStart ()
	{
		if (!unit.turboMode)
			endTime = IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime + waitTime;
	}

	public override void OnExecute (float dt)
	{
		base.OnExecute (dt);
		
		if (unit.turboMode) {
			ChangeState (IgTask.State.Finished);
		} else {
			if (IgSingletonMonoBehaviourAuto<IgApp>.i.gameTime > endTime)
				ChangeState (IgTask.State.Finished);
		}
	}

	float endTime;
	float waitTime;
}
