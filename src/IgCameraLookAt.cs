using UnityEngine;

/// <summary>
/// Moves the camera target onto a unit, an object or a point. With follow it then keeps the
/// target there and never finishes by itself.
/// </summary>
public class IgCameraLookAt : IgCameraTask
{
	private readonly object target;
	/// <summary>
	/// Seconds; below 0 the camera's motion time is used.
	/// </summary>
	private float time = -1f;
	protected readonly bool follow;

	private Vector3 startPosition;
	protected Vector3 lastPosition;
	private float elapsed;

	/// <summary>
	/// The target is a Vector3, a GameObject or a component (a unit, a waypoint, a transform).
	/// </summary>
	public IgCameraLookAt(object target)
	{
		this.target = target;
	}

	public IgCameraLookAt(object target, float time)
	{
		this.target = target;
		this.time = time;
	}

	public IgCameraLookAt(object target, bool follow)
	{
		this.target = target;
		this.follow = follow;
	}

	public IgCameraLookAt(object target, float time, bool follow)
	{
		this.target = target;
		this.time = time;
		this.follow = follow;
	}

	/// <summary>
	/// Where the target is now; a destroyed object stays where it was last seen.
	/// </summary>
	protected virtual Vector3 TargetPosition()
	{
		if (target is Vector3)
		{
			return (Vector3)target;
		}
		Component c = target as Component;
		GameObject go = target as GameObject;
		if (c != null)
		{
			lastPosition = c.transform.position;
		}
		else if (go != null)
		{
			lastPosition = go.transform.position;
		}
		return lastPosition;
	}

	public override void OnStart()
	{
		startPosition = camera.state.target;
		lastPosition = startPosition;
		if (time < 0f)
		{
			time = camera.motion.time;
		}
		elapsed = 0f;
	}

	public override void OnExecute(float dt)
	{
		elapsed += dt;
		float k = time > 0f ? Mathf.Clamp01(elapsed / time) : 1f;
		camera.state.target = Vector3.Lerp(startPosition, TargetPosition(), camera.motion.moveFn.Evaluate(k));
		if (k >= 1f && !follow)
		{
			Finish();
		}
	}
}
