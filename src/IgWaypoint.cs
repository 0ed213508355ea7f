using UnityEngine;

/// <summary>
/// A goal cell (or zone) that a mission asks the player to reach: a cell trigger with a marker
/// that shows while it is active.
/// </summary>
[SaveGameSerialize]
public class IgWaypoint : IgCellTrigger
{
	// The marker object; its animation plays when the point is about to open.
	[DoNotSerialize]
	public GameObject marker;

	protected override void Awake()
	{
		base.Awake();
		Util.SetActiveRecursivelySafe(marker, isActive);
	}

	protected override void OnActivate()
	{
		Util.SetActiveRecursivelySafe(marker, true);
	}

	protected override void OnDeactivate()
	{
		Util.SetActiveRecursivelySafe(marker, false);
	}

	/// <summary>
	/// Shows the marker with its animation, ahead of Activate.
	/// </summary>
	public void ActivationAnim()
	{
		Util.SetActiveRecursivelySafe(marker, true);
		if (marker != null && marker.animation != null)
			marker.animation.Play();
	}
}
