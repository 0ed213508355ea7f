using UnityEngine;

/// <summary>
/// A camera sway (the sea's rocking) that plays while active.
/// </summary>
public class IgCameraAnimator : MonoBehaviour
{
	public void Activate()
	{
		if (animation != null)
		{
			animation.Play();
		}
	}

	public void Deactivate()
	{
		if (animation != null)
		{
			animation.Stop();
		}
	}
}
