using UnityEngine;

/// <summary>
/// Hands the camera to the player: a drag moves the target so the ground stays under the finger
/// and glides on after release, the wheel zooms. It never finishes and leaves the camera idle.
/// </summary>
public class IgCameraUserControl : IgCameraTask
{
	private bool dragging;
	private Vector3 grabPoint;
	private Vector3 frameMove;
	private Vector3 speed;
	private float lastMoveTime;

	public IgCameraUserControl()
	{
	}

	public override bool IsIdle()
	{
		return true;
	}

	public override void OnPanStart(Vector2 point)
	{
		if (IgTutorialHacks.blockCameraMove)
		{
			return;
		}
		dragging = true;
		speed = Vector3.zero;
		frameMove = Vector3.zero;
		grabPoint = IgCameraUtils.ScreenToGround(camera, camera.state, point);
	}

	public override void OnPanMove(Vector2 point)
	{
		if (!dragging)
		{
			return;
		}
		Vector3 move = grabPoint - IgCameraUtils.ScreenToGround(camera, camera.state, point);
		camera.state.target += move;
		frameMove += move;
		lastMoveTime = Time.time;
	}

	/// <summary>
	/// A drag that stood still longer than speedMovePeriod before release does not glide.
	/// </summary>
	public override void OnPanEnd(Vector2 point)
	{
		if (!dragging)
		{
			return;
		}
		dragging = false;
		if (Time.time - lastMoveTime > camera.userControl.speedMovePeriod)
		{
			speed = Vector3.zero;
		}
	}

	public override void OnZoom(float amount)
	{
		if (IgTutorialHacks.blockCameraZoom)
		{
			return;
		}
		camera.state.zoom = Mathf.Clamp01(camera.state.zoom - amount * camera.userControl.zoomSpeed * Time.deltaTime);
		camera.common.userZoom = camera.state.zoom;
	}

	public override void OnExecute(float dt)
	{
		IgCamera.UserControlParams prm = camera.userControl;
		if (dragging)
		{
			camera.dragMode = true;
			if (dt > 0f && frameMove != Vector3.zero)
			{
				speed = Vector3.ClampMagnitude(frameMove / dt, prm.panMaxSpeedFactor * prm.moveSpeed);
			}
			frameMove = Vector3.zero;
		}
		else if (speed != Vector3.zero)
		{
			camera.state.target += speed * dt;
			float left = speed.magnitude - prm.speedMoveDecelerate * dt;
			speed = left > 0f ? speed.normalized * left : Vector3.zero;
		}
	}
}
