using UnityEngine;

/// <summary>
/// Moves the camera from its current state to a given one, each value along its motion curve.
/// </summary>
public class IgCameraChangeState : IgCameraTask
{
	[System.Flags]
	public enum Param
	{
		TARGET = 1 << 0,
		ZOOM = 1 << 1,
		YAW = 1 << 2,
		PITCH = 1 << 3,
		ALL = TARGET | ZOOM | YAW | PITCH,
	}

	protected IgCamera.State endState;
	protected Param affected;
	/// <summary>
	/// Seconds; below 0 the camera's motion time is used.
	/// </summary>
	protected float duration = -1f;

	private IgCamera.State startState;
	private float time;

	protected IgCameraChangeState()
	{
	}

	/// <summary>
	/// Target, zoom, yaw and pitch go to those of the given state.
	/// </summary>
	public IgCameraChangeState(IgCamera.State state)
	{
		endState = state;
		affected = Param.ALL;
	}

	public override void OnStart()
	{
		startState = camera.state;
		if (duration < 0f)
		{
			duration = camera.motion.time;
		}
		time = 0f;
	}

	public override void OnExecute(float dt)
	{
		time += dt;
		float k = duration > 0f ? Mathf.Clamp01(time / duration) : 1f;
		IgCamera.MotionParams motion = camera.motion;
		if ((affected & Param.TARGET) != 0)
		{
			camera.state.target = Vector3.Lerp(startState.target, endState.target, motion.moveFn.Evaluate(k));
		}
		if ((affected & Param.ZOOM) != 0)
		{
			camera.state.zoom = Mathf.Lerp(startState.zoom, endState.zoom, motion.zoomFn.Evaluate(k));
		}
		if ((affected & Param.YAW) != 0)
		{
			camera.state.yaw = Mathf.Lerp(startState.yaw, endState.yaw, motion.yawFn.Evaluate(k));
		}
		if ((affected & Param.PITCH) != 0)
		{
			camera.state.pitch = Mathf.Lerp(startState.pitch, endState.pitch, motion.pitchFn.Evaluate(k));
		}
		if (k >= 1f)
		{
			Finish();
		}
	}
}
