using UnityEngine;

/// <summary>
/// グローバルカメラのヨー角を遷移させる
/// </summary>
public class IgCameraYaw : IgCameraChangeState
{
	/// <summary>
	/// 現在の値から、指定したヨー角へ遷移
	/// </summary>
	public IgCameraYaw(float yaw) : base()
	{
		// Only the parameter named in affected is changed, so other camera values keep their
		// current state.
		endState.yaw = yaw;
		affected = Param.YAW;
	}

	/// <summary>
	/// 現在の値から、指定したヨー角へ、指定した時間で遷移
	/// </summary>
	public IgCameraYaw(float yaw, float duration) : base()
	{
		endState.yaw = yaw;
		affected = Param.YAW;
		this.duration = duration;
	}
}
