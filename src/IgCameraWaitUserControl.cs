/*
 * Camera task that finishes on user input, zooming or panning, depending on which bits of the When
 * mask are set.
 */
using UnityEngine;

/// <summary>
/// ユーザーがカメラを操作するまで待つ
/// </summary>
public class IgCameraWaitUserControl : IgCameraTask
{
	/// <summary>
	/// いつ終了するか
	/// </summary>
	public enum When
	{
		ON_ZOOM = (1 << 0),
		ON_PAN  = (1 << 1),
		/// <summary>
		/// ON_ALL sets both bits, so either a zoom or a pan move ends the task.
		/// </summary>
		ON_ALL  = (1 << 0) | (1 << 1),
	}

	When when;

	public IgCameraWaitUserControl()
	{
		when = When.ON_ALL;
	}

	public IgCameraWaitUserControl(When when)
	{
		this.when = when;
	}

	public override void OnZoom(float amount)
	{
		if ((when & When.ON_ZOOM) != 0)
		{
			Finish();
		}
	}

	public override void OnPanStart(Vector2 pt)
	{
	}

	public override void OnPanMove(Vector2 pt)
	{
		if ((when & When.ON_PAN) != 0)
		{
			Finish();
		}
	}
}
