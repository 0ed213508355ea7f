/*
 * Moves a unit in a straight line from its position at OnStart to a fixed destination. It waits
 * 0.1 s after starting the run animation, then advances the offset along the line each update,
 * scaled by runSpeed. Turbo mode teleports the unit there.
 */
using UnityEngine;

public class IgAiTaskMove : IgAiTask
{
	public IgAiTaskMove(IgUnit unit, Vector3 destination) : base(unit)
	{
		destinationPoint = destination;
	}
	
	public override void OnExecute(float dt)
	{
		base.OnExecute(dt);

        dt *= IgSingletonClassic<BrideRiaOptions>.instance.runSpeed;

        if (unit.turboMode)
        {
            unit.SetupPosition(destinationPoint);
            ChangeState(IgTask.State.Finished);
            return;
        }


        if (startRunDelay < 0f)
        {
			unit.animator.SwitchToRun();
			startRunDelay = 0.1f;
		}

		if (startRunDelay > 0f)
		{
			startRunDelay -= dt;
			if (startRunDelay > 0f)
				return;
			startRunDelay = 0f;
		}		
		
		// Example: moveSpeed 3 and dt 0.1 add 0.3. Once the offset passes the line's length, the
		// unit snaps to the destination and the task finishes.
		this.offset += unit.moveSpeed * dt;
        Vector3 dir = destinationPoint - startPoint;
        if (this.offset > dir.magnitude)
        {
            unit.SetupPosition(destinationPoint);
            ChangeState(IgTask.State.Finished);
            return;
        }
        unit.SetupPosition(startPoint + dir.normalized * this.offset);
	}

	public override void OnStart()
	{
        startPoint = unit.position;
        offset = 0f;
    }

	public override void OnFinish()
	{
		unit.animator.SwitchToIdle();
	}

	public override void OnCancel()
	{
		unit.animator.SwitchToIdle();
	}

    private float offset;
    private Vector3 startPoint;
    private Vector3 destinationPoint;

    private float startRunDelay = -1;
}
