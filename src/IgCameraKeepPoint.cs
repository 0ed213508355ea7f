using UnityEngine;

/// <summary>
/// Keeps the ground under a screen point there while other tasks zoom or turn the camera. It
/// never finishes by itself.
/// </summary>
public class IgCameraKeepPoint : IgCameraTask
{
	private readonly Vector2 screenPoint;
	private Vector3 groundPoint;

	public IgCameraKeepPoint(Vector2 screenPoint)
	{
		this.screenPoint = screenPoint;
	}

	public override void OnStart()
	{
		groundPoint = IgCameraUtils.ScreenToGround(camera, camera.state, screenPoint);
	}

	public override void OnExecute(float dt)
	{
		Vector3 now = IgCameraUtils.ScreenToGround(camera, camera.state, screenPoint);
		camera.state.target += groundPoint - now;
	}
}
