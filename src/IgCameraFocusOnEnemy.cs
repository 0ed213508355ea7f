using UnityEngine;

/// <summary>
/// Frames an ally and the enemy it aims at: the camera target goes to the middle between them.
/// </summary>
public class IgCameraFocusOnEnemy : IgCameraLookAt
{
	private readonly IgUnit ally;
	private readonly IgUnit enemy;

	public IgCameraFocusOnEnemy(IgUnit ally, IgUnit enemy) : base(null)
	{
		this.ally = ally;
		this.enemy = enemy;
	}

	/// <summary>
	/// With one of them missing, the other alone.
	/// </summary>
	protected override Vector3 TargetPosition()
	{
		if (ally != null && enemy != null)
		{
			lastPosition = (ally.position + enemy.position) * 0.5f;
		}
		else if (ally != null || enemy != null)
		{
			lastPosition = (ally != null ? ally : enemy).position;
		}
		return lastPosition;
	}
}
