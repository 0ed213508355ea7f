/*
 * Turns a unit in place toward a target yaw, optionally with the run animation. Angles are
 * normalized in the constructor and in Init. Each update rotates the unit by at most rotationSpeed
 * times dt and snaps to the target once it is within 0.05. Stationary units finish at once, and
 * turbo mode snaps immediately.
 */
using UnityEngine;

public class IgAiTaskFaceTo : IgAiTask
{
    private float initAngle;
    private float targetAngle;

    private bool switchToRun;

    public IgAiTaskFaceTo(IgUnit u, float t, bool r) : base(u)
    {
        initAngle = IgMath.AngleNormalize(u.angle);
        switchToRun = r;
        Init(t);
    }

    /// Set new target angle
    public void Init(float targetAngle)
    {
        this.targetAngle = IgMath.AngleNormalize(targetAngle);
    }

    public override void OnStart()
    {
        if (switchToRun)
        {
            float angleDiff = IgMath.AngleDiff(unit.angle, targetAngle);
            // A turn this small does not start the run animation.
            if (Mathf.Abs(angleDiff) < 0.05f)
            {
                return;
            }
            unit.animator.SwitchToRun();
        }
    }

    public override void OnFinish()
    {
        if (switchToRun && unit.followPathCanceled)
        {
            unit.animator.SwitchToIdle();
        }
    }
    
    public override void OnExecute(float dt)
    {
		base.OnExecute(dt);

        if (unit.parms.raw.stationary)
        {
            Finish();
            return;
        }

        if (switchToRun)
        {
            // Turning while running is sped up by the runSpeed factor.
            dt *= IgSingletonClassic<BrideRiaOptions>.instance.runSpeed;
        }

        if (unit.turboMode)
        {
            unit.angle = targetAngle;
            ChangeState(IgTask.State.Finished);
            return;
        }

        float angleDiff = IgMath.AngleDiff(unit.angle, targetAngle);
        if (Mathf.Abs(angleDiff) < 0.05f)
        {
            unit.angle = targetAngle;
            ChangeState(IgTask.State.Finished);
        }
        else
        {
            // Example: diff -1.0, rotationSpeed 4, dt 0.1 turns the unit by -0.4. The Min stops
            // the last step from overshooting.
            unit.angle = unit.angle + Mathf.Sign(angleDiff) * Mathf.Min(Mathf.Abs(angleDiff), unit.parms.rotationSpeed * dt);
        }
    }

    public override void OnDrawGizmos()
    {
        IgDebugDraw.Line(unit.position, unit.position + IgMath.YawToDirection(unit.angle), Color.yellow);
        IgDebugDraw.Line(unit.position, unit.position + IgMath.YawToDirection(initAngle), Color.blue);
        IgDebugDraw.Line(unit.position, unit.position + IgMath.YawToDirection(targetAngle), Color.white);
    }
}
