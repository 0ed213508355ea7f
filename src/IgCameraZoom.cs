using UnityEngine;

/// <summary>
/// グローバルカメラのズーム値を遷移させる
/// </summary>
public class IgCameraZoom : IgCameraChangeState
{
	/// <summary>
	/// 現在の値から、指定したズーム値へ遷移
	/// </summary>
	public IgCameraZoom(float zoom = 0f) : base()
	{
		// Only zoom is marked as affected, so yaw and the other camera values are left alone.
		endState.zoom = zoom;
		affected = Param.ZOOM;
	}

	/// <summary>
	/// 現在の値から、指定したズーム値へ、指定した時間で遷移
	/// </summary>
	public IgCameraZoom(float zoom, float duration) : base()
	{
		endState.zoom = zoom;
		affected = Param.ZOOM;
		this.duration = duration;
	}
}
